/*
 * The connection board's state.
 */
namespace TeamsBackup.Components.MConnectionBoard.Model
{
    public enum ConnectionStateEnum { Default, NotConnected, Connected, Failed }
}
