// Example host of sbc_es's COM classes: does the backup client's (sbc.exe's) part of each job
// and no more, and prints what comes back. sbc_es's own messages go through vss.dll.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalteTra;

static class Program
{
    const string Usage = @"usage: sbc_es-example [-trace] -username <user> -password <password> -domain <domain>
                      <database> <msl file> [<relocation pattern>]
  SetTrace, SetEncoding; GetConfiguration, GetExchange, GetVersion; GetDatabases (Exchange 2010) or
  GetStorageGroups, the groups' GetDatabases and NewStorageGroup (Exchange 2007); GetMailboxes and
  Print of <database>; a new recovery database (2007: in the new storage group, for <database>):
  SetOverwrite, Mount; Restore of the msl file (with the relocation pattern); Dismount, Delete,
  DeleteFiles (2007: of the storage group too)";

    static int Main(string[] args)
    {
        var opt = new Dictionary<string, string>();
        var rest = new List<string>();
        bool trace = false;
        // -trace may appear anywhere. The three named options take the next word, but when one of
        // them is the last word it falls into rest as a positional word.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-trace")
                trace = true;
            else if (args[i] is "-username" or "-password" or "-domain" && i + 1 < args.Length)
                opt[args[i]] = args[++i];
            else
                rest.Add(args[i]);
        }
        // opt can hold only the three option keys, so a count of 3 means each one was given. Two
        // or three positional words must remain.
        if (opt.Count < 3 || rest.Count is < 2 or > 3)
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }
        // The relocation pattern is an empty string when it is omitted.
        string dbName = rest[0], mslFile = rest[1], pattern = rest.Count > 2 ? rest[2] : "";

        // ISbcEsTrace
        ISbcEsTrace sbcTrace = new SbcEsTrace();
        sbcTrace.SetTrace(trace);
        // An error here is printed but does not stop the run.
        sbcTrace.SetEncoding(StringUncoding.UTF8, out _Exception e);
        Report("SetEncoding", e);

        // IExchange: the configuration, then the local server
        IExchange exchange = new ExchangeServerManager();
        exchange.GetConfiguration(out IEsConfiguration config, out e);
        if (!Report("GetConfiguration", e))
            return 2;
        // User and SAMAccount both get the user name.
        config.User = config.SAMAccount = opt["-username"];
        config.Password = opt["-password"];
        config.Domain = opt["-domain"];
        // The web services URL points at this machine's own name.
        config.Url = $"https://{Environment.MachineName}/EWS/Exchange.asmx";
        exchange.GetExchange(out IExchangeServer server, out e);
        if (!Report("GetExchange", e))
            return 2;
        server.GetVersion(out int version);
        Console.WriteLine("server {0}, version {1}", ((IItem)server).Name, version);

        // The databases (Exchange 2007: those of each storage group)
        IDatabase db = null;
        IStorageGroup newGroup = null;
        IItem newItem;
        // 2007 servers are tested first. A server that implements neither interface leaves db null
        // and ends in the no-database branch.
        if (server is IExchangeServer07 server07)
        {
            server07.GetStorageGroups(out IItemCollection groups, out e);
            if (!Report("GetStorageGroups", e))
                return 2;
            List("storage groups", groups, item =>
            {
                var sg = (IStorageGroup)item;
                Console.WriteLine("    recovery {0}, circular logging {1}, logs {2}", sg.Recovery, sg.CircularLogging, sg.LogFolderPath);
                sg.GetDatabases(out IItemCollection dbs, out _Exception err);
                if (Report("GetDatabases", err))
                    db = ListDatabases(dbs, dbName) ?? db;
            });
            // The recovery group is created before the database has been checked, so the branch
            // below deletes it again when db is null.
            server07.NewStorageGroup("ExampleRSG", true, out newItem, out e);
            if (!Report("NewStorageGroup", e))
                return 2;
            newGroup = (IStorageGroup)newItem;
            Console.WriteLine("new storage group {0} {1}: recovery {2}, logs {3}", newItem.Name, newItem.Id, newGroup.Recovery, newGroup.LogFolderPath);
        }
        else if (server is IExchangeServer10 server10)
        {
            server10.GetDatabases(out IItemCollection dbs, out e);
            if (!Report("GetDatabases", e))
                return 2;
            db = ListDatabases(dbs, dbName);
        }
        if (db == null)
        {
            Console.WriteLine("no database {0}", dbName);
            if (newGroup != null)
            {
                // The group is cleaned up even on this early exit, but the exit code is 2 whatever
                // those calls return.
                Call("Delete (storage group)", newGroup.Delete(out e), e);
                newGroup.DeleteFiles(out e);
                Report("DeleteFiles (storage group)", e);
            }
            return 2;
        }

        // The chosen database's mailboxes and the print of its changed items
        db.GetMailboxes(out IItemCollection mailboxes, out e);
        if (Report("GetMailboxes", e))
            List("mailboxes of " + dbName, mailboxes);
        // Passes 0 as the since time and the current time, as a UTC file time, as the snap time.
        // null means no mailbox is excluded.
        db.Print(0, DateTime.UtcNow.ToFileTimeUtc(), null, out int processed, out int unprocessed, out e);
        Console.WriteLine("print: processed {0}, unprocessed {1}", processed, unprocessed);
        // Each later step is combined into ok with &=, which evaluates its right side even after a
        // failure. Cleanup therefore still runs when earlier steps fail.
        bool ok = Report("Print", e);

        // A new recovery database (Exchange 2007: in the new recovery storage group), the restore,
        // and away with them
        if (newGroup != null)
            newGroup.NewDatabase("ExampleRDB", (IItem)db, out newItem, out e);
        else
            ((IExchangeServer10)server).NewDatabase("ExampleRDB", true, out newItem, out e);
        ok &= Report("NewDatabase", e);
        // If NewDatabase failed, newItem is null, so mount and cleanup are skipped while the
        // restore below still runs.
        var rdb = newItem as IDatabase;
        if (rdb != null)
        {
            Console.WriteLine("new database {0} {1}", newItem.Name, newItem.Id);
            PrintDatabase(rdb);
            ok &= Call("SetOverwrite", rdb.SetOverwrite(out e), e);
            // Mount counts only if it returned true and the object then reads as mounted. Mounted
            // is read only after a true result.
            ok &= Call("Mount", rdb.Mount(out e), e) && rdb.Mounted;
        }
        server.Restore(mslFile, pattern, out e);
        ok &= Report("Restore", e);
        if (rdb != null)
        {
            // Dismount needs a true result and Mounted reading false again.
            ok &= Call("Dismount", rdb.Dismount(out e), e) && !rdb.Mounted;
            ok &= Call("Delete", rdb.Delete(out e), e);
            rdb.DeleteFiles(out e);
            ok &= Report("DeleteFiles", e);
        }
        if (newGroup != null)
        {
            ok &= Call("Delete (storage group)", newGroup.Delete(out e), e);
            newGroup.DeleteFiles(out e);
            ok &= Report("DeleteFiles (storage group)", e);
        }
        // Exit code 0 means every step from Print on succeeded. Usage errors return 1, and every
        // other failure returns 2.
        return ok ? 0 : 2;
    }

    static bool Call(string call, bool result, _Exception e)
    {
        Console.WriteLine("{0}: {1}", call, result);
        // Prints the result before any error. A call passes only with no error and a true result.
        return Report(call, e) && result;
    }

    // Lists a collection through GetCount and GetAt, each item with its details.
    static void List(string what, IItemCollection items, Action<IItem> details = null)
    {
        items.GetCount(out uint count);
        Console.WriteLine("{0}: {1}", what, count);
        // Comparing an int with a uint promotes both to long, so the loop covers any count.
        for (int i = 0; i < count; i++)
        {
            items.GetAt(i, out IItem item);
            Console.WriteLine("  {0}: {1} {2} ({3}, path {4})", i, item.Name, item.Id, item.Type, item.Path);
            // details runs after each item's line, so nested output appears under its item.
            details?.Invoke(item);
        }
    }

    // Lists the databases and finds the named one by FindByName, then again by FindById.
    static IDatabase ListDatabases(IItemCollection dbs, string name)
    {
        List("databases", dbs, item => PrintDatabase((IDatabase)item));
        dbs.FindByName(name, out IItem byName);
        if (byName == null)
            return null;
        // The id found by name is looked up again through FindById. A null byId prints as an empty
        // name.
        dbs.FindById(byName.Id, out IItem byId);
        Console.WriteLine("FindByName {0}: {1}; FindById {1}: {2}", name, byName.Id, byId?.Name);
        // Returns null when the item found is not an IDatabase.
        return byName as IDatabase;
    }

    static void PrintDatabase(IDatabase db)
    {
        Console.WriteLine("    mounted {0}, recovery {1}, replica {2}, circular logging {3}, original '{4}'",
            db.Mounted, db.Recovery, db.Replica, db.CircularLogging, db.OriginalDatabase);
        Console.WriteLine("    edb {0}, logs {1}", db.EdbFilePath, db.LogFolderPath);
    }

    // Prints a returned exception with its inner ones; true when there is none.
    static bool Report(string call, _Exception e)
    {
        if (e == null)
            return true;
        Console.Write("{0} failed:", call);
        // Walks the inner-exception chain and prints the messages outermost first on one line. The
        // cast needs e to be an Exception object.
        for (Exception x = (Exception)e; x != null; x = x.InnerException)
            Console.Write(" {0}", x.Message);
        Console.WriteLine();
        return false;
    }
}
