// Stand-in for System.DirectoryServices.ActiveDirectory, which Mono leaves unimplemented: the
// members the program calls. The current domain and its domain controller are those of the
// directory file (DirectoryFile.cs).
using System;
using System.Linq;
using CRUtilStubs;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain = 0 }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name) { }
    }

    public class Domain : IDisposable
    {
        public string Name { get; private set; }

        public static Domain GetCurrentDomain()
        {
            return new Domain { Name = DirectoryFile.DomainName(DirectoryFile.Read()) };
        }

        public void Dispose() { }
    }

    public class Forest
    {
        string name;

        internal Forest(string name) { this.name = name; }

        public override string ToString() { return name; }
    }

    public class DomainController : IDisposable
    {
        public string Name { get; private set; }
        public string OSVersion { get; private set; }
        public string SiteName { get; private set; }
        public Forest Forest { get; private set; }

        public static DomainController FindOne(DirectoryContext context)
        {
            var entries = DirectoryFile.Read();
            LdifEntry dc = DirectoryFile.DomainControllers(entries).First();
            return new DomainController
            {
                Name = dc.First("dNSHostName"),
                OSVersion = dc.First("operatingSystem"),
                SiteName = dc.First("msDS-SiteName"),
                Forest = new Forest(DirectoryFile.DomainName(entries))
            };
        }

        public void Dispose() { }
    }
}
