/*
 * Runs sqlmgr jobs against the folder that SqlmgrData.Create() writes. Some tests start sqlmgr.exe
 * under mono; others call SQLManager, SQLServer and SQLDatabase in process. Every test begins with
 * Create(), which deletes the previous test's folder and sets ZALTETRA_DATA for this process. The
 * sqlmgr collection keeps the tests from running in parallel. In-process tests call Connect()
 * again to see changes, and Capture() collects what native code prints on descriptor 1 or 2.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace ZalteTra.Tests
{
    // sqlmgr's jobs, run as the backup client runs them, on the SQL Server stand-in.
    [Collection("sqlmgr")]
    public class SqlmgrJobTests
    {
        /// <summary>
        /// The short form runs from the test output folder and leaves systemroot as inherited.
        /// </summary>
        static (string Out, string Err) SqlMain(string dir, params string[] args) => SqlMain(dir, AppDomain.CurrentDomain.BaseDirectory, null, args);

        // sqlmgr.exe started in the folder program, with Windows' folder %systemroot% (else unset)
        static (string Out, string Err) SqlMain(string dir, string program, string systemRoot, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "sqlmgr.exe " + string.Join(" ", args))
            {
                WorkingDirectory = program,
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // The child gets the data folder through its own environment, independent of this
            // process's variable.
            psi.EnvironmentVariables["ZALTETRA_DATA"] = dir;
            if (systemRoot != null) psi.EnvironmentVariables["systemroot"] = systemRoot;
            using (Process p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEndAsync().Result, output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The exit code must be zero even when connecting fails. The NOSUCH run shows that
                // such a failure appears only as WARNING text on standard error.
                Assert.Equal(0, p.ExitCode);
                return (output, err);
            }
        }

        [Fact]
        public void Job16_SqlMainConnectsAndEnumeratesTheDatabases()
        {
            string dir = SqlmgrData.Create();
            // With no argument the local instance is used. Pending and Recovering are reported and
            // skipped, while the offline Archive database produces no message.
            var local = SqlMain(dir);
            Assert.Equal("The database [Pending] is in the recovery state. Skipping ...\n" +
                "The database [Recovering] is in the recovery state. Skipping ...\n", local.Out);
            Assert.Equal("", local.Err);
            // The lower-cased machine name yields the same output and error, so the server name is
            // matched regardless of case.
            Assert.Equal(local, SqlMain(dir, Environment.MachineName.ToLowerInvariant()));
            string err = SqlMain(dir, "NOSUCH").Err;
            Assert.StartsWith("WARNING: ", err);
            Assert.Contains("Failed to connect to server NOSUCH.", err);

            // SMO not in the assembly cache (no gac folder beside the program): found in Windows' GAC folder
            string program = Path.Combine(dir, "program"), gac = Path.Combine(dir, "win\\assembly", "GAC_MSIL", "Microsoft.SqlServer.Smo", "1.0.0.0__");
            Directory.CreateDirectory(program);
            Directory.CreateDirectory(gac);
            // Only the executable and its native libraries are copied, with no gac folder beside
            // them. The SMO assembly can then come only from the GAC_MSIL tree under the
            // systemroot passed below.
            foreach (string file in new[] { "sqlmgr.exe", "libvss.so", "libsbc.exe.so", "libkernel32.so", "libfusion.so" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(program, file));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gac", "Microsoft.SqlServer.Smo.dll"), Path.Combine(gac, "Microsoft.SqlServer.Smo.dll"));
            // Output identical to the first run shows that enumeration still works with SMO loaded
            // from that tree.
            Assert.Equal(local, SqlMain(dir, program, Path.Combine(dir, "win")));
        }

        [Fact]
        public void Job17_GetServerGivesTheDatabasesWithTheirFiles()
        {
            string dir = SqlmgrData.Create();
            SqlmgrData.Connect().GetDatabases(out SQLDatabaseCollection dbs, out _Exception e);
            Assert.Null(e);
            // Pending and Recovering are left out of the list while Archive stays, which makes
            // dbs[2] Sales.
            Assert.Equal(new[] { "WSS_Content", "RDB_WSS_Content", "Sales", "Archive" }, dbs.Select(d => d.Name));
            SQLDatabase sales = dbs[2];
            Assert.Equal(new Guid("c4d2e6f8-1a3b-4c5d-8e7f-90a1b2c3d4e5"), sales.Id);
            sales.GetMdfFiles(out SQLFileCollection mdf, out e);
            // FileStream data counts as an mdf file: Sales_fs from the Documents filegroup follows
            // Sales.mdf. Each entry is the logical name, a space, then the path.
            Assert.Equal(new[] { "Sales " + dir + "/data/Sales.mdf", "Sales_fs " + dir + "/data/Sales_fs" },
                mdf.Select(f => f.LogicalName + " " + f.FilePath));
            sales.GetLdfFiles(out SQLFileCollection ldf, out e);
            Assert.Equal(new[] { "Sales_log " + dir + "/logs/Sales_log.ldf" }, ldf.Select(f => f.LogicalName + " " + f.FilePath));
            // WSS_Content, with AllDocs and DatabaseInformation tables, counts as SharePoint
            // content. Sales, with only Orders, does not. The Server check below sees the same two
            // tables.
            Assert.True(dbs[0].IsSPContent(out e));
            Assert.Equal(2, new Server(Environment.MachineName).Databases["WSS_Content"].Tables.Cast<Table>().Count());
            Assert.False(sales.IsSPContent(out e));
        }

        [Fact]
        public void Job18_NewDatabaseIsAttachedAndRemoved()
        {
            string dir = SqlmgrData.Create();
            SQLServer server = SqlmgrData.Connect();
            // Sales is the template; after CommitChanges a fresh Connect() finds RDB_Sales.
            server.NewDatabase("RDB_Sales", SqlmgrData.Database(server, "Sales"), out INamedGuidObject rdb, out _Exception e);
            Assert.Null(e);
            server.CommitChanges((ISQLDatabase)rdb, out e);
            Assert.Null(e);
            SQLDatabase attached = SqlmgrData.Database(SqlmgrData.Connect(), "RDB_Sales");
            attached.GetMdfFiles(out SQLFileCollection mdf, out e);
            // The new files keep Sales' file names but move into data/RecoveryDatabases.
            Assert.Equal(new[] { dir + "/data/RecoveryDatabases/Sales.mdf", dir + "/data/RecoveryDatabases/Sales_fs" }, mdf.Select(f => f.FilePath));
            Assert.NotEqual(Guid.Empty, attached.Id);
            // Remove's messages come from native code on standard output, so they are captured on
            // descriptor 1. The final Connect() then no longer finds RDB_Sales.
            string info = SqlmgrData.Capture(1, () => server.Remove((ISQLDatabase)rdb, out e));
            Assert.Null(e);
            Assert.Equal("Active connections to database 'RDB_Sales':   [0]\nSQL database is removed: [RDB_Sales]\n", info);
            Assert.Null(SqlmgrData.Database(SqlmgrData.Connect(), "RDB_Sales"));
        }

        [Fact]
        public void Job19_RestoreCollectsTheDocumentsAndPrintReachesTheQueries()
        {
            string dir = SqlmgrData.Create(), msl = Path.Combine(dir, "docs.msl");
            // In each quoted path, the part after '=' is the document id that Restore collects, in
            // file order.
            File.WriteAllText(msl,
                "\"IMAP:/WSS_Content/sites/team/Shared Documents/a.docx=3f2504e0-4f89-11d3-9a0c-0305e82c3301\" f 2013-11-20 10:15:00 2013-11-21 08:00:00 0 1\n" +
                "\"IMAP:/WSS_Content/sites/team/Shared Documents/b.docx=7c9e6679-7425-40de-944b-e07fc1f90ae7\" f 2013-11-20 10:15:00 2013-11-21 08:00:00 0 2\n");
            SQLServer server = SqlmgrData.Connect();
            SQLDatabase rdb = SqlmgrData.Database(server, "RDB_WSS_Content");
            // OriginalDB links the recovery database to WSS_Content, which the merge message
            // names.
            rdb.OriginalDB = "WSS_Content";
            _Exception e = null;
            string info = SqlmgrData.Capture(1, () => server.Restore(msl, out e));
            Assert.Equal("Merge operation of recovery database [RDB_WSS_Content] with original one [WSS_Content]\n", info);
            Assert.Equal(new[] { "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "7c9e6679-7425-40de-944b-e07fc1f90ae7" },
                rdb.Documents.Select(d => d.Id.ToString()));
            // The documents are still collected even though Restore reports a SqlException.
            Assert.IsType<SqlException>(e); // no SQL Server over TDS here
            SqlmgrData.Database(server, "WSS_Content").Print(0, 0, out int processed, out int unprocessed, out e);
            // Print reports its failure as a COMException whose message starts with its own name.
            Assert.IsType<COMException>(e);
            Assert.StartsWith("SQLDatabase::Print: ", e.Message);
        }

        [Fact]
        public void Job20_SetTraceSwitchesTheTrace()
        {
            var trace = new SqlTrace();
            trace.SetTrace(true);
            // With trace on, WriteTrace formats its arguments and writes one prefixed line to
            // standard error. With trace off, the next call writes nothing.
            Assert.Equal("TRACE: {sqlmgr.dll} probe 1\n", SqlmgrData.Capture(2, () => SqlTrace.WriteTrace("probe {0}", 1)));
            trace.SetTrace(false);
            Assert.Equal("", SqlmgrData.Capture(2, () => SqlTrace.WriteTrace("probe {0}", 2)));
        }
    }
}
