/*
 * Describes a backup job: its source credential, destination, selected teams and users, and
 * filters. XmlSerializer writes Id and Name as attributes and the rest, including the public
 * DesDomainName field, as child elements. TeamsSelected and UsersSelected start null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CommonApi
{
    public class JobModel
    {
        [XmlAttribute]
        public string Id { get; set; }
        public string SessionId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        public Credential SourceCredential { get; set; }

        public string DestinationPath { get; set; }

        public List<TeamWithChannels> TeamsSelected { get; set; } 

        public List<User> UsersSelected { get; set; }  

        public FilterOptionsData FilterOptions { get; set; }

        public string DesDomainName;
    }

    public class User {

        public string UserId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    };


}
