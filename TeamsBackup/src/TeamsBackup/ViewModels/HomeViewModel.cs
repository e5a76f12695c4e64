/*
 * Declares an empty view model class with no members or behaviour.
 */
namespace TeamsBackup.ViewModels
{
    public class HomeViewModel
    {

    }
}
