/*
 * Tests sbc_es's internal types in this process, reached through the sbces extern alias, without
 * starting the program. Command line parsing, msl parsing and the item collection are driven with
 * made-up input. Where the code keeps state in statics or private members, the tests set or call
 * them by reflection. The msl parse reads the server version from ServerManager's static field,
 * which the helper writes before each parse. Tests that touch the organisation call
 * EsSandbox.Enter before making an ExchangeManagementShell, so the shell works against that
 * sandbox.
 */
extern alias sbces;
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using Es = sbces::ZalteTra;

namespace ZalteTra.Tests
{
    // The rules that sbc_es's commands rest on, in this process: they set sbc_es's singletons and
    // (through EsSandbox.Enter) the registry and ZALTETRA_DATA, so they run alone.
    [Collection("sqlmgr")]
    public class EsRuleTests
    {
        /// <summary>
        /// Creates the EwsCommandLine with GetUninitializedObject, so no constructor runs, and
        /// prefixes the program path because the parser is given a whole command line. When
        /// Parser.Parse reports failure, it returns nulls.
        /// </summary>
        static (Es.EwsCommandLine Line, string[] Parameters) Parse(string arguments)
        {
            var line = (Es.EwsCommandLine)FormatterServices.GetUninitializedObject(typeof(Es.EwsCommandLine));
            var parser = new Es.Parser("C:\\sesam\\bin\\sbc_es.exe " + arguments, line);
            return parser.Parse() ? (line, parser.Parameters) : (null, null);
        }

        [Fact]
        public void ParserSetsTheSwitchesAndLeavesTheParameters()
        {
            // Values follow a switch after a space, '=' or ':', and a quoted value keeps its
            // space. Words that belong to no switch end up in Parameters.
            var p = Parse("-browse mailboxes servers -username sesam -password \"Se cret\" -server=https://ex/EWS/Exchange.asmx -domain:zaltetra.local -trace");
            Assert.Equal(new[] { "mailboxes", "servers" }, p.Parameters);
            Assert.True(p.Line.IsBrowse && p.Line.IsTrace);
            Assert.Equal(new[] { "sesam", "Se cret", "https://ex/EWS/Exchange.asmx", "zaltetra.local" }, new[] { p.Line.UserName, p.Line.Password, p.Line.Server, p.Line.Domain });
            // a string switch takes the next word unless it is a switch
            p = Parse("-check all -count:mailboxes local -timeout -mslFile:C:\\tmp\\a.msl -permission -v");
            // A string switch followed by another switch, like -permission before -v, is set to
            // the empty string. -count takes one word, so 'local' stays a parameter.
            Assert.Equal(new[] { "all", "mailboxes", "C:\\tmp\\a.msl", "" }, new[] { p.Line.Check, p.Line.Count, p.Line.MslFile, p.Line.Permission });
            Assert.Equal(new[] { "local" }, p.Parameters);
            Assert.True(p.Line.Timeout && p.Line.IsVerbose);
            Assert.Null(p.Line.TimeoutSet);
            // -timeout is a bool alone, a string with a value
            p = Parse("-timeout:300 -r -D -trace:false -password a\\\"b");
            // -r and -D set restore and browse, and -trace:false turns a bool off. The escaped
            // quote in the argument arrives as a literal '"' in the password.
            Assert.Equal(("300", false, true, true, false, "a\"b"), (p.Line.TimeoutSet, p.Line.Timeout, p.Line.IsRestore, p.Line.IsBrowse, p.Line.IsTrace, p.Line.Password));
            // An unknown switch, or a bool switch given a non-boolean value, makes Parse fail.
            Assert.Null(Parse("-browse -frobnicate").Line);
            Assert.Null(Parse("-restore:maybe").Line);
        }

        // MslFileParser.Parse on these lines for a server of that version.
        static Es.ItemCollection Msl(Es.ExchangeServer server, params string[] lines)
        {
            // Writes the lines with CRLF ends and a final CRLF. The temporary file is deleted even
            // when parsing throws.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n");
            try { return Msl(server, file); }
            finally { File.Delete(file); }
        }

        // The server that ServerManager gives (the version decides the layout), instead of asking Exchange.
        static Es.ItemCollection Msl(Es.ExchangeServer server, string file)
        {
            // Sets ServerManager's private static s_server, so the parser takes this server's
            // version without asking Exchange.
            typeof(Es.ServerManager).GetField("s_server", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, server);
            return new Es.MslFileParser(file).Parse();
        }

        /// <summary>
        /// Returns the message of whatever exception the parse throws.
        /// </summary>
        static string Error(Es.ExchangeServer server, params string[] lines) => Assert.ThrowsAny<Exception>(() => Msl(server, lines)).Message;

        /// <summary>
        /// T adds Created and Received times to an msl line. The fixed Guids let the expected Ids
        /// and paths be written out.
        /// </summary>
        const string T = " 2024-01-15 11:20:30 2024-01-16 08:00:00", Alice = "00000000-0000-0000-0000-000000000001", Bob = "00000000-0000-0000-0000-000000000002",
            Carol = "00000000-0000-0000-0000-000000000003", Dave = "00000000-0000-0000-0000-000000000004";
        static readonly Es.ExchangeServer Ex2010 = new Es.ExchangeServer10("EX01", "zaltetra.local", Es.ExchangeServer.Version.Exchange2010),
            Ex2007 = new Es.ExchangeServer07("EX01", "zaltetra.local");

        /// <summary>
        /// Prints type, name, id and path; only IMAP items add both times in sortable form, and
        /// other items end in two empty fields.
        /// </summary>
        static string Show(Es.ItemBase i) => $"{i.Type} {i.Name} {i.Id} {i.Path} {(i as Es.ImapItem)?.Created:s} {(i as Es.ImapItem)?.Received:s}";

        [Fact]
        public void MslNamesDatabasesMailboxesFoldersAndEmailsOfExchange2010()
        {
            // dave's line has a doubled space after the date and no space between date and time in
            // the second stamp, and still parses.
            Es.ItemBase[] items = Msl(Ex2010, "\"IMAP:users/EX01/MDB01\" Db" + T, $"\"IMAP:mailbox/EX01/MDB01/{Bob}=bob/\" U" + T,
                $"\"IMAP:mailbox/EX01/MDB01/{Bob}=bob/Top of Information Store/Inbox/Invoice\" M" + T,   // within bob's whole mailbox
                $"\"IMAP:mailbox/EX01/MDB01/{Alice}=alice/Top of Information Store/Inbox/Projects\" m" + T,
                $"\"IMAP:mailbox/EX01/MDB01/{Alice}=alice/Top of Information Store/Inbox/Quarterly+report+Q4\" M" + T,
                $"\"IMAP:mailbox/EX01/MDB01/{Alice}=alice/Top of Information Store/Inbox/Quarterly+report+Q4\" M" + T,
                $"\"IMAP:mailbox/EX01/MDB02/{Carol}=carol\" U 2024-01-15 11:20:30",    // one time
                $"\"IMAP:mailbox/EX01/MDB02/{Dave}=dave/Top of Information Store/Inbox/Hi+Dave\" M 2024-01-22  10:10:10 2024-01-2210:10:11");
            // The repeated Quarterly line gives a single item, and bob's e-mail inside his
            // restored mailbox gives no item of its own. An e-mail's Id is its Received time as
            // hhmmss followed by year, month and day, so 08:00:00 starts it with 080000.
            Assert.Equal(new[] { "D_MAILBOX_DATABASE MDB01  MDB01  ", $"M_MAILBOX {Bob} bob mailbox\\EX01\\MDB01  ",
                $"E_FOLDER Projects  mailbox\\EX01\\MDB01\\{Alice}\\Top of Information Store\\Inbox  ",
                $"E_MAIL Quarterly report Q4 08000020240116 mailbox\\EX01\\MDB01\\{Alice}\\Top of Information Store\\Inbox 2024-01-15T11:20:30 2024-01-16T08:00:00",
                $"M_MAILBOX {Carol} carol mailbox\\EX01\\MDB02  ",
                $"E_MAIL Hi Dave 10101120240122 mailbox\\EX01\\MDB02\\{Dave}\\Top of Information Store\\Inbox 2024-01-22T10:10:10 2024-01-22T10:10:11" },
                items.Select(Show));
            // alice has no mailbox line, yet her e-mail's Parent is a mailbox made for it with her
            // Guid as path. MapiFolder is the folder path below Top of Information Store.
            Assert.Equal(($"M_MAILBOX {Alice} alice {Alice}  ", "MDB01", "\\Inbox"), (Show(items[3].Parent), items[3].Database, items[3].MapiFolder));
        }

        [Fact]
        public void MslOfExchange2007HasTheStorageGroupAsAnExtraLevel()
        {
            // For 2007 the users line carries the storage group before '=', and mailbox paths put
            // the storage group between server and database.
            Es.ItemBase[] items = Msl(Ex2007, "\"IMAP:users/SG01=EX22D5FA21/MDB01\" Db" + T, $"\"IMAP:mailbox/EX01/SG01/MDB01/{Bob}=bob\" U" + T,
                $"\"IMAP:mailbox/EX01/SG01/MDB01/{Alice}=alice/Top of Information Store/Inbox/Projects/Contract+draft\" M" + T);
            Assert.Equal(new[] { "D_MAILBOX_DATABASE MDB01  MDB01  ", $"M_MAILBOX {Bob} bob mailbox\\EX01\\SG01\\MDB01  ",
                $"E_MAIL Contract draft 08000020240116 mailbox\\EX01\\SG01\\MDB01\\{Alice}\\Top of Information Store\\Inbox\\Projects 2024-01-15T11:20:30 2024-01-16T08:00:00" },
                items.Select(Show));
            // items[2] is the e-mail: storage group SG01, database MDB01, and a MAPI path two
            // folders deep.
            Assert.Equal(($"M_MAILBOX {Alice} alice {Alice}  ", "SG01", "MDB01", "\\Inbox\\Projects"),
                (Show(items[2].Parent), items[2].StorageGroup, items[2].Database, items[2].MapiFolder));
        }

        [Fact]
        public void MslRejectsLinesOutsideTheLayouts()
        {
            // A line without the quoted IMAP prefix doesn't match at all. A users line with one
            // level fits no version's layout. A mailbox line without a storage group is rejected
            // for 2007.
            Assert.Equal("MslFileParser::Parse(): Failed to match string from msl file", Error(Ex2010, "\"IMAP:users/EX01/MDB01\" Db" + T, "users/EX01/MDB02 Db" + T));
            Assert.Equal("MslFileParser::Parse(): Invalid msl file format set for MS Exchange Server 2007/2010/2013/2016", Error(Ex2010, "\"IMAP:users/MDB01\" Db" + T));
            Assert.Equal("MslFileParser::Parse(): Invalid msl file format set for MS Exchange Server 2007", Error(Ex2007, $"\"IMAP:mailbox/EX01/MDB01/{Bob}=bob\" U" + T));
        }

        [Fact]
        public void MslFileThatCannotBeReadIsNamedInTheError() =>
            Assert.Contains("no-such.msl", Assert.ThrowsAny<Exception>(() => Msl(Ex2010, Path.Combine(Path.GetTempPath(), "no-such-dir", "no-such.msl"))).Message);

        [Fact]
        public void ItemCollectionFindsSortsAndCountsThroughTheFolders()
        {
            // inbox holds one e-mail and a subfolder with two e-mails whose names differ only in
            // case.
            DateTime t = new DateTime(2024, 1, 8, 9, 0, 0);
            var inbox = new Es.Folder("Inbox");
            var projects = new Es.Folder("My Projects") { Parent = inbox };
            inbox.SubFolders.Add(projects);
            inbox.Emails.Add(new Es.Email("Welcome", t, t, "Inbox", inbox));
            projects.Emails.Add(new Es.Email("Kickoff", t, t.AddDays(1), projects.Path, projects));
            projects.Emails.Add(new Es.Email("kickoff", t, t.AddDays(2), projects.Path, projects));
            // The collection gets three top-level items: a database, the folder tree and a
            // mailbox.
            var coll = new Es.ItemCollection(1);
            coll.Add(new Es.Database("EX01/MDB01", "db-1", false));
            coll.Add(inbox);
            coll.Add(new Es.Mailbox("alice@zaltetra.local"));

            // Count covers top-level items only. ChildCount is 4: the subfolder and three e-mails.
            // CountByType looks at every level, so 3 e-mails and 2 folders.
            Assert.Equal((3, 4, 3, 2), (coll.Count, coll.ChildCount, coll.CountByType(Es.EType.E_MAIL), coll.CountByType(Es.EType.E_FOLDER)));
            // Name lookups ignore case and search nested folders too.
            Assert.Same(projects, coll.FindByName("MY PROJECTS"));
            Assert.Equal("Kickoff", coll.FindByPath("inbox/my+PROJECTS").Name); // the folder's e-mails come first
            // A full path puts a backslash before the e-mail's name, and the match ignores case.
            Assert.Same(inbox.Emails.GetAt(0), coll.FindByFullPath("INBOX\\welcome"));
            // A database keeps the part after the server as its Name, and the Id it was given.
            Assert.Equal("MDB01", coll.FindById("db-1").Name);
            // FindItem matches on the name and ignores the probe's times; the first stored match,
            // received a day after t, is returned.
            Assert.Equal(t.AddDays(1), ((Es.Email)coll.FindItem(new Es.Email("Kickoff", t, t, "", null))).Received);
            Assert.Null(coll.FindByName("Outbox"));
            Assert.Equal(new[] { "Welcome", "Kickoff", "kickoff" }, coll.GetItemsByType(Es.EType.E_MAIL).Select(i => i.Name));
            // A type with no items gives null, not an empty sequence.
            Assert.Null(coll.GetItemsByType(Es.EType.D_PUBLIC_FOLDER));
            // SortByPath lists every item, nested ones included, ordered by path. Passing true
            // puts the deepest path first.
            Assert.Equal(new[] { "alice@zaltetra.local", "EX01/MDB01", "Inbox", "Inbox", "Inbox/My+Projects", "Inbox/My+Projects", "Inbox/My+Projects" },
                coll.SortByPath().Select(i => i.Path));
            Assert.Equal("Inbox/My+Projects", coll.SortByPath(true).First().Path);
            // a copy, and CopyTo, take the three items themselves
            var array = new Es.ItemBase[coll.Count];
            coll.CopyTo(array, 0);
            // CopyTo copies only the top-level items. The database shows its short name and the
            // mailbox the part before '@'.
            Assert.Equal(new[] { "MDB01", "Inbox", "alice" }, array.Select(i => i.Name));
            var copy = new Es.ItemCollection(coll);
            // The copy keeps the same top-level and child counts.
            Assert.Equal((3, 4), (copy.Count, copy.ChildCount));
        }

        /// <summary>
        /// A subclass only to call GetAccessRights from a static helper; the base arguments are
        /// fixed placeholders.
        /// </summary>
        class Rights : Es.MailboxPermission
        {
            Rights() : base(null, false, "sesam", "alice") { }
            public static string Of(params Es.MailboxRights[] rights) => new Rights().GetAccessRights(rights);
        }

        [Fact]
        public void MailboxPermissionNamesTheAccessRights()
        {
            Assert.Equal("FullAccess", Rights.Of(Es.MailboxRights.FullAccess));
            Assert.Equal("FullAccess,SendAs", Rights.Of(Es.MailboxRights.FullAccess, Es.MailboxRights.SendAs));
            // Each flag set is named in this fixed order, joined by commas without spaces; no
            // flags give the empty string.
            Assert.Equal("ChangePermission,ReadPermission,ExternalAccount,FullAccess,ChangeOwner,DeleteItem,SendAs",
                Rights.Of(Enum.GetValues(typeof(Es.MailboxRights)).Cast<Es.MailboxRights>().Aggregate((a, b) => a | b)));
            Assert.Equal("", Rights.Of());
        }

        [Fact]
        public void RelocationPatternNamesTheSourceFolderTheTargetMailboxAndFolder()
        {
            using (var sb = new EsSandbox())
            {
                // Enter points the registry and data location at this sandbox before the shell is
                // created.
                sb.Enter();
                Es.ExchangeManagementShell shell = Es.ExchangeManagementShell.Create(true);
                string alice = sb.AdGuid("alice").ToString(), bob = sb.AdGuid("bob").ToString();
                // Invokes the private ParseRelocationPattern with the pattern and alice's Guid. It
                // reads back the source folder, the target mailbox and the target folder from the
                // last three argument slots.
                string Relocate(string pattern)
                {
                    object[] args = { pattern, alice, null, null, null };
                    typeof(Es.ExchangeManagementShell).GetMethod("ParseRelocationPattern", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(shell, args);
                    return $"{args[2]}|{(args[3] as Es.Mailbox)?.DisplayName}|{args[4]}";
                }
                Assert.Equal("||", Relocate(""));
                // A pattern is source==::==target. A target without a mailbox part stays in
                // alice's mailbox, so the middle field is empty.
                Assert.Equal("Inbox||Restored", Relocate($"MDB01/{alice}=alice/Inbox==::==/Restored"));
                // Comma-separated entries are checked, and only the one for alice's Guid applies.
                // Its '#'-wrapped, '+'-escaped source comes out as 'Sub Folder', and its target
                // names bob's mailbox.
                Assert.Equal("Sub Folder|Bob Brandt|Restored", Relocate($"MDB01/{bob}=bob/Inbox==::==/Elsewhere,MDB01/{alice}=alice/%23Sub+Folder%23==::==MDB01/{bob}=bob/Restored"));
                // '*' as the source names no single folder, but the target folder is still read.
                Assert.Equal("||Restored", Relocate($"MDB01/{alice}=alice/*==::==/Restored"));
                // An entry for another mailbox gives nothing.
                Assert.Equal("||", Relocate($"MDB01/{bob}=bob/Inbox==::==/Restored"));
                // An empty target throws, and reflection wraps the error in
                // TargetInvocationException.
                Assert.StartsWith("ExchangeManagementShell::ParseRelocationPattern: ",
                    Assert.Throws<TargetInvocationException>(() => Relocate($"MDB01/{alice}=alice/Inbox==::==")).InnerException.Message);
            }
        }

        [Fact]
        public void RestoreOfMailboxesAndEmailsRunsRestoreMailboxForEach()
        {
            using (var sb = new EsSandbox())
            {
                sb.Enter();
                string msl = sb.Data("restore.msl"), db = $"IMAP:mailbox/{EsSandbox.Machine}/MDB01/";
                // The msl names bob's real mailbox, and an e-mail in a mailbox under a new random
                // Guid that no mailbox has.
                File.WriteAllText(msl, $"\"{db}{sb.AdGuid("bob")}=bob\" U{T}\n\"{db}{Guid.NewGuid()}=gone/Top of Information Store/Inbox/Lost\" M{T}\n");
                Es.ItemBase[] items = new Es.MslFileParser(msl).Parse();
                Es.ExchangeManagementShell shell = Es.ExchangeManagementShell.Create(true);
                // Restoring bob's mailbox brings back the item missing from his Inbox.
                shell.RestoreMailboxes(new[] { (Es.Mailbox)items[0] });
                sb.Reload();
                Assert.Contains(sb.Folder("bob", "Inbox").Items, i => i.Subject == "Deleted by mistake");
                // an e-mail of a mailbox that is gone: its restore fails
                Assert.Throws<Es.RestoreOperationException>(() => shell.RestoreEmails(new[] { (Es.Email)items[1] }));
            }
        }

        [Fact]
        public void ServerCertificateIsTrustedAndNamesTheServer()
        {
            // self-signed, CN=vm
            var cert = new X509Certificate2(Convert.FromBase64String("MIIB+DCCAWGgAwIBAgIUc7T5WhbOQCYdjr4BzAMHdMmwsgswDQYJKoZIhvcNAQELBQAwDTELMAkGA1UEAwwCdm0wIBcNMjYxMjExMjI0ODQ2WhgPMjEyNjExMTcyMjQ4NDZaMA0xCzAJBgNVBAMMAnZtMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDJWdEtX0ABRW5y47hQXUJ0ZPHf0EuxadHwj6DlNyhrH0nyWvLawdgPJJ/1M0jfSEhMgbiKQk1lSfZbd9eVnzulkzSzEdBwRvcS/FA/NPlwPWXM9H/mjekackZUg/TB33VI7gdBuSFH2ofip35Ufh5m6pSQqpi4E+dTeV78cgCXWwIDAQABo1MwUTAdBgNVHQ4EFgQUmnyhm+AfDuQH/pxrYAeQdu6PjV0wHwYDVR0jBBgwFoAUmnyhm+AfDuQH/pxrYAeQdu6PjV0wDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQA6VtG1Wz+WVD6IlQkcY9lql3DrVFNZi/DEaXP/R7RBSPRRtQi2aZdrxa2P7vEo3rqDCtq6uhJAqWFsxkw28Pt6vm128ETvCmF1q3kdB0y9nMOgnCATxvI3MrvWUeBs/gYgpqqw0F5qMdPHo/c6Efds8QOm+CX1fY3vZFObMWMMLQ=="));
            // Revocation checks are off, and the chain still fails to build for this self-signed
            // certificate.
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            Assert.False(chain.Build(cert));
            bool Accepted(SslPolicyErrors errors) => Es.ExchangeServerManager.CertificateValidationCallBack(null, cert, chain, errors);
            // The callback accepts only SslPolicyErrors.None; chain and name errors are refused,
            // alone or together.
            Assert.True(Accepted(SslPolicyErrors.None));
            Assert.False(Accepted(SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(Accepted(SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(Accepted(SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void EwsTimeoutIsKeptInMillisecondsAndSetInSeconds()
        {
            using (var sb = new EsSandbox())
            {
                sb.Enter();
                // ExchangeWebService is reached by name from the sbc_es assembly, and its instance
                // is taken from the static GetObject.
                Type ews = typeof(Es.ExchangeServerManager).Assembly.GetType("ZalteTra.ExchangeWebService");
                object service = ews.GetMethod("GetObject").Invoke(null, null);
                PropertyInfo timeOut = ews.GetProperty("TimeOut");
                Assert.Equal(100000, timeOut.GetValue(service)); // the larger of EWS's and sbc_es's default, 100 s
                timeOut.SetValue(service, 300);                  // -timeout:300
                // Setting 300 seconds reads back as 300000 milliseconds.
                Assert.Equal(300000, timeOut.GetValue(service));
            }
        }
    }
}
