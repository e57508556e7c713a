// Stand-in for Windows' System.DirectoryServices (ADSI): binds the serverless paths LDAP://RootDSE and
// LDAP://<dn> to the directory that the AD_SERVER setting (host:port) names, and hands the LDAP work to
// Mono's Novell.Directory.Ldap. Only what DoNotArchiveChecker calls.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum SearchScope { Base, OneLevel, Subtree }

    public class DirectoryEntry
    {
        public DirectoryEntry(string path) { Path = path; }
        public string Path { get; }
        internal string Dn => Path == "LDAP://RootDSE" ? "" : Path.Substring("LDAP://".Length);
        public ResultPropertyCollection Properties => new DirectorySearcher(this) { SearchScope = SearchScope.Base }.FindOne().Properties;
    }

    public class DirectorySearcher
    {
        readonly DirectoryEntry root;
        public DirectorySearcher(DirectoryEntry root) { this.root = root; }
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public string Filter { get; set; } = "(objectClass=*)";
        /// <summary>
        /// PageSize is ignored here, so each search is one unpaged request, whereas the real
        /// DirectorySearcher with a nonzero PageSize pages through results beyond the server's size
        /// limit.
        /// </summary>
        public int PageSize { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public SearchResult FindOne()
        {
            SearchResultCollection results = FindAll();
            return results.Count == 0 ? null : results[0];
        }

        public SearchResultCollection FindAll()
        {
            string[] server = Environment.GetEnvironmentVariable("AD_SERVER").Split(':');
            var connection = new LdapConnection();
            connection.Connect(server[0], int.Parse(server[1]));
            try
            {
                connection.Bind(null, null);
                string[] attributes = new string[PropertiesToLoad.Count];
                PropertiesToLoad.CopyTo(attributes, 0);
                LdapSearchResults found = connection.Search(root.Dn, (int)SearchScope, Filter, attributes, false);
                var results = new SearchResultCollection();
                while (found.hasMore()) results.Add(new SearchResult(found.next()));
                return results;
            }
            finally { connection.Disconnect(); }
        }
    }

    public class SearchResultCollection : List<SearchResult> { }

    public class SearchResult
    {
        readonly string dn;
        internal SearchResult(LdapEntry entry)
        {
            dn = entry.DN;
            foreach (LdapAttribute attribute in entry.getAttributeSet())
                Properties[attribute.Name.ToLowerInvariant()] = new PropertyValueCollection(attribute.StringValueArray);
        }
        public ResultPropertyCollection Properties { get; } = new ResultPropertyCollection();
        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry("LDAP://" + dn);
    }

    public class PropertyValueCollection : List<object>
    {
        internal PropertyValueCollection(IEnumerable<object> values) : base(values) { }
        /// <summary>
        /// This throws on an empty collection and gives only the first of several values, whereas
        /// the real Value gives null for none and an object array for several.
        /// </summary>
        public object Value => this[0];
    }

    public class ResultPropertyCollection : Dictionary<string, PropertyValueCollection>
    {
        public ResultPropertyCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        public ICollection PropertyNames => Keys;
    }
}
