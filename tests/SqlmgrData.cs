using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace ZalteTra.Tests
{
    // The sqlmgr tests set ZALTETRA_DATA and catch the C stand-ins' output, both process-wide:
    // they run alone.
    [CollectionDefinition("sqlmgr", DisableParallelization = true)]
    public class SqlmgrCollection { }

    // A data folder for the stand-ins with a SQL Server instance named after this machine.
    static class SqlmgrData
    {
        const string Instance = @"<SqlServer><Instance Name='@MACHINE@'>
  <Database Name='WSS_Content' Guid='6a1c3f52-8d2e-4b7a-9f10-2c5e8b7d4a31' ActiveConnections='2'>
    <Table>AllDocs</Table><Table>DatabaseInformation</Table>
    <FileGroup Name='PRIMARY'><DataFile Name='WSS_Content' FileName='@DIR@/data/WSS_Content.mdf' /></FileGroup>
    <LogFile Name='WSS_Content_log' FileName='@DIR@/data/WSS_Content_log.ldf' />
  </Database>
  <Database Name='RDB_WSS_Content'>
    <Table>AllDocs</Table><Table>DatabaseInformation</Table>
    <FileGroup Name='PRIMARY'><DataFile Name='WSS_Content' FileName='@DIR@/rdb/WSS_Content.mdf' /></FileGroup>
    <LogFile Name='WSS_Content_log' FileName='@DIR@/rdb/WSS_Content_log.ldf' />
  </Database>
  <Database Name='Sales' Guid='c4d2e6f8-1a3b-4c5d-8e7f-90a1b2c3d4e5'>
    <Table>Orders</Table>
    <FileGroup Name='PRIMARY'><DataFile Name='Sales' FileName='@DIR@/data/Sales.mdf' /></FileGroup>
    <FileGroup Name='Documents' IsFileStream='true'><DataFile Name='Sales_fs' FileName='@DIR@/data/Sales_fs' /></FileGroup>
    <LogFile Name='Sales_log' FileName='@DIR@/logs/Sales_log.ldf' />
  </Database>
  <Database Name='Pending' Status='RecoveryPending' />
  <Database Name='Recovering' Status='Recovering' />
  <Database Name='Archive' Status='Offline' />
</Instance></SqlServer>";

        static string s_last;

        // Makes the folder, writes sqlserver.xml and sbc.ini there and points ZALTETRA_DATA at it.
        public static string Create()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sqlmgr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The last folder is never deleted here and outlives the tests.
            if (s_last != null) Directory.Delete(s_last, true);   // one test's folder at a time
            s_last = dir;
            File.WriteAllText(Path.Combine(dir, "sqlserver.xml"),
                Instance.Replace("@MACHINE@", Environment.MachineName).Replace("@DIR@", dir));
            Sbc(dir, 2);
            Environment.SetEnvironmentVariable("ZALTETRA_DATA", dir);
            return dir;
        }

        // The backup client's settings that sqlmgr asks for.
        public static void Sbc(string dir, int granularity, string dbPath = "", string dbLogPath = "") =>
            File.WriteAllText(Path.Combine(dir, "sbc.ini"),
                $"[SBC]\nGranularity={granularity}\nDbPath={dbPath}\nDbLogPath={dbLogPath}\n");

        // The backup client's GetServer on a fresh SQLManager singleton.
        public static SQLServer Connect()
        {
            // Clearing the cached server makes GetServer read the current ZALTETRA_DATA instead of
            // an earlier test's folder.
            typeof(SQLManager).GetField("s_sqlServer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            new SQLManager().GetServer(Environment.MachineName, out ISQLServer server, out _Exception e);
            Assert.Null(e);
            return (SQLServer)server;
        }

        public static SQLDatabase Database(SQLServer server, string name) => server.Databases.Find(d => d.Name == name);

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);
        [DllImport("libc")] static extern int close(int fd);

        // What the vss.dll stand-in writes while action runs: info on 1 (standard output),
        // trace and warnings on 2 (standard error).
        public static string Capture(int fd, Action action)
        {
            string file = Path.GetTempFileName();
            // The saved copy of fd is put back in finally, even when action throws, and is then
            // closed so no descriptor leaks.
            int saved = dup(fd);
            using (var f = new FileStream(file, FileMode.Create))
            {
                // On Mono under Unix the handle is the file descriptor, so everything written to
                // fd goes into the file until it is restored.
                dup2((int)f.SafeFileHandle.DangerousGetHandle(), fd);
                try { action(); }
                finally { dup2(saved, fd); close(saved); }
            }
            // The file is read only after the stream is closed, and it is deleted even when the
            // read fails.
            try { return File.ReadAllText(file); }
            finally { File.Delete(file); }
        }
    }
}
