// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks: the members the
// program calls, answered from the directory file (DirectoryFile.cs).
using System;
using System.Linq;
using CRUtilStubs;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Domain = 1 }

    public enum IdentityType { SamAccountName = 0, DistinguishedName = 3 }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext
    {
        // Only the directory's own domain can be reached.
        public PrincipalContext(ContextType contextType, string name)
        {
            if (!DirectoryFile.SameName(name, DirectoryFile.DomainName(DirectoryFile.Read())))
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
        }
    }

    public class Principal
    {
        public string Name { get; private set; }
        public string DistinguishedName { get; private set; }

        // Gives null when no entry matches.
        public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            LdifEntry entry = DirectoryFile.Read().FirstOrDefault(e => identityType == IdentityType.DistinguishedName
                ? DirectoryFile.SameName(e.Dn, identityValue)
                : DirectoryFile.SameName(e.First("sAMAccountName"), identityValue));
            return entry == null ? null : new Principal { Name = entry.First("name"), DistinguishedName = entry.Dn };
        }
    }
}
