/*
 * Builds a temporary folder laid out like an Exchange server's settings and data, and runs
 * sbc_es.exe against it. The constructor writes sm.ini, sbc.ini and Mono registry values.xml
 * files, then Save() serialises the sample Organisation and the directory XML. Tests edit Org or
 * DirectoryXml and call Save() again. Exe() and Run() start the executable under mono with
 * ZALTETRA_DATA and MONO_REGISTRY_PATH pointing into the folder. Enter() copies the same settings
 * into this process's registry and clears the executable's static fields by reflection. Reload()
 * reads back exchange.xml, and Folder() and AdGuid() query the reloaded Org.
 */
extern alias sbces;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;
using ZalteTra.Stubs;
using Es = sbces::ZalteTra;

namespace ZalteTra.Tests
{
    // A temp folder with what sbc_es finds on an Exchange server: the settings (Mono registry with
    // the Exchange setup keys and SM_INI, sm.ini with the work folder, sbc.ini) and the stand-ins'
    // data (directory.xml, exchange.xml) made from a small organisation. Run() starts sbc_es.exe
    // on it as the backup client does; Enter() points this process at it.
    public sealed class EsSandbox : IDisposable
    {
        public const string Domain = "zaltetra.local", Password = "Secret1";
        public static readonly string Machine = Environment.MachineName, Url = $"https://{Machine}/EWS/Exchange.asmx",
            ProcessUser = WindowsIdentity.GetCurrent().Name.Split('\\', '/').Last();
        /// <summary>
        /// Every server, storage group and database distinguished name in the sample ends with this
        /// suffix.
        /// </summary>
        const string Config = "CN=Exchange Administrative Group (FYDIBOHF23SPDLT),CN=Administrative Groups,CN=ZalteTra,CN=Microsoft Exchange,CN=Services,CN=Configuration,DC=zaltetra,DC=local";
        /// <summary>
        /// Save() and Reload() share one serializer, so exchange.xml is written and read in the
        /// same XML shape.
        /// </summary>
        static readonly XmlSerializer s_xml = new XmlSerializer(typeof(Organisation));

        public readonly string Dir, Work;    // the data folder (ZALTETRA_DATA) and sm.ini's work folder
        public readonly int Version;         // 2010 or 2007
        public string SpecialUser = "sesam"; // -username of Run()
        public Organisation Org = Sample();  // written by Save()
        // Domain Admins: the process user; Organization Management: the process user and sesam.
        public string DirectoryXml = $@"<Directory><Domain Name='{Domain}'>
  <Entry DistinguishedName='CN=Users,DC=zaltetra,DC=local' ObjectClass='container' />
  <Entry DistinguishedName='CN=Domain Admins,CN=Users,DC=zaltetra,DC=local' ObjectClass='group'>
    <Attribute Name='member'><Value>CN={ProcessUser},CN=Users,DC=zaltetra,DC=local</Value></Attribute></Entry>
  <Entry DistinguishedName='CN=Organization Management,CN=Users,DC=zaltetra,DC=local' ObjectClass='group'>
    <Attribute Name='member'><Value>CN={ProcessUser},CN=Users,DC=zaltetra,DC=local</Value><Value>CN=sesam,CN=Users,DC=zaltetra,DC=local</Value></Attribute></Entry>
  <Entry DistinguishedName='CN=Exchange Organization Administrators,CN=Users,DC=zaltetra,DC=local' ObjectClass='group' />"
            + string.Concat(new[] { ProcessUser, "sesam", "alice", "bob", "carol", "dave" }.Select(u =>
                $"\n  <Entry DistinguishedName='CN={u},CN=Users,DC=zaltetra,DC=local' ObjectClass='user'><Attribute Name='sAMAccountName'><Value>{u}</Value></Attribute></Entry>"))
            + "\n</Domain></Directory>";

        /// <summary>
        /// Any version other than 2007 is treated as 2010 by SetupKey and Setup. The folder name
        /// carries a hyphen-free GUID, so parallel sandboxes get separate folders. The constructor
        /// ends with Save(), so later edits to Org or DirectoryXml reach the files only after
        /// another Save().
        /// </summary>
        public EsSandbox(int version = 2010)
        {
            Version = version;
            Dir = Path.Combine(Path.GetTempPath(), "sbc_es-" + Guid.NewGuid().ToString("N"));
            Work = Path.Combine(Dir, "work");
            Directory.CreateDirectory(Work);
            Directory.CreateDirectory(Path.Combine(Dir, "assembly"));
            // gv_ro_assembly names the assembly folder created above and gv_rw_work names Work;
            // both are written with forward slashes after the data folder.
            File.WriteAllText(Path.Combine(Dir, "sm.ini"), $"[PATHES]\ngv_ro_assembly={Dir}/assembly\ngv_rw_work={Work}\n");
            File.WriteAllText(Path.Combine(Dir, "sbc.ini"), "[SBC]\nDbPath=\nDbLogPath=\nGranularity=2\nVerifyOption=0\n");
            // Each setup value becomes one int element, e.g. <value name='MsiProductMajor'
            // type='int'>14</value> for 2010. All four go into a single setup key.
            string values = string.Concat(Setup.Select(v => $"<value name='{v.Name}' type='int'>{v.Value}</value>"));
            Values(@"software\microsoft\exchangeserver\" + SetupKey + @"\setup", values);
            // SM_INI gives the path of the sm.ini written above.
            Values(@"software\telbebex elektronik gmbh\sesam", $"<value name='SM_INI' type='string'>{Dir}/sm.ini</value>");
            Save();
        }

        /// <summary>
        /// For 2007, SetupKey and Setup give the v8 key with 8, 3, 83, 6. Otherwise they give the
        /// v14 key with 14, 3, 123, 4. Enter() writes the same values into the live registry.
        /// </summary>
        string SetupKey => Version == 2007 ? "v8" : "v14";
        (string Name, int Value)[] Setup => Version == 2007
            ? new[] { ("MsiProductMajor", 8), ("MsiProductMinor", 3), ("MsiBuildMajor", 83), ("MsiBuildMinor", 6) }
            : new[] { ("MsiProductMajor", 14), ("MsiProductMinor", 3), ("MsiBuildMajor", 123), ("MsiBuildMinor", 4) };

        /// <summary>
        /// Lays a key out as nested folders under registry/LocalMachine, one folder per
        /// backslash-separated part, with the key's values in values.xml. For example
        /// software\microsoft\exchangeserver\v14\setup becomes
        /// registry/LocalMachine/software/microsoft/exchangeserver/v14/setup/values.xml. A second
        /// call for the same key overwrites the first file.
        /// </summary>
        void Values(string key, string values)
        {
            string dir = Path.Combine(new[] { Dir, "registry", "LocalMachine" }.Concat(key.Split('\\')).ToArray());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), $"<values>{values}</values>");
        }

        /// <summary>
        /// Gives the path of a file directly in the data folder, e.g. Data("exchange.xml").
        /// </summary>
        public string Data(string name) => Path.Combine(Dir, name);

        // Writes Org and DirectoryXml to the data folder.
        public void Save()
        {
            // File.Create truncates an existing exchange.xml, so each Save() replaces the whole
            // organisation.
            using (var s = File.Create(Data("exchange.xml"))) s_xml.Serialize(s, Org);
            File.WriteAllText(Data("directory.xml"), DirectoryXml);
        }

        // The organisation as the stand-ins left it.
        public Organisation Reload()
        {
            // Org is replaced by the file's content, so edits to Org since the last Save() are
            // lost.
            using (var s = File.OpenRead(Data("exchange.xml"))) return Org = (Organisation)s_xml.Deserialize(s);
        }

        // The store folder of a mailbox (by SAM name) down the path, after Reload().
        public StoreFolder Folder(string sam, params string[] path) =>
            path.Aggregate(Org.Mailboxes.Single(m => m.SamAccountName == sam).Root, (f, name) => f.Folders.Single(x => x.Name == name));

        /// <summary>
        /// Single throws if no mailbox, or more than one, has this SAM name. AdGuid("bob") is G(2),
        /// 00000000-0000-0000-0000-000000000002, not bob's MailboxGuid G(202).
        /// </summary>
        public Guid AdGuid(string sam) => Org.Mailboxes.Single(m => m.SamAccountName == sam).Guid;

        // sbc_es.exe <command> as the backup client runs it, with the special user's -username, -password, -server, -domain.
        public (int Code, string Out, string Err) Run(string command, params string[] env) =>
            Exe($"{command} -username {SpecialUser} -password {Password} -server {Url} -domain {Domain}", env);

        // sbc_es.exe with these arguments and environment ("NAME=value"); Out without the version banner.
        public (int Code, string Out, string Err) Exe(string arguments, params string[] env)
        {
            // The executable runs under mono from the test output folder. Arguments are joined
            // unquoted, so a value containing a space, e.g. in SpecialUser, splits into several
            // arguments.
            var psi = new ProcessStartInfo("mono", "sbc_es.exe " + arguments)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // Both variables point the child at this sandbox; env entries are applied afterwards
            // and can override either.
            psi.EnvironmentVariables["ZALTETRA_DATA"] = Dir;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Data("registry");
            // Each entry splits at its first '=', so "A=b=c" sets A to "b=c". An entry with no '='
            // uses the whole text as both name and value, because IndexOf returns -1 and
            // Substring(0) keeps everything.
            foreach (string e in env) psi.EnvironmentVariables[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
            using (Process p = Process.Start(psi))
            {
                // Standard error is drained asynchronously while standard output is read to its
                // end, so a child that fills one pipe cannot block the other. A byte-order mark is
                // removed from both streams.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd().Replace("\uFEFF", "");
                p.WaitForExit();
                // Without RegexOptions.Multiline, ^ anchors only at the start of the output. The
                // banner must therefore open the output, and only that first copy is removed. A
                // missing banner fails the test at Assert.Matches.
                const string banner = @"^\nZalteTra Exchange Web Service and Power Shell manager\. Version: [\d.]+ Build: [\d.]+\n\n";
                Assert.Matches(banner, output);
                return (p.ExitCode, Regex.Replace(output, banner, ""), err.Result.Replace("\uFEFF", ""));
            }
        }

        /// <summary>
        /// Process-wide: set on the first Enter() and reused by every later sandbox in the process,
        /// each Enter() overwriting the values.
        /// </summary>
        static string s_registry;

        // In-process use (tests in a non-parallel collection): gives this process's Mono registry
        // (one folder for the whole process, named before its first registry use) this sandbox's
        // settings, sets ZALTETRA_DATA, resets sbc_es's singletons and configures the special user as
        // -username, -password, -server and -domain do.
        public void Enter()
        {
            // Only the first Enter() picks the folder. For each old folder the cleanup parses the
            // process id after the last '-'. GetProcessById throws for a process that is no longer
            // running and int.Parse throws for a bad suffix, so either folder is deleted.
            if (s_registry == null)
            {
                // Mono writes the registry out until the process ends: the folders of ended test processes go
                foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "sbc_es-registry-*"))
                    try { Process.GetProcessById(int.Parse(old.Substring(old.LastIndexOf('-') + 1))); }
                    catch (Exception) { Directory.Delete(old, true); }
                // The process-id suffix lets a later test process tell whether this folder's owner
                // still runs.
                s_registry = Path.Combine(Path.GetTempPath(), "sbc_es-registry-" + Process.GetCurrentProcess().Id);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", s_registry);
            }
            // SM_INI now names this sandbox's sm.ini, replacing whatever an earlier sandbox wrote.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\TELBEBEX Elektronik GmbH\sesam", "SM_INI", Data("sm.ini"));
            using (RegistryKey exchange = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\ExchangeServer"))
            {
                // Both version keys are removed first, with no error if absent, because the
                // registry outlives each sandbox. Otherwise a 2007 sandbox entered after a 2010
                // one would still find v14.
                exchange.DeleteSubKeyTree("v8", false);
                exchange.DeleteSubKeyTree("v14", false);
                using (RegistryKey setup = exchange.CreateSubKey(SetupKey + @"\Setup"))
                    foreach (var v in Setup) setup.SetValue(v.Name, v.Value);
            }
            Environment.SetEnvironmentVariable("ZALTETRA_DATA", Dir);
            // Each entry is "Type.field", split at the dot; the type is looked up as
            // ZalteTra.<Type> in the executable's assembly and the private static field is set to
            // null. A renamed type or field makes GetType or GetField return null, and this loop
            // throws.
            Assembly es = typeof(Es.ExchangeServerManager).Assembly;
            foreach (string s in new[] { "ExchangeManagementShell.s_object", "ServerManager.s_server", "ExchangeWebService.s_EWS",
                                         "WindowFeatureManager.s_object", "ExchangeServerManager.s_ewsConfiguration" })
                es.GetType("ZalteTra." + s.Split('.')[0]).GetField(s.Split('.')[1], BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Es.IEsConfiguration c = Es.ExchangeServerManager.GetConfiguration(true);
            // User and SAMAccount both take SpecialUser, so changing SpecialUser before Enter()
            // changes the in-process identity just as it changes Run()'s -username.
            c.User = c.SAMAccount = SpecialUser;
            c.Password = Password;
            c.Url = Url;
            c.Domain = Domain;
        }

        /// <summary>
        /// Only the data folder is deleted. The process-wide registry folder stays until a later
        /// process's first Enter() finds that its owner has ended.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);

        // ---- the sample organisation: two servers (the other one first), databases with mailboxes,
        // a recovery database holding older copies of alice's and bob's mailboxes, public folders.
        static StoreItem Item(string id, string subject, string time, string kind = "Email") => new StoreItem
        {
            Id = id, Kind = kind, Subject = subject, ItemClass = kind == "Email" ? "IPM.Note" : "IPM.Appointment", From = "mail@zaltetra.local",
            Created = DateTime.Parse(time, CultureInfo.InvariantCulture), Received = DateTime.Parse(time, CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// F sorts its arguments by type and keeps their order within each type: StoreFolders
        /// become subfolders, StoreItems become items, and anything else is dropped. F("Inbox",
        /// welcome, notes, F("Projects", kickoff)) has two items and one subfolder.
        /// </summary>
        static StoreFolder F(string name, params object[] content) =>
            new StoreFolder { Name = name, Folders = content.OfType<StoreFolder>().ToList(), Items = content.OfType<StoreItem>().ToList() };

        static StoreFolder Root(params object[] content) => F("Top of Information Store", content);

        /// <summary>
        /// Zero-pads n to twelve digits, so G(201) is 00000000-0000-0000-0000-000000000201.
        /// Mailboxes use n for Guid and 200+n for MailboxGuid, and databases use 100+n. The three
        /// ranges stay apart while n is below 100.
        /// </summary>
        static Guid G(int n) => new Guid($"00000000-0000-0000-0000-{n:D12}");

        /// <summary>
        /// Unlike mailboxes and databases, servers get random GUIDs, and all of them are marked as
        /// mailbox servers.
        /// </summary>
        static ExServer Server(string name) =>
            new ExServer { Name = name, Domain = Domain, DistinguishedName = $"CN={name},CN=Servers,{Config}", Guid = Guid.NewGuid(), IsMailboxServer = true };

        /// <summary>
        /// Databases start mounted, with log and EDB paths under D:\Exchange\&lt;name&gt;, e.g.
        /// D:\Exchange\MDB01\MDB01.edb.
        /// </summary>
        static ExDatabase Db(string name, string server, string group, int n) => new ExDatabase
        {
            Name = name, Server = server, StorageGroup = group, DistinguishedName = $"CN={name},CN=Databases,{Config}", Guid = G(100 + n),
            LogFolderPath = $@"D:\Exchange\{name}", EdbFilePath = $@"D:\Exchange\{name}\{name}.edb", Mounted = true,
        };

        static ExMailbox Mailbox(int n, string sam, string name, string db, StoreFolder root) => new ExMailbox
        {
            Guid = G(n), MailboxGuid = G(200 + n), Name = name, DisplayName = name, SamAccountName = sam, PrimarySmtpAddress = $"{sam}@{Domain}",
            LegacyExchangeDN = "/o=ZalteTra/ou=Exchange Administrative Group/cn=Recipients/cn=" + sam, Database = db, Root = root,
            WhenCreated = new DateTime(2023, 10, 1), WhenChanged = new DateTime(2024, 1, 1),
        };

        /// <summary>
        /// A recovery copy reuses the live mailbox's MailboxGuid, owner GUID, display name and
        /// legacy DN but has its own folder tree.
        /// </summary>
        static MailboxContent Copy(ExMailbox m, StoreFolder root) =>
            new MailboxContent { MailboxGuid = m.MailboxGuid, OwnerADGuid = m.Guid, DisplayName = m.DisplayName, LegacyDN = m.LegacyExchangeDN, Root = root };

        /// <summary>
        /// Each call builds a new organisation, so one sandbox's Org can be edited without
        /// affecting another's.
        /// </summary>
        static Organisation Sample()
        {
            var org = new Organisation();
            // EX02 is added before this machine's server, so whatever takes the first server gets
            // the other one.
            org.Servers.AddRange(new[] { Server("EX02"), Server(Machine) });
            // SG01 and the recovery group RSG01 sit on this machine, and SG02 sits on EX02.
            foreach (var (sg, server, recovery) in new[] { ("SG01", Machine, false), ("RSG01", Machine, true), ("SG02", "EX02", false) })
                org.StorageGroups.Add(new ExStorageGroup { Name = sg, Server = server, Recovery = recovery, Guid = Guid.NewGuid(),
                    DistinguishedName = $"CN={sg},CN=InformationStore,CN={server},CN=Servers,{Config}", LogFolderPath = $@"D:\Exchange\{sg}" });
            // RDB01 is the recovery database in RSG01: unmounted, with MDB01 as its original.
            ExDatabase rdb = Db("RDB01", Machine, "RSG01", 3);
            rdb.Recovery = true;
            rdb.Mounted = false;
            rdb.OriginalDatabase = "MDB01";
            ExDatabase pf = Db("PF01", Machine, "SG01", 4);
            pf.PublicFolder = true;
            // The database order is MDB01, MDB02, RDB01, PF01, MDB03, and the index on the next
            // line relies on it.
            org.Databases.AddRange(new[] { Db("MDB01", Machine, "SG01", 1), Db("MDB02", Machine, "SG01", 2), rdb, pf, Db("MDB03", "EX02", "SG02", 5) });
            org.Databases[1].CopyStatus = 6; // Healthy: a replica

            // The same item objects appear in the live mailboxes and in the recovery copies below,
            // so both trees carry identical ids, subjects and times for them.
            StoreItem welcome = Item("a1", "Welcome to ZalteTra", "2024-01-08 09:00:00"), notes = Item("a2", "Meeting notes", "2024-02-12 14:30:05"),
                kickoff = Item("a3", "Project kickoff", "2024-02-20 10:15:00"), invoice = Item("b1", "Invoice March", "2024-03-05 08:12:00");
            // Live alice has a1 and a2 in Inbox, a3 in Inbox/Projects and appointment a4 in
            // Calendar. Folder("alice", "Inbox", "Projects") reaches the folder holding a3.
            ExMailbox alice = Mailbox(1, "alice", "Alice Adler", "MDB01",
                Root(F("Inbox", welcome, notes, F("Projects", kickoff)), F("Calendar", Item("a4", "Team meeting", "2024-03-04 10:00:00", "Appointment"))));
            ExMailbox bob = Mailbox(2, "bob", "Bob Brandt", "MDB01", Root(F("Inbox", invoice)));
            // carol and the sesam user both use MDB02, where sesam has only an empty Inbox. dave
            // is on MDB03 on EX02.
            org.Mailboxes.AddRange(new[] { alice, bob,
                Mailbox(3, "carol", "Carol Clausen", "MDB02", Root(F("Inbox", Item("c1", "Hello Carol", "2024-01-22 10:10:10")),
                                                                  F("Sent Items", Item("c2", "Re: Hello Carol", "2024-01-22 11:00:00")))),
                Mailbox(4, "dave", "Dave Dorn", "MDB03", Root(F("Inbox", Item("d1", "Hi Dave", "2024-03-01 12:00:00")))),
                Mailbox(5, "sesam", "sesam", "MDB02", Root(F("Inbox"))) });
            // Alice's recovery copy also holds a5 to a8 and an Archive 2023 folder, and bob's
            // holds b2; the live mailboxes lack all of these.
            rdb.Contents.Add(Copy(alice, Root(F("Inbox", welcome, notes, Item("a5", "Quarterly report Q4", "2024-01-15 11:20:30"),
                Item("a6", "Old newsletter", "2023-12-01 07:00:00"), F("Projects", kickoff, Item("a7", "Contract draft", "2024-02-21 16:45:10")),
                F("Archive 2023", Item("a8", "Old report", "2023-12-18 17:30:00"))))));
            rdb.Contents.Add(Copy(bob, Root(F("Inbox", invoice, Item("b2", "Deleted by mistake", "2024-02-02 09:41:17")))));

            // The request names its source mailbox by alice's MailboxGuid as a string,
            // 00000000-0000-0000-0000-000000000201, and its target by her name.
            org.RestoreRequests.Add(new ExRestoreRequest { RequestGuid = Guid.NewGuid(), Name = "ZalteTra_20240115103000000", BatchName = "ZalteTra",
                SourceDatabase = "RDB01", SourceStoreMailbox = alice.MailboxGuid.ToString(), TargetMailbox = alice.Name, Status = 10 });
            // The public folders form one path, Public Folders/Company/Announcements, which holds
            // p1.
            org.PublicFolders = F("Public Folders", F("Company", F("Announcements", Item("p1", "Office closed", "2024-03-08 12:00:00"))));
            org.Features.Add(new WindowsFeature { Name = "RPC-over-HTTP-proxy", Id = 47, Installed = true });
            org.Features.Add(new WindowsFeature { Name = "WinRM-IIS-Ext", Id = 321, Installed = true });
            return org;
        }
    }
}
