// Stand-in for Microsoft.TeamFoundationServer.ExtendedClient (Microsoft.TeamFoundation.Framework.Client
// and .Framework.Common): the identity service, which reads the collection's groups and their members.
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.Server;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.TeamFoundation.Framework.Client
{
    public interface IIdentityManagementService
    {
        TeamFoundationIdentity[] ListApplicationGroups(string projectUri, ReadIdentityOptions readOptions);

        TeamFoundationIdentity[] ReadIdentities(IdentityDescriptor[] descriptors, MembershipQuery queryMembership, ReadIdentityOptions readOptions);
    }

    public class IdentityDescriptor
    {
        internal IdentityDescriptor(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }
    }

    public class TeamFoundationIdentity
    {
        private readonly StandIn.IdentityData data;

        internal TeamFoundationIdentity(StandIn.IdentityData data, IdentityDescriptor[] members)
        {
            this.data = data;
            Descriptor = new IdentityDescriptor(data.Id);
            Members = members;
        }

        public bool IsContainer => data.IsContainer;

        public string UniqueName => data.UniqueName;

        public string DisplayName => data.DisplayName;

        public IdentityDescriptor Descriptor { get; }

        public IdentityDescriptor[] Members { get; }

        /// <summary>
        /// Only "Mail" is known here, so every other property name gives false, whereas a real
        /// identity carries further properties.
        /// </summary>
        public bool TryGetProperty(string name, out object value)
        {
            value = name == "Mail" ? data.Mail : null;
            return value != null;
        }
    }

    internal class IdentityManagementService : IIdentityManagementService
    {
        private readonly StandIn.Collection collection;

        public IdentityManagementService(StandIn.Collection collection)
        {
            this.collection = collection;
        }

        public TeamFoundationIdentity[] ListApplicationGroups(string projectUri, ReadIdentityOptions readOptions)
        {
            StandIn.ProjectData project = CommonStructureService.ProjectByUri(collection, projectUri);
            return project.ApplicationGroups
                .Select(id => new TeamFoundationIdentity(collection.Identity(id), new IdentityDescriptor[0]))
                .ToArray();
        }

        /// <summary>
        /// An identifier missing from the collection throws here, where the real service returns a
        /// null entry for an identity it cannot find.
        /// </summary>
        public TeamFoundationIdentity[] ReadIdentities(IdentityDescriptor[] descriptors, MembershipQuery queryMembership, ReadIdentityOptions readOptions)
        {
            return descriptors.Select(d => Read(collection.Identity(d.Identifier), queryMembership)).ToArray();
        }

        private TeamFoundationIdentity Read(StandIn.IdentityData identity, MembershipQuery queryMembership)
        {
            var members = new List<string>();
            if (queryMembership == MembershipQuery.Direct)
            {
                members.AddRange(identity.Members.Distinct());
            }
            else if (queryMembership == MembershipQuery.Expanded)
            {
                // Breadth first through nested groups; each identity once, the group itself never.
                var seen = new HashSet<string> { identity.Id };
                var pending = new Queue<string>(identity.Members);
                while (pending.Count > 0)
                {
                    string id = pending.Dequeue();
                    if (!seen.Add(id))
                    {
                        continue;
                    }
                    members.Add(id);
                    foreach (string nested in collection.Identity(id).Members)
                    {
                        pending.Enqueue(nested);
                    }
                }
            }
            return new TeamFoundationIdentity(identity, members.Select(id => new IdentityDescriptor(id)).ToArray());
        }
    }
}

namespace Microsoft.TeamFoundation.Framework.Common
{
    public enum MembershipQuery
    {
        None,
        Direct,
        Expanded
    }

    public enum ReadIdentityOptions
    {
        None
    }
}
