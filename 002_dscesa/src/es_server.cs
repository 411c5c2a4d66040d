/*
 * Models the local Exchange server for COM callers and chooses how databases are listed by server
 * version. ServerManager asks the management shell for the server object and keeps it in a static
 * field. ExchangeServer holds the name, domain and version, and its Restore runs a mailbox restore
 * from an msl file. ExchangeServer07 lists databases through storage groups. ExchangeServer10 and
 * its subclasses list them directly and add this server's copy health. COM methods report failures
 * through a COMException out parameter.
 */
using System;
using System.Runtime.InteropServices;

// Unmanaged layer for Exchange Server
namespace ZalteTra
{
    // The local Exchange server, found once
    public class ServerManager
    {
        private static ExchangeServer s_server = null;

        public static ExchangeServer GetServer()
        {
            if (s_server == null)
            {
                // The shell is queried only while the cached value is null, so a null result is
                // tried again on the next call.
                s_server = ExchangeManagementShell.Create(true).GetExchangeServer();
            }
            return s_server;
        }
    }

    // ExchangeServer Class
    ///////////////////////////////////////////////////
    [Guid("8E2B7C14-6A3D-4B59-A1F0-3D7E9C2B5A48")]
    [ComVisible(true)]
    [ProgId("ZalteTra.ExchangeServer")]
    public class ExchangeServer : ItemBase, IExchangeServer
    {
        public enum Version
        {
            /// <summary>
            /// Members are numbered 0 to 5 in order. Unknown is 0, so a default Version is Unknown.
            /// </summary>
            Unknown,
            Exchange2007_SP1,
            Exchange2010,
            Exchange2013,
            Exchange2016,
            Exchange2019
        }

        protected Version m_enVersion;
        protected string m_strDomain;

        public ExchangeServer(string strName, string strDomain, Version enVersion)
        : base(EType.EX_SERVER, strName)
        {
            m_strDomain = strDomain;
            m_enVersion = enVersion;
        }

        public Version GetVersion()
        {
            return m_enVersion;
        }

        public string Domain
        {
            get { return m_strDomain; }
        }

        // Mailbox and public folder databases
        public virtual ItemCollection GetDatabases()
        {
            ItemCollection databases = ExchangeManagementShell.Create(true).GetMailboxDatabases(this);
            // Mailbox databases come first, with the public folder database appended through
            // Concat. The value returned is whatever Concat gives back.
            return databases.Concat(ExchangeManagementShell.Create(true).GetPublicFolderDatabase(this));
        }

        // IExchangeServer Interface
        /////////////////////////////////////////////
        public void GetVersion(out int iVersion)
        {
            // Unlike GetVersion(), which returns the enum stored at construction, this asks the
            // shell on each call for the product major number.
            iVersion = ExchangeManagementShell.Create(true).GetVersion().iProductMajor;
        }

        public void Restore(string strMslFile, string strRelocPattern, out System.Runtime.InteropServices._Exception e)
        {
            e = null;
            try
            {
                // The msl file is parsed before the restore is built. A failure in parsing or in
                // the restore comes back as e, prefixed with the class and method name.
                new MailboxRestore(new MslFileParser(strMslFile), strRelocPattern).Execute();
            }
            catch(Exception ex)
            {
                e = new COMException("ExchangeServer::Restore:"+ ex.Message);
            }
        }
    }

    // Exchange Server 2007
    [Guid("2C6F1A93-8B4E-4D27-9F35-7A0E1B6C4D82")]
    [ComVisible(true)]
    public class ExchangeServer07 : ExchangeServer, IExchangeServer07
    {
        public ExchangeServer07(string strName, string strDomain)
        : base(strName, strDomain, Version.Exchange2007_SP1)
        {
        }

        public ItemCollection GetStorageGroups()
        {
            return ExchangeManagementShell.Create(true).GetStorageGroups(this);
        }

        // The databases of the storage groups
        public override ItemCollection GetDatabases()
        {
            // Starts from an empty DatabaseCollection rather than a plain ItemCollection.
            ItemCollection databases = new DatabaseCollection();
            foreach (StorageGroup storageGroup in GetStorageGroups())
            {
                databases.Concat(storageGroup.Databases);
            }
            return databases;
        }

        public void NewStorageGroup(string strName, bool bRecovery, out IItem pStorageGroup, out System.Runtime.InteropServices._Exception pEx)
        {
            pStorageGroup = null; pEx = null;
            try
            {
                // Parent and Recovery are set before the shell call receives the group.
                // pStorageGroup is set only after the call returns, so on failure it stays null.
                StorageGroup storageGroup = new StorageGroup(strName);
                storageGroup.Recovery = bRecovery;
                storageGroup.Parent = this;
                ExchangeManagementShell.Create(true).NewStorageGroup(storageGroup);
                pStorageGroup = storageGroup;
            }
            catch(Exception e)
            {
                pEx = new COMException("ExchangeServer07::NewStorageGroup:"+ e.Message);
            }
        }

        public void GetStorageGroups(out IItemCollection items, out System.Runtime.InteropServices._Exception pEx)
        {
            items = null; pEx = null;
            try
            {
                items = GetStorageGroups();
            }
            catch(Exception e)
            {
                pEx = new COMException("ExchangeServer07::GetStorageGroups:"+ e.Message);
            }
        }
    }

    // Exchange Server 2010 and later
    [Guid("4F8D2B61-0C7A-4E93-B5D8-1E6A3F9C7B24")]
    [ComVisible(true)]
    public class ExchangeServer10 : ExchangeServer, IExchangeServer10
    {
        public ExchangeServer10(string strName, string strDomain, Version enVersion)
        : base(strName, strDomain, enVersion)
        {
        }

        // The databases with this server's copy status, as -browse replicas reads it
        public override ItemCollection GetDatabases()
        {
            // Starts from the base listing and then lays this server's copy health over it.
            ItemCollection databases = base.GetDatabases();
            foreach (Database status in ExchangeManagementShell.Create(true).GetMailboxDatabaseStatus(false))
            {
                Database database = databases.FindByName(status.Name) as Database;
                // A status entry updates a database only when the names match and its path is this
                // server's name, a slash and the database name, ignoring case. On server "MBX1",
                // for example, "MBX1/DB1" updates DB1, but "MBX2/DB1" does not.
                if (database != null && status.Path.Equals(Name + "/" + status.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Only Healthy is copied. Databases with no matching status entry keep the
                    // Healthy value they had.
                    database.Healthy = status.Healthy;
                }
            }
            return databases;
        }

        public void GetDatabases(out IItemCollection items, out System.Runtime.InteropServices._Exception pEx)
        {
            items = null; pEx = null;
            try
            {
                items = GetDatabases();
            }
            catch(Exception e)
            {
                pEx = new COMException("ExchangeServer10::GetDatabases:"+ e.Message);
            }
        }

        public void NewDatabase(string strName, bool bRecovery, out IItem pDatabase, out System.Runtime.InteropServices._Exception pEx)
        {
            pDatabase = null; pEx = null;
            try
            {
                // Built from the name alone, so a "server/name" input is cut to its last part by
                // Initialize.
                Database database = new Database(strName);
                database.Recovery = bRecovery;
                // pDatabase is set only after the shell call returns, so on failure it stays null.
                ExchangeManagementShell.Create(true).NewMailboxDatabase(database);
                pDatabase = database;
            }
            catch(Exception e)
            {
                pEx = new COMException("ExchangeServer10::NewDatabase:"+ e.Message);
            }
        }
    }

    /// <summary>
    /// ExchangeServer13, 16 and 19 add no members. They inherit the 2010 behaviour, and the version
    /// is passed through unchanged.
    /// </summary>
    public class ExchangeServer13 : ExchangeServer10
    {
        public ExchangeServer13(string strName, string strDomain, Version enVersion)
        : base(strName, strDomain, enVersion)
        {
        }
    }

    public class ExchangeServer16 : ExchangeServer13
    {
        public ExchangeServer16(string strName, string strDomain, Version enVersion)
        : base(strName, strDomain, enVersion)
        {
        }
    }

    public class ExchangeServer19 : ExchangeServer16
    {
        public ExchangeServer19(string strName, string strDomain, Version enVersion)
        : base(strName, strDomain, enVersion)
        {
        }
    }
}
