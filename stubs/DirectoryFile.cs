// Stand-in for the domain controller's directory: reads the LDIF file named by the environment
// variable CRUTIL_DIRECTORY (dn: first, "attr: text" or "attr:: base64", a blank line between
// entries, no folded lines). The three directory namespaces in this folder answer from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CRUtilStubs
{
    internal class LdifEntry
    {
        public string Dn;
        public Dictionary<string, List<object>> Attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public List<object> Values(string name)
        {
            List<object> values;
            return Attributes.TryGetValue(name, out values) ? values : new List<object>();
        }

        public string First(string name)
        {
            return Values(name).Select(v => v as string).FirstOrDefault();
        }
    }

    internal static class DirectoryFile
    {
        public static List<LdifEntry> Read()
        {
            List<LdifEntry> entries = new List<LdifEntry>();
            LdifEntry entry = null;
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("CRUTIL_DIRECTORY")))
            {
                if (line.Trim() == "") { entry = null; continue; }
                if (line.StartsWith("#")) { continue; }
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon);
                object value = line.Length > colon + 1 && line[colon + 1] == ':'
                    ? (object)Convert.FromBase64String(line.Substring(colon + 2).Trim())
                    : line.Substring(colon + 1).Trim();
                if (entry == null)
                {
                    entry = new LdifEntry { Dn = (string)value };
                    entries.Add(entry);
                }
                else
                {
                    if (!entry.Attributes.ContainsKey(name)) { entry.Attributes[name] = new List<object>(); }
                    entry.Attributes[name].Add(value);
                }
            }
            return entries;
        }

        // The domain is the entry whose DN is made of DC= parts; its DNS name joins them with dots.
        public static string DomainName(List<LdifEntry> entries)
        {
            string dn = entries.First(e => e.Dn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Dn;
            return string.Join(".", dn.Split(',').Select(part => part.Substring(3)));
        }

        // Domain controllers are the computer accounts with SERVER_TRUST_ACCOUNT (0x2000) set.
        public static IEnumerable<LdifEntry> DomainControllers(List<LdifEntry> entries)
        {
            return entries.Where(e => e.First("userAccountControl") != null && (long.Parse(e.First("userAccountControl")) & 0x2000) != 0);
        }

        public static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
