using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace ZalteTra.Tests
{
    // The rules and error paths that sqlmgr's jobs rest on.
    [Collection("sqlmgr")]
    public class SqlmgrRuleTests
    {
        [Fact]
        public void DatabasesInRecoveryAreSkipped()
        {
            SqlmgrData.Create();
            SQLServer server = null;
            string info = SqlmgrData.Capture(1, () => server = SqlmgrData.Connect());
            Assert.Equal("The database [Pending] is in the recovery state. Skipping ...\n" +
                "The database [Recovering] is in the recovery state. Skipping ...\n", info);
            Assert.DoesNotContain(server.Databases, d => d.Name == "Pending" || d.Name == "Recovering");
            Assert.Contains(server.Databases, d => d.Name == "Archive");
        }

        [Fact]
        public void NewDatabaseRelocatesTheFiles()
        {
            string dir = SqlmgrData.Create();
            SQLServer server = SqlmgrData.Connect();
            SQLDatabase sales = SqlmgrData.Database(server, "Sales");
            string Files(string name)
            {
                var db = server.NewDatabase(name, sales);
                return string.Join(" ", db.MdfFilePath.Concat(db.LogFilePath).Select(f => f.LogicalName + "=" + f.FilePath.Replace(dir, "")));
            }
            Assert.Equal("Sales=/data/RecoveryDatabases/Sales.mdf Sales_fs=/data/RecoveryDatabases/Sales_fs Sales_log=/logs/RecoveryDatabases/Sales_log.ldf", Files("R1"));
            Assert.True(Directory.Exists(dir + "/logs/RecoveryDatabases"));
            SqlmgrData.Sbc(dir, 2, dir + "/mdf", dir + "/ldf");
            Assert.Equal("Sales=/mdf/Sales.mdf Sales_fs=/mdf/Sales_fs Sales_log=/ldf/Sales_log.ldf", Files("R2"));
            Assert.True(Directory.Exists(dir + "/ldf"));
            Assert.StartsWith("RDB_", server.NewDatabase("", sales).Name);
        }

        [Fact]
        public void MslLinesNameTheOriginalDatabaseAndTheDocument()
        {
            string dir = SqlmgrData.Create();
            SQLServer server = SqlmgrData.Connect();
            SQLDatabase rdb = SqlmgrData.Database(server, "RDB_WSS_Content");
            rdb.OriginalDB = "WSS_Content";
            string Parse(string item, string times = " 2013-11-20 10:15:00 2013-11-21 08:00:00")
            {
                string msl = Path.Combine(dir, "items.msl");
                File.WriteAllText(msl, "\"IMAP:" + item + "\" f" + times + " 0 1\n");
                try { new MslFileParser(msl).Parse(); }
                catch (Exception e) { return e.Message; }
                return string.Join(" ", rdb.Documents.Select(d => d.Id));
            }
            // SharePoint 2007: /<database>/...; 2010: /<farm>/<database>/...
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301", Parse("/WSS_Content/sites/team/a.docx=3f2504e0-4f89-11d3-9a0c-0305e82c3301"));
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301 7c9e6679-7425-40de-944b-e07fc1f90ae7",
                Parse("/SharePoint/WSS_Content/Shared Documents/b.docx=7c9e6679-7425-40de-944b-e07fc1f90ae7"));
            // a line with one time, a folder without document id
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301 7c9e6679-7425-40de-944b-e07fc1f90ae7 d4a1c2b3-0f1e-4d2c-8b3a-5e6f7a8b9c0d",
                Parse("/WSS_Content/sites/team/c.docx=d4a1c2b3-0f1e-4d2c-8b3a-5e6f7a8b9c0d", " 2013-11-20 10:15:00"));
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301 7c9e6679-7425-40de-944b-e07fc1f90ae7 d4a1c2b3-0f1e-4d2c-8b3a-5e6f7a8b9c0d",
                Parse("/WSS_Content/sites/team/Shared Documents"));
            Assert.Equal("MslFileParser::Parse(): Invalid msl file format set for MS SharePoint Server 2007/2010",
                Parse("/WSS_Content/a.docx=3f2504e0-4f89-11d3-9a0c-0305e82c3301"));
            Assert.StartsWith("MslFileParser::Parse(): Failed to find the original content database gotten from msl",
                Parse("/SharePoint/Nowhere/Shared Documents/c.docx=3f2504e0-4f89-11d3-9a0c-0305e82c3301"));
        }

        [Fact]
        public void GranularityDecidesHowFarPrintGoes()
        {
            string dir = SqlmgrData.Create();
            SQLServer server = SqlmgrData.Connect();
            string Print(int granularity, string name)
            {
                SqlmgrData.Sbc(dir, granularity);
                _Exception e = null;
                string info = SqlmgrData.Capture(1, () => SqlmgrData.Database(server, name).Print(0, 0, out int p, out int u, out e));
                Assert.Null(e);
                return info;
            }
            Assert.Equal("The SharePoint content is not retrieved due to granularity is set to 'none'\n", Print(0, "WSS_Content"));
            Assert.Equal("The SharePoint sites is not retrieved 'cause it's not supported\n", Print(1, "WSS_Content"));
            Assert.Equal("Database [Sales] is not SharePoint content database\n", Print(2, "Sales"));
            // Granularity 2 on a content database goes on to the SQL queries: see Job19.
        }
    }
}
