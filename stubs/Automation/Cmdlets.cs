// Stand-in for the Exchange Server 2007/2010 Management Shell snap-in's cmdlets (and the Windows
// ServerManager module's Get-WindowsFeature, and Where-Object): the ones that sbc_es sends, acting
// on the organisation in exchange.xml (ZalteTra.Stubs.Organisation). The Exchange version is the one
// that the registry's Exchange setup keys name.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.Win32;
using ZalteTra.Stubs;

namespace System.Management.Automation
{
    internal class Call
    {
        public CommandParameterCollection Parameters;
        public List<PSObject> Input;                    // null for the first command of a pipeline
        public List<PSObject> Output = new List<PSObject>();
        public List<object> Errors;
        public int[] Setup;                             // MsiProductMajor, MsiProductMinor, MsiBuildMajor, MsiBuildMinor
        public bool Changed;
        Organisation m_org;

        public Organisation Org => m_org ?? (m_org = Organisation.Load());
        public int Version => Setup == null ? 0 : Setup[0];
        public CommandParameter P(string name) => Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => P(name) != null;
        public string S(string name) => P(name)?.Value?.ToString();

        public bool Switch(string name)
        {
            object v = P(name)?.Value;
            return Has(name) && (v == null || (v is SwitchParameter s ? s.ToBool() : Convert.ToBoolean(v)));
        }

        public void Error(string message) => Errors.Add(new ErrorRecord(message));
        public void Write(PSObject o) => Output.Add(o);

        // The identities to act on: the objects piped in, else the -Identity parameter (null when absent).
        public IEnumerable<string> Identities() =>
            Input == null ? new[] { S("Identity") } : Input.Select(o => (o.Properties["Guid"]?.Value ?? o).ToString());
    }

    internal static class Cmdlets
    {
        /// <summary>
        /// Set-ADServerSettings does nothing in this stub, unlike Exchange, where it changes the
        /// Active Directory scope that later cmdlets of the session read.
        /// </summary>
        static readonly Dictionary<string, Action<Call>> s_exchange = new Dictionary<string, Action<Call>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Set-ADServerSettings"] = c => { },
            ["Get-ExchangeServer"] = GetExchangeServer,
            ["Get-MailboxServer"] = GetMailboxServer,
            ["Get-MailboxDatabase"] = c => Databases(c, false)?.ForEach(d => c.Write(DatabaseObject(c, d))),
            ["Get-PublicFolderDatabase"] = c => Databases(c, true)?.ForEach(d => c.Write(DatabaseObject(c, d))),
            ["Get-MailboxDatabaseCopyStatus"] = GetMailboxDatabaseCopyStatus,
            ["New-MailboxDatabase"] = NewMailboxDatabase,
            ["Remove-MailboxDatabase"] = RemoveMailboxDatabase,
            ["Mount-Database"] = c => SetDatabase(c, c.Org.Databases, d => d.Mounted = true),
            ["Dismount-Database"] = c => SetDatabase(c, c.Org.Databases, d => d.Mounted = false),
            ["Set-MailboxDatabase"] = SetMailboxDatabase,
            ["Set-PublicFolderDatabase"] = c => SetDatabase(c, c.Org.Databases.Where(d => d.PublicFolder), d => d.AllowFileRestore = c.Switch("AllowFileRestore")),
            ["Move-DatabasePath"] = MoveDatabasePath,
            ["New-StorageGroup"] = NewStorageGroup,
            ["Get-StorageGroup"] = GetStorageGroup,
            ["Remove-StorageGroup"] = RemoveStorageGroup,
            ["Get-Mailbox"] = GetMailbox,
            ["Get-MailboxStatistics"] = GetMailboxStatistics,
            ["Enable-Mailbox"] = EnableMailbox,
            ["Connect-Mailbox"] = ConnectMailbox,
            ["Get-MailboxPermission"] = GetMailboxPermission,
            ["Add-MailboxPermission"] = AddMailboxPermission,
            ["Remove-MailboxPermission"] = RemoveMailboxPermission,
            ["Restore-Mailbox"] = RestoreMailbox,
            ["New-MailboxRestoreRequest"] = NewMailboxRestoreRequest,
            ["Get-MailboxRestoreRequest"] = GetMailboxRestoreRequest,
            ["Get-PublicFolder"] = GetPublicFolder,
        };
        static readonly string[] s_only2007 = { "New-StorageGroup", "Get-StorageGroup", "Remove-StorageGroup" };
        static readonly string[] s_only2010 = { "Set-ADServerSettings", "Get-MailboxDatabaseCopyStatus", "New-MailboxRestoreRequest", "Get-MailboxRestoreRequest" };

        // Exchange setup's numbers from HKLM\SOFTWARE\Microsoft\ExchangeServer\v14 (or v8)\Setup, null without Exchange.
        internal static int[] ExchangeSetup()
        {
            foreach (string v in new[] { "v14", "v8" })
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\ExchangeServer\{v}\Setup"))
                {
                    if (key != null)
                    {
                        return new[] { "MsiProductMajor", "MsiProductMinor", "MsiBuildMajor", "MsiBuildMinor" }.Select(n => (int)key.GetValue(n, 0)).ToArray();
                    }
                }
            }
            return null;
        }

        internal static Action<Call> Find(Runspace runspace, string name)
        {
            if (Eq(name, "Where-Object") || Eq(name, "where") || name == "?") { return WhereObject; }
            if (runspace.ServerManager && Eq(name, "Get-WindowsFeature")) { return GetWindowsFeature; }
            if (runspace.Exchange == null || !s_exchange.TryGetValue(name, out Action<Call> cmdlet)) { return null; }
            string[] absent = runspace.Exchange[0] == 8 ? s_only2010 : s_only2007;
            return absent.Contains(name, StringComparer.OrdinalIgnoreCase) ? null : cmdlet;
        }

        internal static List<PSObject> Run(Action<Call> cmdlet, CommandParameterCollection parameters, List<PSObject> input, List<object> errors, int[] setup)
        {
            var c = new Call { Parameters = parameters, Input = input, Errors = errors, Setup = setup };
            if (input == null || input.Count > 0)
            {
                cmdlet(c);
                if (c.Changed) { c.Org.Save(); }
            }
            return c.Output;
        }

        // ---------------------------------------------------------------- helpers
        static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // True when id names one of the keys (texts compared without case, Guids by value).
        static bool Is(string id, params object[] keys)
        {
            bool isGuid = Guid.TryParse(id, out Guid g);
            return id != null && keys.Any(k => k is Guid kg ? isGuid && kg == g : Eq(k as string, id));
        }

        static PSObject Object(object text, params object[] nameValues)
        {
            var o = new PSObject(text);
            for (int i = 0; i < nameValues.Length; i += 2) { o.Add((string)nameValues[i], nameValues[i + 1]); }
            return o;
        }

        static ExServer Local(Organisation org) => org.Servers.FirstOrDefault(s => Eq(s.Name, Environment.MachineName)) ?? org.Servers.FirstOrDefault();

        static string DomainController(Organisation org) => Local(org) == null ? "localhost" : Local(org).Name + "." + Local(org).Domain;

        // Resolves an identity as Exchange does; an unknown one is reported in the error stream.
        static T Find<T>(Call c, IEnumerable<T> list, string id, Func<T, object[]> keys) where T : class
        {
            T found = list.FirstOrDefault(x => Is(id, keys(x)));
            if (found == null) { c.Error($"The operation couldn't be performed because object '{id}' couldn't be found on '{DomainController(c.Org)}'."); }
            return found;
        }

        static object[] ServerKeys(ExServer s) => new object[] { s.Name, s.Guid, s.Name + "." + s.Domain, s.DistinguishedName };
        static object[] GroupKeys(ExStorageGroup g) => new object[] { g.Name, g.Guid, g.Server + "\\" + g.Name, g.Server + "/" + g.Name, g.DistinguishedName };
        static object[] DatabaseKeys(ExDatabase d) => new object[] { d.Name, d.Guid, d.Server + "\\" + d.Name, d.Server + "/" + d.Name, d.Server + "\\" + d.StorageGroup + "\\" + d.Name, d.DistinguishedName };
        static object[] MailboxKeys(ExMailbox m) => new object[] { m.Name, m.SamAccountName, m.PrimarySmtpAddress, m.LegacyExchangeDN, m.Guid, m.MailboxGuid, m.DisplayName };
        static object[] ContentKeys(MailboxContent m) => new object[] { m.MailboxGuid, m.OwnerADGuid, m.DisplayName, m.LegacyDN };
        static IEnumerable<ExDatabase> MailboxDatabases(Call c) => c.Org.Databases.Where(d => !d.PublicFolder);

        static Exception NoParameter(string name) => new PSArgumentException($"A parameter cannot be found that matches parameter name '{name}'.", name);

        static string AlreadyExists(Call c, string dn) => $"Active Directory operation failed on {DomainController(c.Org)}. The object '{dn}' already exists.";

        static string VersionText(Call c) => $"Version {c.Setup[0]}.{c.Setup[1]} (Build {c.Setup[2]}.{c.Setup[3]})";

        // ---------------------------------------------------------------- servers
        static void GetExchangeServer(Call c)
        {
            var servers = c.Has("Identity") ? new[] { Find(c, c.Org.Servers, c.S("Identity"), ServerKeys) } : c.Org.Servers.ToArray();
            foreach (ExServer s in servers.Where(s => s != null))
            {
                c.Write(Object(s.Name, "Name", s.Name, "Domain", s.Domain, "Guid", s.Guid, "DistinguishedName", s.DistinguishedName, "IsMailboxServer", s.IsMailboxServer,
                               "AdminDisplayVersion", string.IsNullOrEmpty(s.AdminDisplayVersion) ? VersionText(c) : s.AdminDisplayVersion));
            }
        }

        static void GetMailboxServer(Call c)
        {
            var mailboxServers = c.Org.Servers.Where(s => s.IsMailboxServer);
            var servers = c.Has("Identity") ? new[] { Find(c, mailboxServers, c.S("Identity"), ServerKeys) } : mailboxServers.ToArray();
            foreach (ExServer s in servers.Where(s => s != null))
            {
                c.Write(Object(s.Name, "Name", s.Name, "Guid", s.Guid, "RedundantMachines", s.RedundantMachines));
            }
        }

        // ---------------------------------------------------------------- databases
        static PSObject DatabaseObject(Call c, ExDatabase d)
        {
            PSObject o = Object(d.Name, "Guid", d.Guid, "Name", d.Name, "Server", d.Server, "DistinguishedName", d.DistinguishedName, "Recovery", d.Recovery,
                                "Mounted", c.Has("Status") ? (object)d.Mounted : null, "AllowFileRestore", d.AllowFileRestore,
                                "OriginalDatabase", string.IsNullOrEmpty(d.OriginalDatabase) ? null : d.OriginalDatabase, "EdbFilePath", d.EdbFilePath);
            // Exchange 2007 keeps the log folder and circular logging at the storage group.
            return c.Version == 8 ? o.Add("StorageGroup", d.Server + "\\" + d.StorageGroup)
                                  : o.Add("LogFolderPath", d.LogFolderPath).Add("CircularLoggingEnabled", d.CircularLoggingEnabled);
        }

        // The databases that -StorageGroup, -Server and -Identity select (null after an error).
        static List<ExDatabase> Databases(Call c, bool publicFolder)
        {
            var dbs = c.Org.Databases.Where(d => d.PublicFolder == publicFolder).ToList();
            if (c.Has("StorageGroup"))
            {
                if (c.Version != 8) { throw NoParameter("StorageGroup"); }
                ExStorageGroup g = Find(c, c.Org.StorageGroups, c.S("StorageGroup"), GroupKeys);
                if (g == null) { return null; }
                dbs = dbs.Where(d => Eq(d.Server, g.Server) && Eq(d.StorageGroup, g.Name)).ToList();
            }
            if (c.Has("Server"))
            {
                ExServer s = Find(c, c.Org.Servers, c.S("Server"), ServerKeys);
                if (s == null) { return null; }
                dbs = dbs.Where(d => Eq(d.Server, s.Name)).ToList();
            }
            if (c.Has("Identity"))
            {
                ExDatabase d = Find(c, dbs, c.S("Identity"), DatabaseKeys);
                return d == null ? null : new List<ExDatabase> { d };
            }
            return dbs;
        }

        // Copy status as the CopyStatus numbers: the stored one while mounted (else Mounted), Dismounted otherwise.
        static void GetMailboxDatabaseCopyStatus(Call c)
        {
            foreach (string id in c.Identities())
            {
                var dbs = id == null ? MailboxDatabases(c).Where(d => Eq(d.Server, Environment.MachineName)) : new[] { Find(c, MailboxDatabases(c), id, DatabaseKeys) };
                foreach (ExDatabase d in dbs.Where(d => d != null))
                {
                    int status = !d.Mounted ? 12 : d.CopyStatus != 0 ? d.CopyStatus : 11;
                    c.Write(Object(d.Name + "\\" + d.Server, "Name", d.Name + "\\" + d.Server, "DatabaseName", d.Name, "MailboxServer", d.Server, "Status", status));
                }
            }
        }

        static void NewMailboxDatabase(Call c)
        {
            string name = c.S("Name");
            ExStorageGroup g = null;
            ExServer s;
            if (c.Has("StorageGroup"))
            {
                if (c.Version != 8) { throw NoParameter("StorageGroup"); }
                if ((g = Find(c, c.Org.StorageGroups, c.S("StorageGroup"), GroupKeys)) == null) { return; }
                s = c.Org.Servers.First(x => Eq(x.Name, g.Server));
            }
            else if (c.Version == 8)
            {
                throw new PSArgumentException("Cannot process command because of one or more missing mandatory parameters: StorageGroup.", "StorageGroup");
            }
            else if ((s = Find(c, c.Org.Servers, c.S("Server"), ServerKeys)) == null) { return; }

            ExDatabase original = null;
            if (c.Has("MailboxDatabaseToRecover") && (original = Find(c, MailboxDatabases(c), c.S("MailboxDatabaseToRecover"), DatabaseKeys)) == null) { return; }

            string dn = g != null ? $"CN={name},CN={g.Name},CN=InformationStore,{s.DistinguishedName}"
                                  : $"CN={name},CN=Databases," + s.DistinguishedName.Substring(s.DistinguishedName.IndexOf("CN=Servers,", StringComparison.Ordinal) + 11);
            if (c.Org.Databases.Any(d => Eq(d.Name, name)))
            {
                c.Error(AlreadyExists(c, dn));
                return;
            }
            string folder = Path.Combine(Organisation.DataDir, "Mailbox", name);
            var db = new ExDatabase
            {
                Name = name, Guid = Guid.NewGuid(), Server = s.Name, StorageGroup = g?.Name, DistinguishedName = dn,
                Recovery = c.Switch("Recovery") || original != null || (g != null && g.Recovery), OriginalDatabase = original?.Name,
                EdbFilePath = c.S("EdbFilePath") ?? Path.Combine(folder, name + ".edb"), LogFolderPath = g != null ? g.LogFolderPath : c.S("LogFolderPath") ?? folder,
            };
            c.Org.Databases.Add(db);
            c.Changed = true;
            c.Write(DatabaseObject(c, db));
        }

        static void RemoveMailboxDatabase(Call c)
        {
            ExDatabase d = Find(c, MailboxDatabases(c), c.S("Identity"), DatabaseKeys);
            if (d == null) { return; }
            if (c.Org.Mailboxes.Any(m => Eq(m.Database, d.Name)))
            {
                c.Error("This mailbox database contains one or more mailboxes, mailbox plans, archive mailboxes, or arbitration mailboxes. " +
                        $"To get a list of all mailboxes in this database, run the command Get-Mailbox -Database {d.Name}.");
                return;
            }
            c.Org.Databases.Remove(d);
            c.Changed = true;
        }

        static void SetDatabase(Call c, IEnumerable<ExDatabase> dbs, Action<ExDatabase> change)
        {
            ExDatabase d = Find(c, dbs, c.S("Identity"), DatabaseKeys);
            if (d == null) { return; }
            change(d);
            c.Changed = true;
        }

        static void SetMailboxDatabase(Call c)
        {
            SetDatabase(c, MailboxDatabases(c), d =>
            {
                if (c.Has("AllowFileRestore")) { d.AllowFileRestore = c.Switch("AllowFileRestore"); }
                string name = c.S("Name");
                if (name == null || name == d.Name) { return; }
                string dn = string.IsNullOrEmpty(d.DistinguishedName) ? name : "CN=" + name + d.DistinguishedName.Substring(d.DistinguishedName.IndexOf(','));
                if (c.Org.Databases.Any(x => Eq(x.Name, name) && x != d))
                {
                    c.Error(AlreadyExists(c, dn));
                    return;
                }
                c.Org.Mailboxes.Where(m => Eq(m.Database, d.Name)).ToList().ForEach(m => m.Database = name);
                c.Org.Databases.Where(x => Eq(x.OriginalDatabase, d.Name)).ToList().ForEach(x => x.OriginalDatabase = name);
                d.Name = name;
                d.DistinguishedName = dn;
            });
        }

        // Moves the EDB file and the log folder's files (when they exist) and records the new paths.
        static void MoveDatabasePath(Call c)
        {
            SetDatabase(c, c.Org.Databases, d =>
            {
                string edb = c.S("EdbFilePath"), log = c.S("LogFolderPath");
                try
                {
                    if (edb != null && edb != d.EdbFilePath && File.Exists(d.EdbFilePath))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(edb));
                        File.Move(d.EdbFilePath, edb);
                    }
                    if (log != null && log != d.LogFolderPath && Directory.Exists(d.LogFolderPath))
                    {
                        Directory.CreateDirectory(log);
                        foreach (string f in Directory.GetFiles(d.LogFolderPath)) { File.Move(f, Path.Combine(log, Path.GetFileName(f))); }
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    c.Error($"Failed to move the files of database '{d.Name}': {e.Message}");
                }
                d.EdbFilePath = edb ?? d.EdbFilePath;
                d.LogFolderPath = log ?? d.LogFolderPath;
            });
        }

        // ---------------------------------------------------------------- storage groups (Exchange 2007)
        static PSObject GroupObject(ExStorageGroup g) =>
            Object(g.Name, "Guid", g.Guid, "Name", g.Name, "Server", g.Server, "DistinguishedName", g.DistinguishedName, "Recovery", g.Recovery,
                   "LogFolderPath", g.LogFolderPath, "CircularLoggingEnabled", g.CircularLoggingEnabled);

        static void NewStorageGroup(Call c)
        {
            ExServer s = Find(c, c.Org.Servers, c.S("Server"), ServerKeys);
            if (s == null) { return; }
            string name = c.S("Name");
            var g = new ExStorageGroup
            {
                Name = name, Guid = Guid.NewGuid(), Server = s.Name, Recovery = c.Switch("Recovery"),
                DistinguishedName = $"CN={name},CN=InformationStore,{s.DistinguishedName}",
                LogFolderPath = c.S("LogFolderPath") ?? Path.Combine(Organisation.DataDir, "StorageGroups", name),
            };
            if (c.Org.StorageGroups.Any(x => Eq(x.Server, s.Name) && Eq(x.Name, name)))
            {
                c.Error(AlreadyExists(c, g.DistinguishedName));
                return;
            }
            c.Org.StorageGroups.Add(g);
            c.Changed = true;
            AddToDirectory(g.DistinguishedName, "msExchStorageGroup");
            c.Write(GroupObject(g));
        }

        // Exchange keeps its configuration in Active Directory: a new object goes into the data
        // file of the Active Directory stand-in (directory.xml), in the domain that its name ends in.
        static void AddToDirectory(string dn, string objectClass)
        {
            string file = Path.Combine(Organisation.DataDir, "directory.xml");
            if (!File.Exists(file)) { return; }
            var doc = new System.Xml.XmlDocument();
            doc.Load(file);
            foreach (System.Xml.XmlElement domain in doc.SelectNodes("/Directory/Domain"))
            {
                if (!dn.EndsWith("DC=" + domain.GetAttribute("Name").Replace(".", ",DC="), StringComparison.OrdinalIgnoreCase)) { continue; }
                System.Xml.XmlElement entry = doc.CreateElement("Entry");
                entry.SetAttribute("DistinguishedName", dn);
                entry.SetAttribute("ObjectClass", objectClass);
                domain.AppendChild(entry);
                doc.Save(file);
                return;
            }
        }

        static void GetStorageGroup(Call c)
        {
            IEnumerable<ExStorageGroup> groups = c.Org.StorageGroups;
            if (c.Has("Server"))
            {
                ExServer s = Find(c, c.Org.Servers, c.S("Server"), ServerKeys);
                if (s == null) { return; }
                groups = groups.Where(g => Eq(g.Server, s.Name));
            }
            if (c.Has("Identity")) { groups = new[] { Find(c, groups, c.S("Identity"), GroupKeys) }.Where(g => g != null); }
            foreach (ExStorageGroup g in groups.ToList()) { c.Write(GroupObject(g)); }
        }

        static void RemoveStorageGroup(Call c)
        {
            ExStorageGroup g = Find(c, c.Org.StorageGroups, c.S("Identity"), GroupKeys);
            if (g == null) { return; }
            if (c.Org.Databases.Any(d => Eq(d.Server, g.Server) && Eq(d.StorageGroup, g.Name)))
            {
                c.Error($"Storage group '{g.Name}' contains one or more databases. Remove all databases before you remove the storage group.");
                return;
            }
            c.Org.StorageGroups.Remove(g);
            c.Changed = true;
        }

        // ---------------------------------------------------------------- mailboxes
        static void GetMailbox(Call c)
        {
            IEnumerable<ExMailbox> list = c.Org.Mailboxes.Where(m => !m.IsArchive);
            if (c.Has("Database"))
            {
                ExDatabase d = Find(c, MailboxDatabases(c), c.S("Database"), DatabaseKeys);
                if (d == null) { return; }
                list = list.Where(m => Eq(m.Database, d.Name));
            }
            if (c.Has("Identity")) { list = new[] { Find(c, list, c.S("Identity"), MailboxKeys) }.Where(m => m != null); }
            // All matching mailboxes are written here, whereas Exchange's Get-Mailbox stops at
            // 1000 results unless -ResultSize says otherwise.
            foreach (ExMailbox m in list.ToList())
            {
                c.Write(Object(m.Name, "Name", m.Name, "DisplayName", m.DisplayName, "SamAccountName", m.SamAccountName, "PrimarySmtpAddress", m.PrimarySmtpAddress,
                               "LegacyExchangeDN", m.LegacyExchangeDN, "Guid", m.Guid, "WhenCreated", m.WhenCreated, "WhenChanged", m.WhenChanged, "Database", m.Database));
            }
        }

        // The mailboxes in a database: a recovery database's own copies, else the live ones.
        static void GetMailboxStatistics(Call c)
        {
            ExDatabase d = Find(c, MailboxDatabases(c), c.S("Database"), DatabaseKeys);
            if (d == null) { return; }
            if (!d.Mounted)
            {
                c.Error($"Couldn't connect to database '{d.Name}': the database isn't mounted.");
                return;
            }
            var rows = d.Recovery ? d.Contents.Select(m => new { m.MailboxGuid, m.DisplayName, m.OwnerADGuid, m.LegacyDN, IsArchive = false })
                                  : c.Org.Mailboxes.Where(m => Eq(m.Database, d.Name)).Select(m => new { m.MailboxGuid, m.DisplayName, OwnerADGuid = m.Guid, LegacyDN = m.LegacyExchangeDN, m.IsArchive });
            string id = c.S("StoreMailboxIdentity");
            if (id != null)
            {
                rows = rows.Where(r => Is(id, r.MailboxGuid, r.DisplayName, r.LegacyDN)).ToList();
                if (!rows.Any()) { c.Error($"The specified mailbox '{id}' doesn't exist in database '{d.Name}'."); }
            }
            foreach (var r in rows)
            {
                c.Write(Object(r.DisplayName, "MailboxGuid", r.MailboxGuid, "DisplayName", r.DisplayName, "OwnerADGuid", r.OwnerADGuid, "LegacyDN", r.LegacyDN,
                               "IsArchiveMailbox", r.IsArchive, "Database", d.Name));
            }
        }

        static void AddMailbox(Call c, string name, string alias, ExDatabase d, MailboxContent from, Guid mailboxGuid)
        {
            string domain = Local(c.Org)?.Domain;
            var m = new ExMailbox
            {
                Name = name, DisplayName = from?.DisplayName ?? name, SamAccountName = alias, PrimarySmtpAddress = alias + "@" + domain,
                LegacyExchangeDN = from?.LegacyDN ?? "/o=ZalteTra/ou=Exchange Administrative Group/cn=Recipients/cn=" + alias,
                Guid = from?.OwnerADGuid ?? Guid.NewGuid(), MailboxGuid = mailboxGuid, Database = d.Name, WhenCreated = DateTime.Now, WhenChanged = DateTime.Now,
            };
            foreach (string f in new[] { "Inbox", "Sent Items", "Calendar", "Contacts", "Tasks" }) { m.Root.Folders.Add(new StoreFolder { Name = f }); }
            c.Org.Mailboxes.Add(m);
            c.Changed = true;
        }

        static string LastPart(string s) => s?.Substring(s.LastIndexOfAny(new[] { '\\', '/' }) + 1);

        static void EnableMailbox(Call c)
        {
            string name = LastPart(c.S("Identity"));
            // An identity that already has a mailbox is skipped silently in this stub, whereas
            // Exchange's Enable-Mailbox reports an error for it.
            if (c.Org.Mailboxes.Any(m => Is(name, MailboxKeys(m)))) { return; }
            var live = MailboxDatabases(c).Where(d => !d.Recovery);
            ExDatabase db = c.Has("Database") ? Find(c, live, c.S("Database"), DatabaseKeys) : live.FirstOrDefault();
            if (db != null) { AddMailbox(c, name, name, db, null, Guid.NewGuid()); }
        }

        // Connects the store mailbox -Identity to the user: the recovery databases' copy tells its owner and names.
        static void ConnectMailbox(Call c)
        {
            string id = c.S("Identity"), user = LastPart(c.S("User") ?? id);
            ExDatabase db = Find(c, MailboxDatabases(c), c.S("Database"), DatabaseKeys);
            if (db == null || c.Org.Mailboxes.Any(m => Eq(m.Name, user) || Eq(m.SamAccountName, user))) { return; }
            MailboxContent from = c.Org.Databases.SelectMany(d => d.Contents).FirstOrDefault(x => Is(id, ContentKeys(x)));
            AddMailbox(c, user, c.S("Alias") ?? user, db, from, from?.MailboxGuid ?? (Guid.TryParse(id, out Guid g) ? g : Guid.NewGuid()));
        }

        // ---------------------------------------------------------------- mailbox permissions
        static readonly (int Flag, string Name)[] s_rights =
            { (1, "FullAccess"), (2, "SendAs"), (4, "ExternalAccount"), (65536, "DeleteItem"), (131072, "ReadPermission"), (262144, "ChangePermission"), (524288, "ChangeOwner") };

        static List<string> Rights(object value) => value is int n ? s_rights.Where(r => (n & r.Flag) != 0).Select(r => r.Name).ToList()
            : (value?.ToString() ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        static bool SameUser(string a, string b) => Eq(LastPart(a), LastPart(b));

        static PSObject PermissionObject(ExPermission p) =>
            Object(p.Identity, "AccessRights", new PSObject(p.AccessRights), "Deny", new SwitchParameter(p.Deny), "User", p.User, "Identity", p.Identity);

        static void GetMailboxPermission(Call c)
        {
            ExMailbox m = Find(c, c.Org.Mailboxes, c.S("Identity"), MailboxKeys);
            if (m == null) { return; }
            foreach (ExPermission p in c.Org.Permissions.Where(p => Eq(p.Identity, m.Name))) { c.Write(PermissionObject(p)); }
        }

        static void AddMailboxPermission(Call c)
        {
            string user = c.S("User");
            bool deny = c.Switch("Deny");
            foreach (string id in c.Identities())
            {
                ExMailbox m = Find(c, c.Org.Mailboxes, id, MailboxKeys);
                if (m == null) { continue; }
                ExPermission p = c.Org.Permissions.FirstOrDefault(x => Eq(x.Identity, m.Name) && SameUser(x.User, user) && x.Deny == deny);
                if (p == null) { c.Org.Permissions.Add(p = new ExPermission { Identity = m.Name, User = user, Deny = deny, AccessRights = string.Empty }); }
                p.AccessRights = string.Join(", ", Rights(p.AccessRights).Union(Rights(c.P("AccessRights")?.Value)));
                c.Changed = true;
                c.Write(PermissionObject(p));
            }
        }

        static void RemoveMailboxPermission(Call c)
        {
            ExMailbox m = Find(c, c.Org.Mailboxes, c.S("Identity"), MailboxKeys);
            if (m == null) { return; }
            List<string> rights = Rights(c.P("AccessRights")?.Value);
            foreach (ExPermission p in c.Org.Permissions.Where(x => Eq(x.Identity, m.Name) && SameUser(x.User, c.S("User")) && x.Deny == c.Switch("Deny")).ToList())
            {
                p.AccessRights = string.Join(", ", Rights(p.AccessRights).Except(rights, StringComparer.OrdinalIgnoreCase));
                if (p.AccessRights.Length == 0) { c.Org.Permissions.Remove(p); }
                c.Changed = true;
            }
        }

        // ---------------------------------------------------------------- restores
        static readonly XmlSerializer s_itemSerializer = new XmlSerializer(typeof(StoreItem));

        static StoreItem Clone(StoreItem item)
        {
            var text = new StringWriter();
            s_itemSerializer.Serialize(text, item);
            return (StoreItem)s_itemSerializer.Deserialize(new StringReader(text.ToString()));
        }

        // "\Inbox\Sub", "Inbox/Sub/*", "#Inbox#": the folder names below the mailbox root.
        static string[] Segments(string path) =>
            (path ?? string.Empty).Split('\\', '/').Select(s => s.Trim('#')).Where(s => s.Length > 0 && s != "*" && !Eq(s, "Top of Information Store")).ToArray();

        static StoreFolder Folder(StoreFolder root, IEnumerable<string> path, bool create)
        {
            foreach (string name in path)
            {
                StoreFolder f = root.Folders.FirstOrDefault(x => Eq(x.Name, name));
                if (f == null)
                {
                    if (!create) { return null; }
                    root.Folders.Add(f = new StoreFolder { Name = name });
                }
                root = f;
            }
            return root;
        }

        // Copies the picked items of the folders at or below include (from the source folder) into the
        // same folder paths below prefix in the target root, skipping items already there. Returns their count.
        static int Copy(StoreFolder from, string[] path, StoreFolder root, string[] prefix, string[] include, Func<StoreItem, bool> pick, bool validateOnly)
        {
            int n = 0;
            if (path.Length >= include.Length && include.Select((s, i) => Eq(s, path[i])).All(x => x))
            {
                foreach (StoreItem item in from.Items.Where(pick))
                {
                    StoreFolder existing = Folder(root, prefix.Concat(path), false);
                    if (existing != null && existing.Items.Any(x => x.Id == item.Id)) { continue; }
                    if (!validateOnly) { Folder(root, prefix.Concat(path), true).Items.Add(Clone(item)); }
                    n++;
                }
            }
            foreach (StoreFolder f in from.Folders) { n += Copy(f, path.Concat(new[] { f.Name }).ToArray(), root, prefix, include, pick, validateOnly); }
            return n;
        }

        static DateTime? Date(object value) =>
            value == null ? (DateTime?)null : value is DateTime d ? d : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);

        static ExDatabase MountedRecoveryDatabase(Call c, string id, string failure)
        {
            ExDatabase rdb = Find(c, MailboxDatabases(c), id, DatabaseKeys);
            if (rdb != null && !rdb.Mounted)
            {
                c.Error($"{failure} The database '{rdb.Name}' isn't mounted.");
                return null;
            }
            return rdb;
        }

        // Copies a mailbox's items from the recovery database's copy of it into the live mailbox -Identity.
        static void RestoreMailbox(Call c)
        {
            ExMailbox t = Find(c, c.Org.Mailboxes, c.S("Identity"), MailboxKeys);
            ExDatabase rdb = t == null ? null : MountedRecoveryDatabase(c, c.S("RecoveryDatabase") ?? c.S("RSGDatabase"), "Couldn't open the recovery mailbox.");
            if (rdb == null) { return; }
            string rm = c.S("RecoveryMailbox");
            MailboxContent src = rdb.Contents.FirstOrDefault(x => rm != null ? Is(rm, ContentKeys(x))
                                                               : x.MailboxGuid == t.MailboxGuid || x.OwnerADGuid == t.Guid || Eq(x.DisplayName, t.DisplayName));
            if (src == null)
            {
                c.Error($"The mailbox '{rm ?? t.Name}' couldn't be found in recovery database '{rdb.Name}'.");
                return;
            }
            DateTime? start = Date(c.P("StartDate")?.Value), end = Date(c.P("EndDate")?.Value);
            string keywords = c.S("SubjectKeywords");
            bool validateOnly = c.Switch("ValidateOnly");
            int n = Copy(src.Root, new string[0], t.Root, Segments(c.S("TargetFolder")), Segments(c.S("IncludeFolders")),
                         i => (start == null || i.Received >= start) && (end == null || i.Received < end)
                              && (string.IsNullOrEmpty(keywords) || (i.Subject ?? string.Empty).IndexOf(keywords, StringComparison.OrdinalIgnoreCase) >= 0),
                         validateOnly);
            c.Changed = n > 0 && !validateOnly;
            c.Write(new PSObject(validateOnly ? $"Validated: {n} item(s) of '{src.DisplayName}' in recovery database '{rdb.Name}' can be restored to mailbox '{t.Name}'."
                                              : $"Restored {n} item(s) of '{src.DisplayName}' from recovery database '{rdb.Name}' to mailbox '{t.Name}'."));
        }

        static PSObject RequestObject(ExRestoreRequest r) =>
            Object(r.TargetMailbox + "\\" + r.Name, "RequestGuid", r.RequestGuid, "Name", r.Name, "Status", r.Status, "BatchName", r.BatchName, "TargetMailbox", r.TargetMailbox);

        // Records the request and copies the items at once, so that it is Completed (10).
        static void NewMailboxRestoreRequest(Call c)
        {
            const string failure = "Couldn't connect to the source mailbox.";
            ExMailbox t = Find(c, c.Org.Mailboxes, c.S("TargetMailbox"), MailboxKeys);
            ExDatabase rdb = t == null ? null : MountedRecoveryDatabase(c, c.S("SourceDatabase"), failure);
            if (rdb == null) { return; }
            string id = c.S("SourceStoreMailbox");
            MailboxContent src = rdb.Contents.FirstOrDefault(x => Is(id, ContentKeys(x)));
            if (src == null)
            {
                c.Error($"{failure} The mailbox '{id}' doesn't exist in database '{rdb.Name}'.");
                return;
            }
            if (!Eq(src.LegacyDN, t.LegacyExchangeDN) && !c.Switch("AllowLegacyDNMismatch"))
            {
                c.Error("The restore operation can't proceed as the source mailbox's LegacyExchangeDN and target mailbox's LegacyExchangeDN don't match. " +
                        "If you want to restore to another mailbox, use the AllowLegacyDNMismatch parameter.");
                return;
            }
            StoreFolder from = Folder(src.Root, Segments(c.S("SourceRootFolder")), false);
            if (from == null)
            {
                c.Error($"The source root folder '{c.S("SourceRootFolder")}' doesn't exist in mailbox '{src.DisplayName}'.");
                return;
            }
            Copy(from, new string[0], t.Root, Segments(c.S("TargetRootFolder")), Segments(c.S("IncludeFolders")), i => true, false);
            // The stub stores the request as already Completed after copying synchronously,
            // whereas Exchange queues a new restore request and the Mailbox Replication service
            // processes it later.
            var r = new ExRestoreRequest
            {
                RequestGuid = Guid.NewGuid(), Name = c.S("Name") ?? "MailboxRestore", BatchName = c.S("BatchName"), SourceDatabase = rdb.Name,
                SourceStoreMailbox = id, TargetMailbox = t.Name, Status = 10,
            };
            c.Org.RestoreRequests.Add(r);
            c.Changed = true;
            c.Write(RequestObject(r));
        }

        static void GetMailboxRestoreRequest(Call c)
        {
            IEnumerable<ExRestoreRequest> list = c.Org.RestoreRequests;
            if (!string.IsNullOrEmpty(c.S("BatchName"))) { list = list.Where(r => Eq(r.BatchName, c.S("BatchName"))); }
            if (c.Has("Name")) { list = list.Where(r => Eq(r.Name, c.S("Name"))); }
            if (c.Has("Identity")) { list = new[] { Find(c, list, c.S("Identity"), r => new object[] { r.Name, r.RequestGuid, r.TargetMailbox + "\\" + r.Name }) }.Where(r => r != null); }
            foreach (ExRestoreRequest r in list.ToList()) { c.Write(RequestObject(r)); }
        }

        // ---------------------------------------------------------------- public folders, features, Where-Object
        static PSObject PublicFolderObject(string name, string parentPath) =>
            Object(parentPath.TrimEnd('\\') + "\\" + name, "Name", name, "ParentPath", parentPath, "Identity", parentPath.TrimEnd('\\') + "\\" + name);

        static void GetPublicFolder(Call c)
        {
            string[] path = Segments(c.S("Identity"));
            StoreFolder f = Folder(c.Org.PublicFolders, path, false);
            if (f == null)
            {
                c.Error($"No existing 'PublicFolder' matches the following Identity: '{c.S("Identity")}'. " +
                        "Make sure that you specified the correct 'PublicFolder' Identity and that you have the necessary permissions to view 'PublicFolder'.");
                return;
            }
            if (c.Switch("GetChildren"))
            {
                foreach (StoreFolder x in f.Folders) { c.Write(PublicFolderObject(x.Name, "\\" + string.Join("\\", path))); }
            }
            else
            {
                c.Write(path.Length == 0 ? Object("\\", "Name", "IPM_SUBTREE", "ParentPath", string.Empty, "Identity", "\\")
                                         : PublicFolderObject(f.Name, "\\" + string.Join("\\", path.Take(path.Length - 1))));
            }
        }

        static void GetWindowsFeature(Call c)
        {
            // -Name is compared as exact text without case in this stub, whereas
            // Get-WindowsFeature also accepts wildcard patterns.
            foreach (WindowsFeature f in c.Org.Features.Where(f => !c.Has("Name") || Eq(f.Name, c.S("Name"))))
            {
                c.Write(Object(f.Name, "Name", f.Name, "Id", f.Id, "Installed", f.Installed));
            }
        }

        // Evaluates the filters that sbc_es builds: "$_.<Property> -eq|-ne <value>".
        static void WhereObject(Call c)
        {
            // Only a script of the form "$_.Property -eq value" or "-ne value" is accepted, and
            // both sides are compared as text without case. PowerShell's Where-Object runs any
            // script block instead.
            Match m = Regex.Match(c.S("FilterScript") ?? string.Empty, @"^\s*\$_\.(\w+)\s+-(eq|ne)\s+(.+?)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) { throw new PSArgumentException("The stand-in's Where-Object evaluates only '$_.<Property> -eq <value>' scripts.", "FilterScript"); }
            string right = m.Groups[3].Value.Trim('\'', '"');
            right = Eq(right, "$true") ? "True" : Eq(right, "$false") ? "False" : Eq(right, "$null") ? null : right;
            foreach (PSObject o in c.Input ?? new List<PSObject>())
            {
                object left = o.Properties[m.Groups[1].Value]?.Value;
                if (Eq(left?.ToString(), right) == Eq(m.Groups[2].Value, "eq")) { c.Write(o); }
            }
        }
    }
}
