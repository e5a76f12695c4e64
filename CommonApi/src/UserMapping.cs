/*
 * A user's mapping row: id, name, email and destination domain, with status, remark and kind kept
 * as free text rather than enums.
 */
namespace CommonApi
{
    public class UserMapping
    {
        public string UserId { get; set; }             
        public string UserName { get; set; }           
        public string Email { get; set; }              
        public string DestinationTenantDomain { get; set; }  
        public string Status { get; set; }             
        public string Remark { get; set; }             
        public string Kind { get; set; }               
    }
}
