// Stand-in for System.DirectoryServices.AccountManagement (not in Mono): a domain's groups and
// their members, served from the directory file's domain entries.
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public enum IdentityType
    {
        SamAccountName = 0
    }

    public class PrincipalContext : IDisposable
    {
        /// <summary>
        /// contextType is ignored here and nothing is contacted; name only filters the file's
        /// entries by domain, where the library's Domain context works against a domain controller.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }

        public void Dispose()
        {
        }
    }

    public class Principal : IDisposable
    {
        internal Principal(Entry entry)
        {
            Entry = entry;
        }

        internal Entry Entry { get; private set; }

        /// <summary>The most specific objectClass.</summary>
        public string StructuralObjectClass
        {
            get { return Entry.ObjectClass; }
        }

        public SecurityIdentifier Sid
        {
            get { return new SecurityIdentifier(Entry.Get("objectSid").First()); }
        }

        public string SamAccountName
        {
            get { return Entry.Get("sAMAccountName").FirstOrDefault(); }
        }

        public string DistinguishedName
        {
            get { return Entry.Dn; }
        }

        public void Dispose()
        {
        }
    }

    public class GroupPrincipal : Principal
    {
        private readonly List<Entry> entries;

        private GroupPrincipal(Entry entry, List<Entry> entries) : base(entry)
        {
            this.entries = entries;
        }

        /// <summary>The group of the context's domain with that sAMAccountName, or null.</summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            List<Entry> entries = DirectoryData.Load();
            // Returns the first of several matches, where the library throws
            // MultipleMatchesException; identityType is ignored.
            Entry group = entries.FirstOrDefault(entry => !entry.IsLocal && entry.ObjectClass.Equals("group", StringComparison.OrdinalIgnoreCase)
                && entry.Domain.Equals(context.Name, StringComparison.OrdinalIgnoreCase)
                && entry.Get("sAMAccountName").Contains(identityValue, StringComparer.OrdinalIgnoreCase));

            return group == null ? null : new GroupPrincipal(group, entries);
        }

        /// <summary>
        /// The direct members; recursive, the members of nested groups instead of the groups, each
        /// entry once, so that cycles end.
        /// </summary>
        public IEnumerable<Principal> GetMembers(bool recursive)
        {
            List<Principal> members = new List<Principal>();
            AddMembers(Entry, recursive, members, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Entry.Dn });
            return members;
        }

        private void AddMembers(Entry group, bool recursive, List<Principal> members, HashSet<string> seen)
        {
            foreach (string memberDn in group.Get("member"))
            {
                Entry member = entries.FirstOrDefault(entry => entry.Dn.Equals(memberDn, StringComparison.OrdinalIgnoreCase));
                if (member == null || !seen.Add(member.Dn))
                    continue;

                if (recursive && member.ObjectClass.Equals("group", StringComparison.OrdinalIgnoreCase))
                    AddMembers(member, true, members, seen);
                else
                    members.Add(new Principal(member));
            }
        }
    }
}
