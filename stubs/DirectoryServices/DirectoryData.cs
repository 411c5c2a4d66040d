// Stand-in data for Active Directory: the domains (by DNS name) with their entries (users, groups,
// containers), kept in directory.xml in the stand-ins' data folder ($ZALTETRA_DATA, else
// /var/lib/zaltetra). A group's "member" holds its members' distinguished names; like AD's
// back-link, an entry's "memberOf" is computed from them. cn, name, distinguishedName and
// objectClass come from the entry itself. Also evaluates the LDAP filters that ADUser builds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace ZalteTra.Stubs
{
    [XmlRoot("Directory")]
    public class DirectoryData
    {
        [XmlElement("Domain")] public List<DomainData> Domains = new List<DomainData>();

        static string FilePath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("ZALTETRA_DATA");
                return Path.Combine(string.IsNullOrEmpty(dir) ? "/var/lib/zaltetra" : dir, "directory.xml");
            }
        }

        public static DirectoryData Load()
        {
            if (!File.Exists(FilePath)) return new DirectoryData();
            using (var s = File.OpenRead(FilePath)) return (DirectoryData)new XmlSerializer(typeof(DirectoryData)).Deserialize(s);
        }

        public void Save()
        {
            using (var s = File.Create(FilePath)) new XmlSerializer(typeof(DirectoryData)).Serialize(s, this);
        }

        // The domain holding a distinguished name (serverless binding), failing as ADSI does.
        public DomainData DomainOf(string dn)
        {
            var d = Domains.FirstOrDefault(x => IsUnder(dn, x.DistinguishedName));
            if (d == null) throw new COMException("The specified domain either does not exist or could not be contacted.", unchecked((int)0x8007054B));
            return d;
        }

        public static bool IsUnder(string dn, string root) =>
            dn.Equals(root, StringComparison.OrdinalIgnoreCase) || dn.EndsWith("," + root, StringComparison.OrdinalIgnoreCase);

        static string Unescape(string v) =>
            Regex.Replace(v, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

        // Filters of the forms (attr=value) and (&(...)(...)); names and values compare case-insensitively.
        public static bool Match(string filter, ref int i, Func<string, List<string>> values)
        {
            bool r = true;
            i++;
            if (filter[i] == '&')
            {
                for (i++; filter[i] == '('; ) r &= Match(filter, ref i, values);
            }
            else
            {
                int eq = filter.IndexOf('=', i), end = filter.IndexOf(')', eq);
                string value = Unescape(filter.Substring(eq + 1, end - eq - 1));
                // The value is compared as plain text, so a * is not read as a presence test as it
                // is in LDAP: (objectClass=*) matches only an entry whose objectClass is literally
                // *, and & is the only operator parsed.
                r = values(filter.Substring(i, eq - i)).Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
                i = end;
            }
            i++;
            return r;
        }
    }

    public class DomainData
    {
        [XmlAttribute] public string Name;
        [XmlElement("Entry")] public List<EntryData> Entries = new List<EntryData>();

        [XmlIgnore] public string DistinguishedName => "DC=" + string.Join(",DC=", Name.Split('.'));

        public EntryData Find(string dn) =>
            Entries.FirstOrDefault(e => e.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase));

        // An entry's values of an attribute, the computed ones included.
        public List<string> Values(EntryData e, string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "distinguishedname": return new List<string> { e.DistinguishedName };
                case "cn":
                case "name": string rdn = e.DistinguishedName.Split(',')[0]; return new List<string> { rdn.Substring(rdn.IndexOf('=') + 1) };
                case "objectclass": return new List<string> { e.ObjectClass };
                case "memberof":
                    return Entries.Where(g => g.Get("member").Contains(e.DistinguishedName, StringComparer.OrdinalIgnoreCase))
                        .Select(g => g.DistinguishedName).ToList();
                default: return e.Get(name);
            }
        }
    }

    public class EntryData
    {
        [XmlAttribute] public string DistinguishedName;
        [XmlAttribute] public string ObjectClass;
        [XmlElement("Attribute")] public List<AttributeData> Attributes = new List<AttributeData>();

        AttributeData Find(string name) => Attributes.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public List<string> Get(string name) => Find(name)?.Values ?? new List<string>();

        public void Set(string name, List<string> values)
        {
            var a = Find(name);
            if (a == null) Attributes.Add(a = new AttributeData { Name = name });
            a.Values = new List<string>(values);
            if (values.Count == 0) Attributes.Remove(a);
        }
    }

    public class AttributeData
    {
        [XmlAttribute] public string Name;
        [XmlElement("Value")] public List<string> Values = new List<string>();
    }
}
