// Example host of sqlmgr's COM classes: does the backup client's (sbc.exe's) part of each job
// and no more, and prints what comes back. sqlmgr's own messages go through vss.dll.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZalteTra;

static class Program
{
    /// <summary>
    /// -trace is recognised only as the very first argument, and each command line shows the COM
    /// calls it exercises.
    /// </summary>
    const string Usage = @"usage: sqlmgr-example [-trace] <server> <command>
  databases                                         GetDatabases, GetMdfFiles, GetLdfFiles, IsSPContent
  new <original database> [<name>]                  NewDatabase, CommitChanges (attach)
  remove <database>                                 Remove
  restore <recovery db> <original db> <msl file>    OriginalDB, Restore
  print <database>                                  Print";

    /// <summary>
    /// Exit codes are 1 for a usage error, 2 for a failed call or an unknown database name, and 0
    /// for success.
    /// </summary>
    static int Main(string[] args)
    {
        // Counts the leading option so later indices shift: with "-trace srv databases", the
        // server is args[1] and the command is args[2].
        int a = 0;
        if (args.Length > 0 && args[0] == "-trace")
        {
            new SqlTrace().SetTrace(true);
            a++;
        }
        // At least the server and the command must follow the optional -trace.
        if (args.Length < a + 2)
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }
        // Calls hand back failures through an out _Exception instead of throwing, so each one is
        // checked by Report before its out values are used.
        new SQLManager().GetServer(args[a], out ISQLServer server, out _Exception e);
        if (!Report("GetServer", e))
            return 2;
        // The list is fetched for every command because each lookup by name searches it.
        server.GetDatabases(out SQLDatabaseCollection dbs, out e);
        if (!Report("GetDatabases", e))
            return 2;
        string[] rest = args.Skip(a + 2).ToArray();
        switch (args[a + 1])
        {
            // The when guards send a wrong number of extra arguments out of the switch to the
            // usage text below.
            case "databases" when rest.Length == 0:
                foreach (SQLDatabase db in dbs)
                    PrintDatabase(db);
                return 0;
            case "new" when rest.Length is 1 or 2:
                SQLDatabase original = Find(dbs, rest[0]);
                if (original == null)
                    return 2;
                // Without a second argument the name passed is null.
                server.NewDatabase(rest.Length > 1 ? rest[1] : null, original, out INamedGuidObject item, out e);
                if (!Report("NewDatabase", e))
                    return 2;
                PrintDatabase((SQLDatabase)item);
                server.CommitChanges((ISQLDatabase)item, out e);
                return Report("CommitChanges", e) ? 0 : 2;
            case "remove" when rest.Length == 1:
                SQLDatabase doomed = Find(dbs, rest[0]);
                if (doomed == null)
                    return 2;
                server.Remove(doomed, out e);
                return Report("Remove", e) ? 0 : 2;
            case "restore" when rest.Length == 3:
                SQLDatabase recovery = Find(dbs, rest[0]);
                if (recovery == null)
                    return 2;
                // OriginalDB is set on the recovery entry before Restore is called with the file.
                recovery.OriginalDB = rest[1];
                server.Restore(rest[2], out e);
                // Documents are listed before the Restore result is reported, so they print even
                // when Restore returned an exception.
                foreach (SQLDatabase db in dbs)
                    if (db.Documents != null)
                        foreach (SPDocument doc in db.Documents)
                            Console.WriteLine("document {0} for {1} (original {2})", doc.Id, db.Name, db.OriginalDB);
                return Report("Restore", e) ? 0 : 2;
            case "print" when rest.Length == 1:
                SQLDatabase printed = Find(dbs, rest[0]);
                if (printed == null)
                    return 2;
                // The counts are printed before Report, so they appear even when Print failed.
                printed.Print(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out int processed, out int unprocessed, out e);
                Console.WriteLine("processed {0}, unprocessed {1}", processed, unprocessed);
                return Report("Print", e) ? 0 : 2;
        }
        Console.Error.WriteLine(Usage);
        return 1;
    }

    static void PrintDatabase(SQLDatabase db)
    {
        // A failed IsSPContent is only reported; its returned value still picks the label.
        bool sp = db.IsSPContent(out _Exception e);
        Report("IsSPContent", e);
        Console.WriteLine("database {0} {1}{2}", db.Name, db.Id, sp ? " (SharePoint content)" : "");
        db.GetMdfFiles(out SQLFileCollection files, out e);
        if (Report("GetMdfFiles", e))
            foreach (SQLFile f in files)
                Console.WriteLine("  mdf {0} {1}", f.LogicalName, f.FilePath);
        db.GetLdfFiles(out files, out e);
        if (Report("GetLdfFiles", e))
            foreach (SQLFile f in files)
                Console.WriteLine("  ldf {0} {1}", f.LogicalName, f.FilePath);
    }

    static SQLDatabase Find(SQLDatabaseCollection dbs, string name)
    {
        // Names match without regard to case, and the first match wins.
        SQLDatabase db = dbs.Find(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (db == null)
            Console.WriteLine("no database {0} among GetDatabases", name);
        return db;
    }

    // Prints a returned exception with its inner ones; true when there is none.
    static bool Report(string call, _Exception e)
    {
        if (e == null)
            return true;
        Console.Write("{0} failed:", call);
        // Walks the InnerException chain, so an outer failure and each inner cause print on one
        // line. The cast assumes the returned object is an Exception.
        for (Exception x = (Exception)e; x != null; x = x.InnerException)
            Console.Write(" {0}", x.Message);
        Console.WriteLine();
        return false;
    }
}
