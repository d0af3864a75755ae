// Stand-in for the TFS identity API (Microsoft.TeamFoundation.Framework.*), not a TFS client: users and
// teams as identities from the collection file, team membership and extended properties stored there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Common;

namespace Microsoft.TeamFoundation.Framework.Common
{
    public enum IdentityPropertyScope { Local }

    public enum MembershipQuery { Expanded }
}

namespace Microsoft.TeamFoundation.Framework.Client
{
    public class TeamFoundationIdentity
    {
        internal readonly XElement Element;

        // Properties set on this object and not yet stored by UpdateExtendedProperties.
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        internal TeamFoundationIdentity(XElement element) { Element = element; }

        public Guid TeamFoundationId => (Guid)Element.Attribute("Id");

        public string DisplayName => (string)Element.Attribute("Name");

        public void SetProperty(IdentityPropertyScope propertyScope, string name, object value) => Properties[name] = value;
    }

    public interface IIdentityManagementService2
    {
        // A user by account name or display name, in any case; null when there is none.
        TeamFoundationIdentity ReadIdentity(string accountOrDisplayName);

        void AddMemberToApplicationGroup(TeamFoundationIdentity group, TeamFoundationIdentity member);

        void UpdateExtendedProperties(TeamFoundationIdentity identity);
    }

    internal class IdentityManagementService : IIdentityManagementService2
    {
        public TeamFoundationIdentity ReadIdentity(string accountOrDisplayName)
        {
            var user = TfsTeamProjectCollection.Data.Elements("User").FirstOrDefault(u =>
                new[] { "Account", "Name" }.Any(a => string.Equals((string)u.Attribute(a), accountOrDisplayName, StringComparison.OrdinalIgnoreCase)));
            return user == null ? null : new TeamFoundationIdentity(user);
        }

        // A member already in the group is not added again.
        public void AddMemberToApplicationGroup(TeamFoundationIdentity group, TeamFoundationIdentity member)
        {
            if (group.Element.Elements("Member").Any(m => (Guid)m.Attribute("Id") == member.TeamFoundationId)) return;
            group.Element.Add(new XElement("Member", new XAttribute("Id", member.TeamFoundationId)));
            TfsTeamProjectCollection.Store();
        }

        public void UpdateExtendedProperties(TeamFoundationIdentity identity)
        {
            foreach (var property in identity.Properties)
            {
                identity.Element.Elements("Property").Where(p => (string)p.Attribute("Key") == property.Key).Remove();
                identity.Element.Add(new XElement("Property", new XAttribute("Key", property.Key), new XAttribute("Value", property.Value)));
            }
            identity.Properties.Clear();
            TfsTeamProjectCollection.Store();
        }
    }
}
