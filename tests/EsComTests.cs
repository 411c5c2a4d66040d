/*
 * Drives sbc_es's classes through their COM-style interfaces against an EsSandbox organisation,
 * then reloads the sandbox's stored data to check what each call changed. Each test opens a
 * sandbox in a using block; Server writes sbc.ini and calls Enter before asking
 * ExchangeServerManager for the local server. Results arrive through out parameters, and failures
 * come back as an _Exception in an out parameter rather than as a thrown exception, so tests
 * assert on e and on its message. ExchangeServerManager's static configuration and cached server,
 * the console encoding and the captured log output are process-wide, which is why the class shares
 * the "sqlmgr" collection and does not run in parallel with that collection's other tests.
 */
extern alias sbces;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using ZalteTra.Stubs;
using Es = sbces::ZalteTra;

namespace ZalteTra.Tests
{
    // sbc_es's COM classes (PLAN's jobs 11 to 15) called as the backup client calls them, in this
    // process on the sandbox's organisation: they set process-wide state, so they run alone.
    [Collection("sqlmgr")]
    public class EsComTests
    {
        /// <summary>
        /// The sandbox's machine name, which is both the local server's Name and the first segment
        /// of every database and mailbox Path checked below.
        /// </summary>
        static readonly string M = EsSandbox.Machine;

        // Enters the sandbox, with sbc.ini naming the folders for new databases, and gets the local server.
        static Es.IExchangeServer Server(EsSandbox sb)
        {
            // DbPath and DbLogPath are the folders that new databases and storage groups get, as
            // the paths asserted in Job13 and Job14 show. The file is written before Enter so that
            // the first call already finds it.
            File.WriteAllText(sb.Data("sbc.ini"), $"[SBC]\nDbPath={sb.Data("db")}\nDbLogPath={sb.Data("logs")}\nGranularity=2\nVerifyOption=0\n");
            sb.Enter();
            // A failure here would come back in e with server left null, so asserting on e makes a
            // setup fault show up at this point rather than as a null reference later.
            new Es.ExchangeServerManager().GetExchange(out Es.IExchangeServer server, out _Exception e);
            Assert.Null(e);
            return server;
        }

        // The items through GetCount and GetAt.
        static Es.IItem[] Items(Es.IItemCollection items)
        {
            items.GetCount(out uint count);
            // Indices run from 0 to count minus one, each item taken from GetAt's out parameter;
            // an empty collection gives an empty array.
            return Enumerable.Range(0, (int)count).Select(i => { items.GetAt(i, out Es.IItem item); return item; }).ToArray();
        }

        /// <summary>
        /// Joined with single spaces in collection order, so comparing against a string such as
        /// "MDB01 MDB02 RDB01 PF01" checks both the members and their order.
        /// </summary>
        static string Names(Es.IItemCollection items) => string.Join(" ", Items(items).Select(i => i.Name));

        /// <summary>
        /// A null e gives null rather than throwing, so a successful call can be compared against
        /// an expected message directly.
        /// </summary>
        static string Message(_Exception e) => ((Exception)e)?.Message;

        [Fact]
        public void Job11_GetExchangeGivesTheLocalServerAndTheConfigurationIsTheOneForAllClasses()
        {
            using (var sb = new EsSandbox())
            {
                sb.Enter();
                // Clears the static configuration through reflection, so the object checked below
                // is created by this test's call and not left over from an earlier test in the
                // same process.
                typeof(Es.ExchangeServerManager).GetField("s_ewsConfiguration", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                Es.IExchange exchange = new Es.ExchangeServerManager();
                exchange.GetConfiguration(out Es.IEsConfiguration config, out _Exception e);
                Assert.Null(e);
                config.User = config.SAMAccount = "sesam";
                config.Password = EsSandbox.Password;
                config.Domain = EsSandbox.Domain;
                config.Url = EsSandbox.Url;
                new Es.ExchangeServerManager().GetConfiguration(out Es.IEsConfiguration again, out e);
                // A second manager instance and the static GetConfiguration both return the very
                // object just filled in, so every class reads one shared configuration.
                Assert.Same(config, again);
                Assert.Same(config, Es.ExchangeServerManager.GetConfiguration());

                exchange.GetExchange(out Es.IExchangeServer server, out e);
                Assert.Null(e);
                var item = (Es.IItem)server;
                // In the default sandbox, Servers[1] is the server of this machine: the item is
                // named after the machine and its Id is that server's Guid as a string.
                Assert.Equal((M, sb.Org.Servers[1].Guid.ToString(), Es.EType.EX_SERVER), (item.Name, item.Id, item.Type));
                // The default sandbox reports major version 14 (see Job12), so the server offers
                // IExchangeServer10 and not the 2007 interface.
                Assert.True(server is Es.IExchangeServer10 && !(server is Es.IExchangeServer07));
                new Es.ExchangeServerManager().GetExchange(out Es.IExchangeServer same, out e);
                // A new manager instance returns the same server object, so the server found first
                // is kept and reused.
                Assert.Same(server, same);

                sb.Org.Servers.RemoveAt(1); // no Exchange server on this machine
                sb.Save();
                sb.Enter();
                // After the organisation loses this machine's server and the sandbox is saved and
                // entered again, the same manager no longer returns the earlier server: it gives
                // null and an error naming the versions it looked for.
                exchange.GetExchange(out server, out e);
                Assert.Null(server);
                Assert.Equal("ExchangeServerManager::GetExchange: ExchangeManagementShell::GetExchangeServer: " +
                    "Not found the MS Exchange Server with version 15.[2|1|1], 14.* or 8.*", Message(e));
            }
        }

        [Fact]
        public void Job12_VersionAndRestoreOfAnMslFileWithARelocationPattern()
        {
            using (var sb = new EsSandbox())
            {
                Es.IExchangeServer server = Server(sb);
                // 14 is the major version the default sandbox's local server reports.
                server.GetVersion(out int version);
                Assert.Equal(14, version);
                // The paths follow the form mailbox/machine/database/AD guid; the target adds =bob
                // after bob's guid.
                string msl = sb.Data("restore.msl"), alice = $"mailbox/{M}/MDB01/{sb.AdGuid("alice")}", bob = $"mailbox/{M}/MDB01/{sb.AdGuid("bob")}=bob";
                File.WriteAllText(msl, $"\"IMAP:{alice}=alice/Top of Information Store/Inbox/Quarterly+report+Q4\" M 2024-01-15 11:20:30 2024-01-15 11:20:30\n");
                // The pattern source==::==target relocates alice's items under bob's Recovered
                // folder, keeping the folder path below it, so the e-mail lands in Recovered/Inbox
                // and is not written back to alice's own Inbox.
                server.Restore(msl, $"{alice}==::=={bob}/Recovered", out _Exception e);
                Assert.Null(e);
                // Reload reads the organisation again from the data file, which is where the
                // restore's changes become visible to the test.
                sb.Reload();
                Assert.Equal(new[] { "Quarterly report Q4" }, sb.Folder("bob", "Recovered", "Inbox").Items.Select(i => i.Subject));
                Assert.DoesNotContain(sb.Folder("alice", "Inbox").Items, i => i.Subject == "Quarterly report Q4");

                // an e-mail of a database without recovery database fails the restore
                File.WriteAllText(msl, $"\"IMAP:mailbox/{M}/MDB02/{sb.AdGuid("carol")}=carol/Top of Information Store/Inbox/Hello+Carol\" M 2024-01-22 10:10:10 2024-01-22 10:10:10\n");
                server.Restore(msl, "", out e);
                // MDB02 has no recovery database in the sandbox, so its one item cannot be
                // restored; the error counts the failed items, here 1.
                Assert.Equal("ExchangeServer::Restore:MailboxRestore::Exucate() The restore operation is failed. Incorrect process [1] items", Message(e));
            }
        }

        [Fact]
        public void Job13_DatabasesNewRecoveryDatabaseMountOverwriteDeleteMailboxesAndPrint()
        {
            using (var sb = new EsSandbox())
            {
                var server = (Es.IExchangeServer10)Server(sb);
                server.GetDatabases(out Es.IItemCollection dbs, out _Exception e);
                Assert.Null(e);
                // Only the local server's databases, in stored order, with the public folder
                // database PF01 included.
                Assert.Equal("MDB01 MDB02 RDB01 PF01", Names(dbs)); // not EX02's MDB03
                dbs.FindByName("RDB01", out Es.IItem item);
                var rdb01 = (Es.IDatabase)item;
                // RDB01 is a recovery database for MDB01 and starts dismounted.
                Assert.Equal((true, false, "MDB01"), (rdb01.Recovery, rdb01.Mounted, rdb01.OriginalDatabase));
                dbs.FindByName("MDB02", out item);
                dbs.FindByName("MDB01", out Es.IItem mdb01Item);
                Assert.Equal((true, false), (((Es.IDatabase)item).Replica, ((Es.IDatabase)mdb01Item).Replica)); // the healthy copy, as -browse replicas

                // The second argument asks for a recovery database; its .edb file is named after
                // it in DbPath and its logs go to DbLogPath, both from sbc.ini.
                server.NewDatabase("RDB02", true, out item, out e);
                Assert.Null(e);
                var rdb = (Es.IDatabase)item;
                Assert.Equal((true, sb.Data("db/RDB02.edb"), sb.Data("logs")), (rdb.Recovery, rdb.EdbFilePath, rdb.LogFolderPath));
                // Reloads on every call and finds the database by the item's Id, so each use shows
                // the stored state at that moment and null once the database is deleted.
                ExDatabase Stored() => sb.Reload().Databases.SingleOrDefault(d => d.Guid.ToString() == ((Es.IItem)rdb).Id);
                Assert.Equal((M, true, false, false), (Stored().Server, Stored().Recovery, Stored().Mounted, Stored().AllowFileRestore));
                // Each operation returns true on success, and the && chains then check that the
                // change reached the stored data as well.
                Assert.True(rdb.SetOverwrite(out e) && Stored().AllowFileRestore);
                Assert.True(rdb.Mount(out e) && rdb.Mounted && Stored().Mounted);
                Assert.True(rdb.Dismount(out e) && !rdb.Mounted && !Stored().Mounted);
                // Move takes the files to the client's folders, Rename gives the original database's name
                File.WriteAllText(sb.Data("sbc.ini"), $"[SBC]\nDbPath={sb.Data("moved")}\nDbLogPath={sb.Data("moved")}\n");
                Directory.CreateDirectory(sb.Data("moved"));
                Assert.True(rdb.Move(out e));
                Assert.Equal((sb.Data("moved/RDB02.edb"), sb.Data("moved")), (Stored().EdbFilePath, Stored().LogFolderPath));
                // Rename takes the new name from OriginalDatabase: with it set to MDB09 both the
                // item and the stored database end up named MDB09.
                rdb.OriginalDatabase = "MDB09";
                Assert.True(rdb.Rename(out e));
                Assert.Equal(("MDB09", "MDB09"), (((Es.IItem)rdb).Name, Stored().Name));
                // After Delete the item object keeps its file paths, which DeleteFiles below still
                // needs.
                Assert.True(rdb.Delete(out e));
                Assert.Null(Stored());
                File.WriteAllText(rdb.EdbFilePath, "restored");
                File.WriteAllText(Path.Combine(rdb.LogFolderPath, "E00.log"), "restored");
                // DeleteFiles removes the .edb file and the files in the log folder left behind by
                // Delete, and reports success with a null e.
                rdb.DeleteFiles(out e);
                Assert.Null(e);
                Assert.False(File.Exists(rdb.EdbFilePath));
                Assert.Empty(Directory.GetFiles(rdb.LogFolderPath));

                // the mailboxes (named by their AD guid), and what changed since February without bob's
                dbs.FindByName("MDB01", out item);
                var mdb01 = (Es.IDatabase)item;
                mdb01.GetMailboxes(out Es.IItemCollection mailboxes, out e);
                // Mailboxes are named by their AD guid, listed in stored order: alice, then bob.
                Assert.Equal($"{sb.AdGuid("alice")} {sb.AdGuid("bob")}", Names(mailboxes));
                int processed = 0, unprocessed = 0;
                // The range is given as FILETIME values in UTC, from 1 February 2024 to now, and
                // bob's address is passed so that his mailbox is left out.
                string Print() => SqlmgrData.Capture(1, () => mdb01.Print(new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc(),
                    DateTime.UtcNow.ToFileTimeUtc(), "bob@zaltetra.local", out processed, out unprocessed, out e));
                string printed = Print();
                Assert.Null(e);
                // With bob left out, the counts come to one processed and none unprocessed.
                Assert.Equal((1, 0), (processed, unprocessed));
                // A second call gives the same output and counts, so Print does not mark items as
                // done.
                Assert.Equal(printed, Print()); // a second call lists the items again
                Assert.Equal((1, 0), (processed, unprocessed));
                string top = "Top of Information Store";
                // Each folder line precedes its contents, and a folder's subfolders come before
                // its own items, as Inbox/Projects comes before Inbox's Meeting notes; only items
                // from February on appear, and subjects keep + for spaces.
                Assert.Equal($"Processing folder <{top}>\nProcessing folder <{top}/Calendar>\n" +
                    $"Processing calendar <{top}/Calendar/[\"Team+meeting\" Created: \"2024-03-04 10:00:00\" Received: \"2024-03-04 10:00:00\"]>\n" +
                    $"Processing folder <{top}/Inbox>\nProcessing folder <{top}/Inbox/Projects>\n" +
                    $"Processing email <{top}/Inbox/Projects/[\"Project+kickoff\" Created: \"2024-02-20 10:15:00\" Received: \"2024-02-20 10:15:00\"]>\n" +
                    $"Processing email <{top}/Inbox/[\"Meeting+notes\" Created: \"2024-02-12 14:30:05\" Received: \"2024-02-12 14:30:05\"]>\n", printed);

                // a database that holds mailboxes is not deleted
                Assert.False(mdb01.Delete(out e));
                Assert.StartsWith("Database::Delete:", Message(e));
                Assert.Contains(sb.Reload().Databases, d => d.Name == "MDB01");
            }
        }

        [Fact]
        public void Job14_StorageGroupsOfExchange2007()
        {
            // A sandbox for Exchange 2007, whose server reports major version 8.
            using (var sb = new EsSandbox(2007))
            {
                // Exchange 2007's information store in the directory: NewStorageGroup adds to its access list
                sb.Org.Servers.Reverse(); // the local server listed first
                sb.DirectoryXml = sb.DirectoryXml.Replace("</Domain>",
                    $"<Entry DistinguishedName='CN=InformationStore,{sb.Org.Servers[0].DistinguishedName}' ObjectClass='msExchInformationStore' /></Domain>");
                // Saved before Server, whose Enter starts the sandbox on the changed organisation
                // and directory.
                sb.Save();
                Es.IExchangeServer server = Server(sb);
                Assert.Equal(sb.Org.Servers[0].Guid.ToString(), ((Es.IItem)server).Id);
                server.GetVersion(out int version);
                Assert.Equal(8, version);
                // Version 8 gives the 2007 interface with storage groups instead of
                // IExchangeServer10.
                Assert.False(server is Es.IExchangeServer10);
                var server07 = (Es.IExchangeServer07)server;
                server07.GetStorageGroups(out Es.IItemCollection groups, out _Exception e);
                Assert.Null(e);
                // Only the local server's storage groups, in stored order.
                Assert.Equal("SG01 RSG01", Names(groups)); // not EX02's SG02
                var rsg01 = (Es.IStorageGroup)Items(groups)[1];
                // The recovery group's stored log path is returned as it is, not moved into the
                // sandbox's folders.
                Assert.Equal((true, false, @"D:\Exchange\RSG01"), (rsg01.Recovery, rsg01.CircularLogging, rsg01.LogFolderPath));
                ((Es.IStorageGroup)Items(groups)[0]).GetDatabases(out Es.IItemCollection dbs, out e);
                Assert.Equal("MDB01 MDB02 PF01", Names(dbs));
                dbs.FindByName("MDB01", out Es.IItem mdb01);

                server07.NewStorageGroup("RSG02", true, out Es.IItem item, out e);
                Assert.Null(e);
                var rsg = (Es.IStorageGroup)item;
                // A new recovery storage group takes its log folder from DbLogPath in sbc.ini.
                Assert.Equal((true, sb.Data("logs")), (rsg.Recovery, rsg.LogFolderPath));
                Assert.True(sb.Reload().StorageGroups.Single(g => g.Name == "RSG02").Recovery);
                rsg.NewDatabase("RDB02", mdb01, out item, out e);
                Assert.Null(e);
                ExDatabase rdb = sb.Reload().Databases.Single(d => d.Name == "RDB02");
                // The stored database sits in the new group, is marked for recovery and names
                // MDB01, the database passed in, as its original.
                Assert.Equal(("RSG02", true, "MDB01"), (rdb.StorageGroup, rdb.Recovery, rdb.OriginalDatabase));
                Assert.Equal(((Es.IDatabase)item).EdbFilePath, rdb.EdbFilePath);

                File.WriteAllText(Path.Combine(rsg.LogFolderPath, "E00.log"), "restored");
                // Deleting the storage group also removes its databases from the stored
                // organisation, but leaves the log file written above on disk.
                Assert.True(rsg.Delete(out e)); // with its databases
                sb.Reload();
                Assert.DoesNotContain(sb.Org.StorageGroups, g => g.Name == "RSG02");
                Assert.DoesNotContain(sb.Org.Databases, d => d.Name == "RDB02");
                rsg.DeleteFiles(out e);
                Assert.Null(e);
                // Only DeleteFiles empties the group's log folder.
                Assert.Empty(Directory.GetFiles(rsg.LogFolderPath));
            }
        }

        [Fact]
        public void Job15_ItemCollectionsItemsImapItemsAndTrace()
        {
            using (var sb = new EsSandbox())
            {
                var server = (Es.IExchangeServer10)Server(sb);
                server.GetDatabases(out Es.IItemCollection dbs, out _Exception e);
                dbs.GetCount(out uint count);
                // count is one past the last index, and GetAt gives null there rather than
                // throwing.
                dbs.GetAt((int)count, out Es.IItem none);
                Assert.Null(none);
                // MDB03 belongs to the other server, so it is not in this collection and the
                // lookup gives null.
                dbs.FindByName("MDB03", out none);
                Assert.Null(none);
                // FindById takes the database's Guid in its string form.
                dbs.FindById(sb.Org.Databases[0].Guid.ToString(), out Es.IItem mdb01);
                Assert.Equal(("MDB01", Es.EType.D_MAILBOX_DATABASE, $"{M}/MDB01"), (mdb01.Name, mdb01.Type, mdb01.Path));
                ((Es.IDatabase)mdb01).GetMailboxes(out Es.IItemCollection mailboxes, out e);
                // FindById finds this mailbox by "alice", although its Name is the AD guid.
                mailboxes.FindById("alice", out Es.IItem alice);
                string guid = sb.AdGuid("alice").ToString();
                // FullPath is Path followed by a backslash and the guid again.
                Assert.Equal((guid, Es.EType.M_MAILBOX, $"{M}/MDB01/{guid}", $"{M}/MDB01/{guid}\\{guid}"), (alice.Name, alice.Type, alice.Path, alice.FullPath));

                // a mailbox's items (also after a print): folders, and e-mails that are IImapItems
                SqlmgrData.Capture(1, () => ((Es.Mailbox)alice).Print());
                Es.IItemCollection items = ((Es.Mailbox)alice).GetItems();
                // "projects" finds the folder named Projects, so names are matched without regard
                // to case; item paths start at Top of Information Store, without the machine and
                // database.
                items.FindByName("projects", out Es.IItem projects);
                Assert.Equal((Es.EType.E_FOLDER, "Top of Information Store/Inbox/Projects"), (projects.Type, projects.Path));
                // An e-mail's name is the bracketed subject and times, the same text that Print
                // writes.
                items.FindByName("[\"Project+kickoff\" Created: \"2024-02-20 10:15:00\" Received: \"2024-02-20 10:15:00\"]", out Es.IItem kickoff);
                // Parent is the very folder object found above, not a copy.
                Assert.Same(projects, kickoff.Parent);
                var imap = (Es.IImapItem)kickoff;
                long time = new DateTime(2024, 2, 20, 10, 15, 0, DateTimeKind.Utc).ToFileTimeUtc();
                // Both times come back as UTC FILETIME values, with a null error for each.
                Assert.Equal((time, null, time, null), (imap.get_Created(out e), e, imap.get_Received(out _Exception e2), e2));
                // An Email made without times cannot give one: the call returns 0 and puts the
                // ArgumentOutOfRangeException in e instead of throwing.
                Assert.Equal(0, ((Es.IImapItem)new Es.Email()).get_Received(out e)); // no time to give
                Assert.IsType<ArgumentOutOfRangeException>(e);
                // changed by its received time when its creation time is unknown; a mailbox that cannot be read counts as changed
                Assert.True(new Es.Email("Late", DateTime.MinValue, DateTime.UtcNow, "", null).IsChanged(time));
                Assert.True(new Es.Mailbox("nobody@zaltetra.local").IsChanged(time));

                // the trace goes to the client's log only while set
                var trace = new Es.SbcEsTrace();
                trace.SetTrace(true);
                // GetDatabases runs Get-MailboxDatabase again on each call, which the trace line
                // shows.
                string log = SqlmgrData.Capture(2, () => server.GetDatabases(out dbs, out e));
                trace.SetTrace(false);
                Assert.Contains("TRACE: {sbc_es.dll} Power Shell command: Get-MailboxDatabase\n", log);
                Assert.Equal("", SqlmgrData.Capture(2, () => server.GetDatabases(out dbs, out e)));

                // SetEncoding changes the console's output encoding for the whole process, so the
                // setting is saved here and restored in finally.
                Encoding saved = Console.OutputEncoding;
                try
                {
                    // UTF32, UTF16 and UTF8 map to their own encodings, while ANSI and Unknown
                    // both fall back to the system's default encoding.
                    foreach (var (uncoding, name) in new[] { (Es.StringUncoding.UTF32, "utf-32"), (Es.StringUncoding.UTF16, "utf-16"),
                                                             (Es.StringUncoding.ANSI, Encoding.Default.WebName), (Es.StringUncoding.Unknown, Encoding.Default.WebName), (Es.StringUncoding.UTF8, "utf-8") })
                    {
                        trace.SetEncoding(uncoding, out e);
                        Assert.Equal((name, null), (Console.OutputEncoding.WebName, e));
                    }
                }
                finally { Console.OutputEncoding = saved; }
            }
        }
    }
}
