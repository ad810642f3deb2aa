// Stand-in for System.DirectoryServices, which reaches Active Directory (LDAP://, GC://) and a
// Windows machine's local accounts (WinNT://): serves the entries of the directory file instead.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string prefix;
        private readonly string name;
        private readonly string parentPath;
        private readonly Entry entry;
        private readonly List<Entry> entries = DirectoryData.Load();

        /// <summary>
        /// Opens WinNT://MACHINE (a machine, its accounts the children), WinNT://MACHINE/name, or
        /// LDAP:// or GC:// with a distinguished name or a domain name such as corp.example.
        /// </summary>
        public DirectoryEntry(string path)
        {
            int separator = path.IndexOf("://", StringComparison.Ordinal);
            prefix = path.Substring(0, separator + 3);
            string rest = path.Substring(separator + 3);

            if (prefix.Equals("WinNT://", StringComparison.OrdinalIgnoreCase))
            {
                int slash = rest.LastIndexOf('/');
                name = rest.Substring(slash + 1);
                parentPath = slash < 0 ? null : prefix + rest.Substring(0, slash);
                rest = path;
            }
            else
            {
                if (rest.Length > 0 && rest.IndexOf('=') < 0)
                    rest = "DC=" + rest.Replace(".", ",DC=");
                int comma = rest.IndexOf(',');
                name = comma < 0 ? rest : rest.Substring(0, comma);
                parentPath = comma < 0 ? null : prefix + rest.Substring(comma + 1).Trim();
            }

            // A path with no entry gives an empty entry here, where the library throws a
            // COMException once the missing object is first used.
            entry = entries.FirstOrDefault(found => found.Dn.Equals(rest, StringComparison.OrdinalIgnoreCase)) ?? new Entry(rest);
        }

        /// <summary>Wraps a member that Invoke("Members") gives.</summary>
        public DirectoryEntry(object adsObject) : this((string)adsObject)
        {
        }

        internal Entry Entry
        {
            get { return entry; }
        }

        public string Name
        {
            get { return name; }
        }

        public DirectoryEntry Parent
        {
            get { return parentPath == null ? null : new DirectoryEntry(parentPath); }
        }

        /// <summary>User or Group for local accounts, the most specific objectClass otherwise.</summary>
        public string SchemaClassName
        {
            get
            {
                string objectClass = entry.ObjectClass;
                if (entry.IsLocal && objectClass.Length > 0)
                    return char.ToUpperInvariant(objectClass[0]) + objectClass.Substring(1);
                return objectClass;
            }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(entry); }
        }

        /// <summary>A machine's local accounts.</summary>
        public IEnumerable<DirectoryEntry> Children
        {
            get
            {
                string machinePath = entry.Dn + "/";
                return entries.Where(found => found.Dn.StartsWith(machinePath, StringComparison.OrdinalIgnoreCase) && found.Dn.IndexOf('/', machinePath.Length) < 0)
                    .Select(found => new DirectoryEntry(found.Dn)).ToList();
            }
        }

        /// <summary>"Members" gives the paths of a group's members.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            // Any other method throws here, where the library passes the call to the ADSI object;
            // Members gives dn strings, not the library's ADSI member objects.
            if (!methodName.Equals("Members", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(methodName);
            return entry.Get("member").ToList();
        }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly Entry entry;

        internal PropertyCollection(Entry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(entry.GetValues(propertyName)); }
        }
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> values;

        internal PropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public object this[int index]
        {
            get { return values[index]; }
        }

        /// <summary>Null for none, the value for one, an array for several.</summary>
        public object Value
        {
            get { return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray(); }
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;
        private readonly string prefix;

        /// <summary>Searches every domain entry.</summary>
        public DirectorySearcher() : this(null, "LDAP://")
        {
        }

        /// <summary>Searches the entries under searchRoot.</summary>
        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, "LDAP://")
        {
        }

        internal DirectorySearcher(DirectoryEntry searchRoot, string prefix)
        {
            this.searchRoot = searchRoot;
            this.prefix = prefix;
        }

        /// <summary>
        /// Starts null, where the library starts with (objectClass=*). FindAll needs it set, and a
        /// * value here matches only a literal *.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Ignored: FindAll reads every entry at once, where the library pages the search by this
        /// size.
        /// </summary>
        public int PageSize { get; set; }

        public SearchResult FindOne()
        {
            return FindAll().FirstOrDefault();
        }

        public SearchResultCollection FindAll()
        {
            int position = 0;
            Func<Entry, bool> filter = DirectoryData.ParseFilter(Filter, ref position);
            string root = searchRoot == null ? null : searchRoot.Entry.Dn;

            return new SearchResultCollection(DirectoryData.Load()
                .Where(entry => !entry.IsLocal && (root == null || entry.Dn.Equals(root, StringComparison.OrdinalIgnoreCase) || entry.Dn.EndsWith("," + root, StringComparison.OrdinalIgnoreCase)))
                .Where(filter)
                .Select(entry => new SearchResult(prefix + entry.Dn, entry)));
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : IEnumerable<SearchResult>
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(IEnumerable<SearchResult> results)
        {
            this.results = results.ToList();
        }

        public IEnumerator<SearchResult> GetEnumerator()
        {
            return results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SearchResult
    {
        private readonly Entry entry;

        internal SearchResult(string path, Entry entry)
        {
            Path = path;
            this.entry = entry;
        }

        /// <summary>An ADsPath, GC:// or LDAP:// and the distinguished name.</summary>
        public string Path { get; private set; }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(entry); }
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path);
        }
    }
}
