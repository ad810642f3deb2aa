// Stand-in for System.DirectoryServices.ActiveDirectory: the forest is the directory file's
// domain entries, its global catalog searches them all.
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public class Forest : IDisposable
    {
        private Forest()
        {
        }

        public static Forest GetCurrentForest()
        {
            return new Forest();
        }

        /// <summary>The names of the domains that the entries' distinguished names hold.</summary>
        public IList<string> Domains
        {
            get { return DirectoryData.Load().Where(entry => !entry.IsLocal).Select(entry => entry.Domain).Where(domain => domain.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
        }

        public GlobalCatalog FindGlobalCatalog()
        {
            return new GlobalCatalog();
        }

        public void Dispose()
        {
        }
    }

    public class GlobalCatalog : IDisposable
    {
        internal GlobalCatalog()
        {
        }

        public DirectorySearcher GetDirectorySearcher()
        {
            return new DirectorySearcher(null, "GC://");
        }

        public void Dispose()
        {
        }
    }
}
