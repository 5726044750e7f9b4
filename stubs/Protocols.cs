// Stand-in for System.DirectoryServices.Protocols, which Mono leaves unimplemented: the members
// the program calls, answered from the directory file (DirectoryFile.cs). Only a domain
// controller's dNSHostName on port 389 answers; a search evaluates its base, its scope and its
// equality filter, and returns the asked attributes an entry holds.
using System;
using System.Collections.Generic;
using System.Linq;
using CRUtilStubs;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType { Anonymous = 0 }

    public enum SearchScope { Base = 0, Subtree = 2 }

    public class LdapException : Exception
    {
        public LdapException(string message) : base(message) { }
    }

    public class LdapDirectoryIdentifier
    {
        internal string Server;

        public LdapDirectoryIdentifier(string server) { Server = server; }
    }

    public class LdapConnection : IDisposable
    {
        LdapDirectoryIdentifier identifier;

        public LdapConnection(string server) : this(new LdapDirectoryIdentifier(server)) { }

        public LdapConnection(LdapDirectoryIdentifier identifier) { this.identifier = identifier; }

        public AuthType AuthType { get; set; }
        public bool AutoBind { get; set; }
        public TimeSpan Timeout { get; set; }

        // The server is "host" or "host:port"; LDAP's port is 389.
        List<LdifEntry> Connect()
        {
            string[] hostAndPort = identifier.Server.Split(':');
            List<LdifEntry> entries = DirectoryFile.Read();
            bool isDc = DirectoryFile.DomainControllers(entries).Any(dc => DirectoryFile.SameName(dc.First("dNSHostName"), hostAndPort[0]));
            if (!isDc || (hostAndPort.Length > 1 && hostAndPort[1] != "389"))
            {
                throw new LdapException("The LDAP server is unavailable.");
            }
            return entries;
        }

        public void Bind() { Connect(); }

        public SearchResponse SendRequest(SearchRequest request)
        {
            string[] filter = request.Filter.Trim('(', ')').Split(new[] { '=' }, 2);
            SearchResponse response = new SearchResponse();
            foreach (LdifEntry entry in Connect())
            {
                bool inScope = DirectoryFile.SameName(entry.Dn, request.DistinguishedName) ||
                    (request.Scope == SearchScope.Subtree && entry.Dn.EndsWith("," + request.DistinguishedName, StringComparison.OrdinalIgnoreCase));
                if (!inScope || !entry.Values(filter[0]).Any(v => DirectoryFile.SameName(v as string, filter[1]))) { continue; }

                SearchResultEntry result = new SearchResultEntry { DistinguishedName = entry.Dn };
                foreach (string name in request.Attributes.Where(a => entry.Attributes.ContainsKey(a)))
                {
                    DirectoryAttribute attribute = new DirectoryAttribute();
                    attribute.AddRange(entry.Values(name));
                    result.Attributes[name] = attribute;
                }
                response.Entries.Add(result);
            }
            return response;
        }

        public void Dispose() { }
    }

    public class SearchRequest
    {
        internal string DistinguishedName;
        internal string Filter;
        internal SearchScope Scope;
        internal string[] Attributes;

        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList;
        }
    }

    public class SearchResponse
    {
        public SearchResultEntryCollection Entries { get; } = new SearchResultEntryCollection();
    }

    public class SearchResultEntryCollection : List<SearchResultEntry> { }

    public class SearchResultEntry
    {
        public string DistinguishedName { get; internal set; }
        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();
    }

    public class SearchResultAttributeCollection : Dictionary<string, DirectoryAttribute>
    {
        public SearchResultAttributeCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        public bool Contains(string attributeName) { return ContainsKey(attributeName); }
    }

    // A value is a string where the directory file holds text, and a byte[] where it holds base64.
    public class DirectoryAttribute : List<object> { }
}
