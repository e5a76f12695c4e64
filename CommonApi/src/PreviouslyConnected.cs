/*
 * Holds a list of connection entries, each with domain, TantenId, client id and Secrate. The list
 * starts empty, so entries can be added directly.
 */
using System.Collections.Generic;

namespace CommonApi
{
    public class ListOfPreviouslyConnected
    {
        public List<PreviouslyConnected> Connections { get; set; } = new List<PreviouslyConnected>();
    }

    public class PreviouslyConnected {

        public string DomainName { get; set; }
        public string TantenId { get; set; }
        public string ClientId {  get; set; }

        public string Secrate {  get; set; }
        
    }
}
