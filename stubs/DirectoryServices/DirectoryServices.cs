// Stand-in for the .NET Framework's System.DirectoryServices and System.DirectoryServices.ActiveDirectory
// (Active Directory over LDAP), which Mono does not implement: only the members that ADUser and
// UserPermissionCheck (FolderList.cs) and ExchangeManagementShell.cs call, reading and changing
// the directory kept by DirectoryData (directory.xml). Failures carry the messages that AD gives.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalteTra.Stubs;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain = 0 }

    public class DirectoryContext
    {
        internal readonly string Name;

        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (name.Length == 0) throw new ArgumentException("The parameter 'name' cannot be an empty string.", nameof(name));
            Name = name;
        }
    }

    public class Domain : IDisposable
    {
        readonly DomainData data;

        Domain(DomainData data) { this.data = data; }

        public static Domain GetDomain(DirectoryContext context)
        {
            var d = DirectoryData.Load().Domains.FirstOrDefault(x => x.Name.Equals(context.Name, StringComparison.OrdinalIgnoreCase));
            if (d == null) throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.");
            return new Domain(d);
        }

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry("LDAP://" + data.Name + "/" + data.DistinguishedName);

        public void Dispose() { }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }
}

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal readonly string Dn;
        string newClass;                        // schema class of a child not yet written
        Dictionary<string, List<string>> cache; // the property cache, loaded on first use
        readonly HashSet<string> changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public DirectoryEntry(string path)
        {
            Path = path;
            string s = path.Substring("LDAP://".Length);
            int slash = s.IndexOf('/');
            Dn = slash >= 0 && slash < s.IndexOf('=') ? s.Substring(slash + 1) : s;
        }

        internal DirectoryEntry(string path, string schemaClass) : this(path)
        {
            newClass = schemaClass;
            cache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }

        public string Path { get; }
        public string Name => Dn.Split(',')[0];
        internal string Prefix => Path.Substring(0, Path.Length - Dn.Length);
        public DirectoryEntries Children => new DirectoryEntries(this);
        public PropertyCollection Properties => new PropertyCollection(this);
        public ActiveDirectorySecurity ObjectSecurity => new ActiveDirectorySecurity(this);

        internal List<string> Values(string name)
        {
            if (cache == null)
            {
                var e = DirectoryData.Load().DomainOf(Dn).Find(Dn)
                    ?? throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
                cache = e.Attributes.ToDictionary(a => a.Name, a => a.Values, StringComparer.OrdinalIgnoreCase);
            }
            if (!cache.TryGetValue(name, out var v)) cache[name] = v = new List<string>();
            return v;
        }

        internal void Changed(string name) => changed.Add(name);

        public void CommitChanges()
        {
            if (cache == null) return;
            var data = DirectoryData.Load();
            var domain = data.DomainOf(Dn);
            var e = domain.Find(Dn);
            if (newClass != null)
            {
                if (e != null) throw new COMException("The object already exists.", unchecked((int)0x80071392));
                domain.Entries.Add(e = new EntryData { DistinguishedName = Dn, ObjectClass = newClass });
                newClass = null;
            }
            else if (e == null) throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            foreach (string name in changed) e.Set(name, cache[name]);
            data.Save();
            changed.Clear();
        }

        public object Invoke(string methodName, params object[] args)
        {
            // Only SetPassword is understood and any other name fails as unknown, whereas the
            // framework's Invoke calls whatever ADSI method is named; here the password is kept as
            // a plain unicodePwd value and written by CommitChanges, together with every other
            // pending change of this entry.
            if (!methodName.Equals("SetPassword", StringComparison.OrdinalIgnoreCase))
                throw new COMException("Unknown name.", unchecked((int)0x80020006));
            Properties["unicodePwd"].Value = args[0];
            CommitChanges();
            return null;
        }

        public void Close() { }
        public void Dispose() { }
    }

    public class DirectoryEntries
    {
        readonly DirectoryEntry parent;
        internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

        public DirectoryEntry Add(string name, string schemaClassName) =>
            new DirectoryEntry(parent.Prefix + name + "," + parent.Dn, schemaClassName);
    }

    public class PropertyCollection
    {
        readonly DirectoryEntry entry;
        internal PropertyCollection(DirectoryEntry entry) { this.entry = entry; }
        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(entry, propertyName);
    }

    public class PropertyValueCollection
    {
        readonly DirectoryEntry entry;
        readonly string name;
        internal PropertyValueCollection(DirectoryEntry entry, string name) { this.entry = entry; this.name = name; }

        /// <summary>
        /// Values are kept and returned as invariant-culture strings, so a number set here reads
        /// back as a string, unlike the framework, which returns the attribute's typed values;
        /// several values come back as an object array.
        /// </summary>
        public object Value
        {
            get
            {
                var v = entry.Values(name);
                return v.Count == 0 ? null : v.Count == 1 ? v[0] : (object)v.Cast<object>().ToArray();
            }
            set
            {
                var v = entry.Values(name);
                v.Clear();
                if (value != null) v.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
                entry.Changed(name);
            }
        }

        public int Add(object value)
        {
            var v = entry.Values(name);
            v.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
            entry.Changed(name);
            return v.Count - 1;
        }
    }

    public class DirectorySearcher : IDisposable
    {
        readonly DirectoryEntry root;
        public DirectorySearcher(DirectoryEntry searchRoot) { root = searchRoot; }

        public int PageSize { get; set; }
        public bool CacheResults { get; set; } = true;
        /// <summary>
        /// The default matches the framework's, but Match compares the * literally, so leaving it
        /// set finds nothing unless an entry's objectClass is literally *.
        /// </summary>
        public string Filter { get; set; } = "(objectClass=*)";
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        // Subtree search under the search root; the first entry that the filter matches.
        public SearchResult FindOne()
        {
            var domain = DirectoryData.Load().DomainOf(root.Dn);
            foreach (var e in domain.Entries)
            {
                int i = 0;
                if (DirectoryData.IsUnder(e.DistinguishedName, root.Dn) && DirectoryData.Match(Filter, ref i, n => domain.Values(e, n)))
                    return new SearchResult(root.Prefix + e.DistinguishedName, domain, e, PropertiesToLoad);
            }
            return null;
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        readonly string path;

        // As AD does: the loaded properties (all if none are named) that the entry has, and adspath.
        internal SearchResult(string path, DomainData domain, EntryData e, StringCollection load)
        {
            this.path = path;
            var names = load.Count > 0 ? load.Cast<string>()
                : e.Attributes.Select(a => a.Name).Concat(new[] { "objectClass", "distinguishedName", "cn", "name", "memberOf" });
            foreach (string n in names) Properties.Add(n, domain.Values(e, n));
            Properties.Add("adspath", new List<string> { path });
        }

        public ResultPropertyCollection Properties { get; } = new ResultPropertyCollection();
        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(path);
    }

    // Property names are lower case, as AD returns them.
    public class ResultPropertyCollection
    {
        readonly Dictionary<string, ResultPropertyValueCollection> values = new Dictionary<string, ResultPropertyValueCollection>();

        internal void Add(string name, List<string> v)
        {
            if (v.Count > 0) values[name.ToLowerInvariant()] = new ResultPropertyValueCollection(v.Cast<object>().ToList());
        }

        public ICollection PropertyNames => values.Keys;

        public ResultPropertyValueCollection this[string name] =>
            values.TryGetValue(name.ToLowerInvariant(), out var v) ? v : new ResultPropertyValueCollection(new List<object>());
    }

    public class ResultPropertyValueCollection : ReadOnlyCollection<object>
    {
        internal ResultPropertyValueCollection(IList<object> values) : base(values) { }
    }

    [Flags]
    public enum ActiveDirectoryRights { GenericAll = 0xF01FF }

    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type)
            : base(identity, (int)adRights, false, InheritanceFlags.None, PropagationFlags.None, Guid.Empty, Guid.Empty, type) { }

        public ActiveDirectoryRights ActiveDirectoryRights => (ActiveDirectoryRights)AccessMask;
    }

    // The object's access rules, kept in its nTSecurityDescriptor as SDDL ACE strings, e.g. (A;;0xF01FF;;;S-1-5-18).
    public class ActiveDirectorySecurity
    {
        const string Attribute = "nTSecurityDescriptor";
        readonly DirectoryEntry entry;

        internal ActiveDirectorySecurity(DirectoryEntry entry)
        {
            this.entry = entry;
            entry.Values(Attribute); // binds to the object, as reading the security descriptor does
        }

        public AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            var rules = new AuthorizationRuleCollection();
            // includeInherited is not read: only the ACEs stored on the object itself are
            // returned, each with just its type, mask and SID, where the framework also returns
            // inherited rules when asked.
            if (includeExplicit)
                foreach (string ace in entry.Values(Attribute))
                {
                    string[] p = ace.Trim('(', ')').Split(';');
                    rules.AddRule(new ActiveDirectoryAccessRule(new SecurityIdentifier(p[5]).Translate(targetType),
                        (ActiveDirectoryRights)Convert.ToInt32(p[2], 16), p[0] == "D" ? AccessControlType.Deny : AccessControlType.Allow));
                }
            return rules;
        }

        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            string ace = string.Format("({0};;0x{1:X};;;{2})", rule.AccessControlType == AccessControlType.Deny ? "D" : "A",
                (int)rule.ActiveDirectoryRights, rule.IdentityReference.Translate(typeof(SecurityIdentifier)));
            var aces = entry.Values(Attribute);
            // Only an identical ACE string is skipped; a second rule for the same identity and
            // type stays a separate ACE, where the framework merges it into the existing one.
            if (!aces.Contains(ace))
            {
                aces.Add(ace);
                entry.Changed(Attribute);
            }
        }
    }
}
