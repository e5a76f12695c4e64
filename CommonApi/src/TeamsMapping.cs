/*
 * A team's mapping row: id, name, destination domain, free-text status, remark and kind, and a
 * member list that starts empty.
 */
using System.Collections.Generic;

namespace CommonApi
{
    public class TeamsMapping
    {
        public string TeamId { get; set; }                    
        public string TeamName { get; set; }               
        public string DestinationTenantDomain { get; set; }   
        public string Status { get; set; }                 
        public string Remark { get; set; }                 
        public string Kind { get; set; }                   
        public List<string> Members { get; set; } = new List<string>();
    }
}
