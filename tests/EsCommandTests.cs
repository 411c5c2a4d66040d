/*
 * Runs sbc_es.exe end to end, one command per test, against a new EsSandbox whose stubbed
 * organisation the test can read and change. Each test calls Run or Exe with a command line, and
 * sometimes an environment setting, and checks the exit code, standard output and standard error
 * that come back as one tuple. When a command changes the organisation, the test calls Reload to
 * read the stored state again before asserting on it. After editing that state itself, it calls
 * Save so the next run of the program sees the edit. Mail, Lines and Subjects build the expected
 * listing text or flatten folder trees, so assertions compare whole strings or sorted arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using ZalteTra.Stubs;

namespace ZalteTra.Tests
{
    // sbc_es.exe's commands (PLAN's jobs 1 to 10), run as the backup client runs them, on the sandbox's organisation.
    public class EsCommandTests
    {
        /// <summary>
        /// The sandbox's machine name, used as the server part of the local databases in listings
        /// and in the msl paths.
        /// </summary>
        static readonly string M = EsSandbox.Machine;

        /// <summary>
        /// Builds the line a browse prints for one e-mail: the folder path, then the subject
        /// already escaped with '+' for spaces, and the same time given as both Created and
        /// Received. For example, Mail("x/Inbox", "Hi+Dave", t) gives email &lt;x/Inbox/["Hi+Dave"
        /// Created: "t" Received: "t"]&gt;.
        /// </summary>
        static string Mail(string path, string subject, string time) => $"email <{path}/[\"{subject}\" Created: \"{time}\" Received: \"{time}\"]>";

        /// <summary>
        /// Ends every line with '\n', the last one included, so Lines("a", "") is "a\n\n". That is
        /// how the expected outputs show the blank line after each section.
        /// </summary>
        static string Lines(params string[] lines) => string.Concat(lines.Select(l => l + "\n"));

        /// <summary>
        /// Collects the subjects of a folder's items and, recursively, of all its subfolders, then
        /// sorts them so assertions don't depend on the stored order.
        /// </summary>
        static string[] Subjects(StoreFolder f) => f.Items.Select(i => i.Subject).Concat(f.Folders.SelectMany(Subjects)).OrderBy(s => s).ToArray();

        [Fact]
        public void Job01_NoArgumentsPrintsTheUsage()
        {
            using (var sb = new EsSandbox())
            {
                // An empty argument string runs the program with no command. It must exit with 1
                // and print the usage, which begins with the -browse line and also holds a bare
                // -timeout line.
                var r = sb.Exe("");
                Assert.Equal(1, r.Code);
                Assert.StartsWith("Usage:\n\nsbc_es.exe -browse all|mailboxes|publicfolders|folders|databases|recoverydatabases|replicas|timezone ...]\n", r.Out);
                Assert.Contains("\nsbc_es.exe -timeout\n", r.Out);
            }
        }

        [Fact]
        public void Job02_BrowseListsMailboxesServersDatabasesRequestsAndTimeZones()
        {
            using (var sb = new EsSandbox())
            {
                // One run with six browse kinds prints one section per kind, in the order given,
                // and ends each section with an empty line. The requests section shows the single
                // completed restore request the sandbox starts with.
                var r = sb.Run("-browse mailboxes servers databases recoverydatabases replicas requests");
                Assert.Equal((0, ""), (r.Code, r.Err));
                Assert.Equal(Lines("Mailbox <alice@zaltetra.local>", "Mailbox <bob@zaltetra.local>", "Mailbox <carol@zaltetra.local>", "Mailbox <dave@zaltetra.local>", "",
                    "Mailbox Server <EX02>", $"Mailbox Server <{M}>", "",
                    $"Mailbox Database <{M}/MDB01>", "Mailbox Database <EX02/MDB03>", $"Mailbox Database <{M}/PF01>", "",
                    $"Mailbox Database <{M}/RDB01>", $"Mailbox Database <{M}/PF01>", "",
                    $"Mailbox Database <{M}/MDB02>", $"Mailbox Database <{M}/PF01>", "",
                    "Mailbox restore request <ZalteTra_20240115103000000>. Status: Completed", ""), r.Out);
                // Prints one line per time zone of this system: display name, id and base offset
                // joined by ' | '. So the expectation is built from TimeZoneInfo on the same
                // machine.
                Assert.Equal(Lines(TimeZoneInfo.GetSystemTimeZones().Select(z => z.DisplayName + " | " + z.Id + " | " + z.BaseUtcOffset).ToArray()),
                    sb.Run("-browse timezone").Out);
            }
        }

        [Fact]
        public void Job03_BrowseMailboxStoresThroughEws()
        {
            using (var sb = new EsSandbox())
            {
                // A mailbox can be named by address or by bare account name, and the listing keeps
                // the name as it was given, so bob's paths start with 'bob/'.
                string alice = "alice@zaltetra.local/Top of Information Store", bob = "bob/Top of Information Store";
                var r = sb.Run("-browse alice@zaltetra.local bob");
                // After each folder line come its subfolders, recursively, and only then the
                // folder's own e-mails. The calendar entry is listed as an email line too.
                Assert.Equal(Lines($"folder <{alice}>", $"folder <{alice}/Calendar>", Mail(alice + "/Calendar", "Team+meeting", "2024-03-04 10:00:00"),
                    $"folder <{alice}/Inbox>", $"folder <{alice}/Inbox/Projects>", Mail(alice + "/Inbox/Projects", "Project+kickoff", "2024-02-20 10:15:00"),
                    Mail(alice + "/Inbox", "Meeting+notes", "2024-02-12 14:30:05"), Mail(alice + "/Inbox", "Welcome+to+ZalteTra", "2024-01-08 09:00:00"),
                    $"folder <{bob}>", $"folder <{bob}/Inbox>", Mail(bob + "/Inbox", "Invoice+March", "2024-03-05 08:12:00")), r.Out);
                // the special user got full access to the mailboxes that it could not open
                Assert.Equal(new[] { "Alice Adler zaltetra.local\\sesam FullAccess", "Bob Brandt zaltetra.local\\sesam FullAccess" },
                    sb.Reload().Permissions.Select(p => $"{p.Identity} {p.User} {p.AccessRights}"));

                // Counts the lines that start with one kind, so folder and e-mail lines can be
                // tallied without fixing their order.
                int Count(string listing, string kind) => Regex.Matches(listing, $"^{kind} <", RegexOptions.Multiline).Count;
                string folders = sb.Run("-browse folders").Out, all = sb.Run("-browse all").Out;
                // -browse folders lists the same 11 folders as -browse all but no email lines.
                // -browse all adds the 8 items held across the four mailboxes.
                Assert.Equal((11, 0, 11, 8), (Count(folders, "folder"), Count(folders, "email"), Count(all, "folder"), Count(all, "email")));
                Assert.Contains("\nfolder <carol@zaltetra.local/Top of Information Store/Sent+Items>\n", folders);
                Assert.Contains(Mail("dave@zaltetra.local/Top of Information Store/Inbox", "Hi+Dave", "2024-03-01 12:00:00"), all);
                // Public folders use the prefixes E_FOLDER and E_MAIL instead, and are rooted at
                // 'Public Folders'.
                Assert.Equal(Lines("E_FOLDER <Public Folders>", "E_FOLDER <Public Folders/Company>", "E_FOLDER <Public Folders/Company/Announcements>",
                    "E_MAIL <Public Folders/Company/Announcements/[\"Office+closed\" Created: \"2024-03-08 12:00:00\" Received: \"2024-03-08 12:00:00\"]>"),
                    sb.Run("-browse publicfolders").Out);

                // An unknown mailbox fails the whole browse with exit code 1, and the EWS error
                // name appears on standard error.
                r = sb.Run("-browse nobody@zaltetra.local");
                Assert.Equal(1, r.Code);
                Assert.Contains("ErrorNonExistentMailbox", r.Err);

                // a subfolder named like a folder elsewhere holds its own items
                sb.Reload();
                // The folder goes under carol's Sent Items and is saved, so the next run of the
                // program reads it from the stored organisation.
                sb.Folder("carol", "Sent Items").Folders.Add(new StoreFolder { Name = "Inbox", Items = { new StoreItem { Id = "c3", Kind = "Email", Subject = "Nested",
                    ItemClass = "IPM.Note", Created = new DateTime(2024, 1, 23, 9, 0, 0), Received = new DateTime(2024, 1, 23, 9, 0, 0) } } });
                sb.Save();
                string carol = "carol@zaltetra.local/Top of Information Store";
                // The nested folder's path keeps both levels, Sent+Items/Inbox, so its item is
                // listed apart from carol's own Inbox.
                Assert.Contains(Lines($"folder <{carol}/Sent+Items/Inbox>", Mail(carol + "/Sent+Items/Inbox", "Nested", "2024-01-23 09:00:00")),
                    sb.Run("-browse carol@zaltetra.local").Out);
            }
        }

        [Fact]
        public void Job04_PermissionsAreAddedRemovedAndRememberedInTheWorkFolder()
        {
            using (var sb = new EsSandbox())
            {
                // The file in the work folder where the program records the mailboxes it was asked
                // to grant. The assertions read it directly to see what it remembers.
                string file = Path.Combine(sb.Work, "permisssions");
                string Added(string name) => $"Added permission to user mailbox [{name}]";
                string Removed(string name) => $"Removed permission from user mailbox [{name}]";
                // Reloads the organisation and returns the identities of the mailboxes whose
                // permissions give FullAccess to the special user.
                string[] Holders() => sb.Reload().Permissions.Where(p => p.User.EndsWith("sesam") && p.AccessRights.Contains("FullAccess")).Select(p => p.Identity).ToArray();
                // -permission:add all names the mailboxes by their AD Guid, not by account name,
                // so the expected lines need these Guids as strings.
                string alice = sb.AdGuid("alice").ToString(), bob = sb.AdGuid("bob").ToString(), carol = sb.AdGuid("carol").ToString(), dave = sb.AdGuid("dave").ToString();

                Assert.Equal(Lines("alice", "bob"), sb.Run("-permission:get alice bob").Out); // those lacking it
                // Add prints one line per mailbox it grants, and records each name in the file.
                Assert.Equal(Lines(Added("alice"), Added("bob")), sb.Run("-permission:add alice bob").Out);
                Assert.Equal(new[] { "Alice Adler", "Bob Brandt" }, Holders());
                Assert.Equal(Lines("alice", "bob"), File.ReadAllText(file));
                // With no names, -permission:get answers from the remembered list in the file.
                Assert.Equal(Lines("alice", "bob"), sb.Run("-permission:get").Out);
                // all: the mailboxes by their AD Guids
                Assert.Equal(Lines(Added(carol), Added(dave)), sb.Run("-permission:add all").Out);
                // Every mailbox now holds the right; only carol and dave were printed, because
                // alice and bob already had it.
                Assert.Equal(new[] { "Alice Adler", "Bob Brandt", "Carol Clausen", "Dave Dorn" }, Holders());
                Assert.Equal(Lines(Removed("bob")), sb.Run("-permission:remove bob").Out);
                // The all run recorded every mailbox by Guid, including those that already held
                // the right. Removing 'bob' by name dropped only the line 'bob', so bob's Guid
                // stays.
                Assert.Equal(Lines("alice", alice, bob, carol, dave), File.ReadAllText(file));
                // bob's right is already gone, so remove all prints only the three Guids it
                // actually took the right from.
                Assert.Equal(Lines(Removed(alice), Removed(carol), Removed(dave)), sb.Run("-permission:remove all").Out);
                Assert.Empty(Holders());
                // Only the three Guid entries that remove all printed leave the file. The name
                // entry 'alice' and bob's Guid stay.
                Assert.Equal(Lines("alice", bob), File.ReadAllText(file));
                // a name within a remembered one is a mailbox of its own
                sb.Reload().Mailboxes.Single(m => m.SamAccountName == "dave").SamAccountName = "ali";
                sb.Save();
                // With dave renamed to 'ali', adding 'ali' still grants and prints it, even though
                // the remembered entry 'alice' contains that text.
                Assert.Equal(Lines(Added("ali")), sb.Run("-permission:add ali").Out);
            }
        }

        [Fact]
        public void Job05_MessageRemoveDeletesTheEmails()
        {
            using (var sb = new EsSandbox())
            {
                // Mixes one known and one unknown mailbox. The known one is processed under its AD
                // Guid, with one line per removed e-mail and subjects escaped (':' as %3a, spaces
                // as '+'). The unknown one only gives a warning on standard error, and the exit
                // code stays 0.
                var r = sb.Run("-message:remove carol@zaltetra.local nobody@zaltetra.local");
                Assert.Equal(Lines($"Processing mailbox [{sb.AdGuid("carol")}] ...",
                    "Message [[\"Re%3a+Hello+Carol\" Created: \"2024-01-22 11:00:00\" Received: \"2024-01-22 11:00:00\"]] is removed successfully",
                    "Message [[\"Hello+Carol\" Created: \"2024-01-22 10:10:10\" Received: \"2024-01-22 10:10:10\"]] is removed successfully"), r.Out);
                Assert.Equal((0, "WARNING: Not found the specify user mailbox [nobody@zaltetra.local]. Skipping ...\n"), (r.Code, r.Err));
                sb.Reload();
                Assert.Empty(Subjects(sb.Folder("carol")));
                Assert.Equal(new[] { "Invoice March" }, Subjects(sb.Folder("bob")));

                r = sb.Run("-message:remove all");
                // remove all visits each of the four mailboxes, carol's too, although nothing is
                // left in it.
                Assert.Equal(4, Regex.Matches(r.Out, @"^Processing mailbox \[", RegexOptions.Multiline).Count);
                // Of the six items left after carol's two, five are removed. The calendar item
                // that browse lists as an email is an appointment and stays.
                Assert.Equal(5, Regex.Matches(r.Out, @"\] is removed successfully$", RegexOptions.Multiline).Count);
                sb.Reload();
                Assert.Equal(new[] { "Team meeting" }, Subjects(sb.Folder("alice"))); // an appointment, no e-mail
                Assert.Empty(Subjects(sb.Folder("bob")).Concat(Subjects(sb.Folder("dave"))));
            }
        }

        [Fact]
        public void Job06_CheckCreatesTheSpecialUserAndWantsTheWindowsFeatures()
        {
            using (var sb = new EsSandbox())
            {
                // Renames the special user and marks the feature with id 47 as not installed, then
                // saves. So -check has to create 'svc' and will find that feature missing.
                sb.SpecialUser = "svc";
                sb.Org.Features.Single(f => f.Id == 47).Installed = false;
                sb.Save();
                // Reads the stored directory file and returns the member values of the
                // Organization Management entry, to see whether -check added the user.
                string[] Managers() => XDocument.Load(sb.Data("directory.xml")).Descendants("Entry")
                    .Single(e => e.Attribute("DistinguishedName").Value.StartsWith("CN=Organization Management,")).Descendants("Value").Select(v => v.Value).ToArray();

                Assert.DoesNotContain("CN=svc,CN=Users,DC=zaltetra,DC=local", Managers());
                Assert.Equal((0, "", ""), sb.Run("-check none")); // every level: Check compares the build number (123) with 15
                // The check level 'none' already made the renamed special user a member of
                // Organization Management.
                Assert.Contains("CN=svc,CN=Users,DC=zaltetra,DC=local", Managers());
                Assert.Equal((0, "", ""), sb.Run("-check folders"));
                // Unlike none and folders, the mailboxes level also wants the Windows feature, and
                // fails with exit 1 naming it.
                var r = sb.Run("-check mailboxes");
                Assert.Equal((1, "ExchangeServerManager::Main: MailboxRestore::Check() The Windows feature [RPC over HTTP proxy] is not installed. Please install it and try again\n"),
                    (r.Code, r.Err));
                // An unknown level is a usage error: exit 1, the usage on standard output, nothing
                // on standard error.
                r = sb.Run("-check everything");
                Assert.Equal((1, ""), (r.Code, r.Err));
                Assert.StartsWith("Usage:", r.Out);
            }
        }

        [Fact]
        public void Job07_CountMailboxesOfTheOrganisationOrOfTheLocalDatabases()
        {
            using (var sb = new EsSandbox())
            {
                // Without 'local' the count covers all four mailboxes of the organisation. With
                // it, there is one line per database of this machine, the recovery database
                // included at zero.
                Assert.Equal((0, Lines("User mailboxes count: [4]", ""), ""), sb.Run("-count:mailboxes"));
                Assert.Equal((0, Lines("Mailbox Database: [MDB01]; User mailboxes count: [2]", "Mailbox Database: [MDB02]; User mailboxes count: [1]",
                    "Mailbox Database: [RDB01]; User mailboxes count: [0]", ""), ""), sb.Run("-count:mailboxes local"));
                // Only mailboxes can be counted; any other kind prints the usage.
                Assert.StartsWith("Usage:", sb.Run("-count:servers").Out);
            }
        }

        [Fact]
        public void Job08_TimeoutPrintsAndSetsTheEwsTimeout()
        {
            using (var sb = new EsSandbox())
            {
                // With SBC_ES_TIMEOUT at 0 the default of 100 seconds is shown. The second run
                // passes 250 through the environment for that run only, and that value is shown.
                Assert.Equal((0, Lines("Timeout: 100(sec) (default EWS=100, default sbc_es=100, SBC_ES_TIMEOUT=0)", ""), ""), sb.Run("-timeout"));
                Assert.Equal(Lines("Timeout: 250(sec) (default EWS=100, default sbc_es=100, SBC_ES_TIMEOUT=250)", ""), sb.Run("-timeout", "SBC_ES_TIMEOUT=250").Out);
                // -timeout:300 together with another command only sets the timeout; the command
                // still runs and prints its result.
                Assert.Equal((0, Lines("User mailboxes count: [4]", ""), ""), sb.Run("-timeout:300 -count:mailboxes"));
                // A non-numeric value fails with .NET's number format message and exit 1.
                var r = sb.Run("-timeout:soon -count:mailboxes");
                Assert.Equal((1, "ExchangeServerManager::Main: Input string was not in a correct format.\n"), (r.Code, r.Err));
            }
        }

        [Fact]
        public void Job09_RestoreBringsBackEmailsAndMailboxesAndRequestsTheDatabase()
        {
            using (var sb = new EsSandbox())
            {
                // msl paths name items under mailbox/machine/database/AD Guid=account. The letter
                // after the quoted path picks the kind: U a whole mailbox, M an e-mail, m a
                // folder.
                string msl = sb.Data("restore.msl"), alice = $"mailbox/{M}/MDB01/{sb.AdGuid("alice")}=alice/Top of Information Store/Inbox";
                File.WriteAllText(msl, $"\"IMAP:mailbox/{M}/MDB01/{sb.AdGuid("bob")}=bob\" U 2024-03-10 10:00:00 2024-03-10 10:00:00\n" +
                    $"\"IMAP:{alice}/Quarterly+report+Q4\" M 2024-01-15 11:20:30 2024-01-15 11:20:30\n" +
                    $"\"IMAP:{alice}/Projects/Contract draft\" M 2024-02-21 16:45:10 2024-02-21 16:45:10\n" +
                    $"\"IMAP:{alice}/Archive 2023\" m 2024-03-10 10:00:00 2024-03-10 10:00:00\n");
                var r = sb.Run("-restore -mslFile:" + msl);
                Assert.Equal((0, ""), (r.Code, r.Err));
                string invoke = $"Invoke the PS> Restore-Mailbox for mailbox '{sb.AdGuid("alice")}'. IncludeFolder: ";
                // Each e-mail and folder is restored through a Restore-Mailbox call limited to its
                // parent folder, written with backslashes. The folder Archive 2023 is reported
                // like an e-mail, and the total counts all 4 lines.
                Assert.Equal(Lines($"Invoke the PS> Restore-Mailbox for entry user mailbox '{sb.AdGuid("bob")}' ", $"Mailbox [{sb.AdGuid("bob")}] has been successful restored",
                    invoke + "[\\Inbox] -> TargetFolder: []", "Email [Quarterly report Q4] has been successful restored",
                    invoke + "[\\Inbox\\Projects] -> TargetFolder: []", "Email [Contract draft] has been successful restored",
                    invoke + "[\\Inbox\\Archive 2023] -> TargetFolder: []", "Email [Archive 2023] has been successful restored",
                    "Restore MS Exchange [4] items is successful."), r.Out);
                sb.Reload();
                // After the restore, the recovery database is mounted.
                Assert.True(sb.Org.Databases.Single(d => d.Name == "RDB01").Mounted);
                Assert.Equal(new[] { "Contract draft", "Meeting notes", "Old report", "Project kickoff", "Quarterly report Q4", "Team meeting", "Welcome to ZalteTra" },
                    Subjects(sb.Folder("alice"))); // not the Old newsletter
                Assert.Contains(sb.Folder("alice", "Inbox").Items, i => i.Subject == "Quarterly report Q4");
                // Contract draft came back into Projects, and the restored Archive 2023 folder
                // holds its item.
                Assert.Equal(new[] { "Contract draft", "Project kickoff" }, Subjects(sb.Folder("alice", "Inbox", "Projects")));
                Assert.Equal(new[] { "Old report" }, Subjects(sb.Folder("alice", "Inbox", "Archive 2023")));
                // Restoring bob's whole mailbox returned the item missing from his Inbox.
                Assert.Equal(new[] { "Deleted by mistake", "Invoice March" }, Subjects(sb.Folder("bob")));

                // A Db line restores a whole database. Below, one request per mailbox of MDB01 is
                // expected under the batch name the code checks.
                File.WriteAllText(msl, $"\"IMAP:users/{M}/MDB01\" Db 2024-03-10 10:00:00 2024-03-10 10:00:00\n");
                Assert.Equal(0, sb.Run("-restore -mslFile:" + msl).Code);
                // The requests are filtered by batch name and status value, and compared by target
                // display name.
                Assert.Equal(new[] { "Alice Adler", "Bob Brandt" }, sb.Reload().RestoreRequests.Where(q => q.BatchName == "TEST_entry_db_mailbox_restore" && q.Status == 10)
                    .Select(q => q.TargetMailbox).OrderBy(n => n));
                // The database restore also brought back the item the folder restores left out.
                Assert.Contains("Old newsletter", Subjects(sb.Folder("alice")));

                // Without -mslFile, -restore is rejected as an argument error on args.
                r = sb.Run("-restore");
                Assert.Equal((1, "ExchangeServerManager::Main: Msl file doesn't specify for restore operation\nParameter name: args\n"), (r.Code, r.Err));
            }
        }

        [Fact]
        public void Job10_DumpPrintsTheDatabasesAndStorageGroups()
        {
            // Pulls every 'Name:' value out of a dump. The program writes dumps to standard error,
            // not standard output.
            string[] Names(string dump) => Regex.Matches(dump, "^Name: (.*)$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            using (var sb = new EsSandbox())
            {
                // mdb dumps the mailbox databases, the recovery one included; pdb dumps the public
                // folder database.
                var r = sb.Run("-dump mdb");
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "MDB01", "MDB02", "RDB01" }, Names(r.Err));
                Assert.Contains("[mailbox database]\nMounted: True\n", r.Err);
                Assert.Equal(new[] { "PF01" }, Names(sb.Run("-dump pdb").Err));
                r = sb.Run("-dump sg");
                // The default sandbox's server is not Exchange 2007, so a storage group dump
                // fails.
                Assert.Equal((1, "ExchangeServerManager::Main: DumpOperation::Exucate: Failed to cast 'server' object to Exchange 2007\n"), (r.Code, r.Err));
            }
            // A sandbox built with 2007 gives a server of that version. There sg lists both
            // storage groups, and the recovery group shows its log folder.
            using (var sb = new EsSandbox(2007))
            {
                var r = sb.Run("-dump sg");
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "SG01", "RSG01" }, Names(r.Err));
                Assert.Contains("Recovery: True\nLogFolderPath: D:\\Exchange\\RSG01\n", r.Err);
            }
        }

        [Fact]
        public void EveryCommandFirstChecksTheProcessUserInTheDirectory()
        {
            using (var sb = new EsSandbox())
            {
                // member is the directory value that puts the process user into a group. xml keeps
                // the unedited directory so each case starts from it.
                string member = $"<Value>CN={EsSandbox.ProcessUser},CN=Users,DC=zaltetra,DC=local</Value>", xml = sb.DirectoryXml;
                (int, string) Count(string directory)
                {
                    // Count stores the edited directory, runs a count, and returns the exit code
                    // with standard output on success or standard error on failure.
                    sb.DirectoryXml = directory;
                    sb.Save();
                    var r = sb.Run("-count:mailboxes");
                    return (r.Code, r.Code == 0 ? r.Out : r.Err);
                }
                // Removing only the first membership still passes, because another membership
                // remains. Removing every membership makes the check fail.
                Assert.Equal((0, Lines("User mailboxes count: [4]", "")), Count(new Regex(Regex.Escape(member)).Replace(xml, "", 1))); // Organization Management
                Assert.Equal((1, "ExchangeServerManager::Main: The TELBEBEX sesam service user does not have the required permissions for Exchange backup/restore. " +
                    "Please make sure the user is a member of the \"Organization Management\" group or \"Domain Admins\" group.\n"), Count(xml.Replace(member, "")));
                // Renaming both the user's distinguished name and its account value to nobody
                // makes the process user unknown to the directory.
                Assert.Equal((1, "ExchangeServerManager::Main: The running process user name is either invalidate or not found in the Active Directory\n"),
                    Count(xml.Replace($"CN={EsSandbox.ProcessUser},", "CN=nobody,").Replace($"<Value>{EsSandbox.ProcessUser}</Value>", "<Value>nobody</Value>")));
            }
        }
    }
}
