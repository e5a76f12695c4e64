/*
 * One saved tenant as the previous-tenant picker lists it, its ids and secret still encrypted.
 */
namespace TeamsBackup.Components.PerviousTentantCread
{
    public class PerviousTentantCreadModel
    {
        public string DomainName { get; set; }
        public string EncryptedTenantId { get; set; }
        public string EncryptedClientId { get; set; }
        public string EncryptedSecret { get; set; }
    }
}
