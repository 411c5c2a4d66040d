/*
 * Represents one mailbox database and exposes it to COM through IDatabase. Fields hold local flags
 * and paths. Every server-side action creates a new ExchangeManagementShell through Create(true)
 * and passes it this object. The COM-facing methods catch each exception and hand it back as a
 * COMException in an out parameter, and the bool ones also return false. Callers therefore test
 * the result and the error instead of catching anything. The mailbox list is cached until Refresh
 * is called.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

// Unmanaged layer for Exchange Database
namespace ZalteTra
{
    // Database Class
    ///////////////////////////////////////////////////
    [Guid("5D0A2E61-3C8B-4F7A-9E4D-6B1F2A8C9D30")]
    [ComVisible(true)]
    [ProgId("ZalteTra.Database")]
    public class Database : ItemBase, IDatabase
    {
        // Constructors
        public Database(string strName)
        : base(EType.D_MAILBOX_DATABASE, strName)
        {
            Initialize();
        }
        public Database(string strName, string strId, bool bRecovery)
        : base(EType.D_MAILBOX_DATABASE, strName, strId)
        {
            m_bRecovery = bRecovery;
            Initialize();
        }
        public Database(string strName, CopyStatus enStatus)
        : base(EType.D_MAILBOX_DATABASE, strName)
        {
            // Both flags come from one status value, so at most one of them becomes true. Any
            // status other than Mounted or Healthy leaves both false.
            m_bMounted = (enStatus == CopyStatus.Mounted);
            m_bHealthy = (enStatus == CopyStatus.Healthy);
            Initialize();
        }

        // The name comes as "server/name": the path keeps it whole
        protected void Initialize()
        {
            // Only the part after the last slash of either kind is kept, so "SRV1\DB1" becomes
            // "DB1". A name with no slash is left as it is.
            string[] strAry = m_strName.Split(new []{'\\', '/'});
            if(strAry.Length > 1)
            {
                m_strName = strAry[strAry.Length-1];
            }
        }

        // Implemention Details
        private ItemCollection m_mailboxes = null;
        protected bool m_bMounted = false;
        protected bool m_bHealthy = false;
        protected bool m_bRecovery = false;
        /// <summary>
        /// SetOverwrite sets this flag to true just before it pushes the database settings to the
        /// server.
        /// </summary>
        protected bool m_bAllowFileRestore = false;
        protected bool m_bCircularLogging = false;
        /// <summary>
        /// Defaults to an empty string, so splitting it, as FindRecoveryForDatabase does, works
        /// before any value is set.
        /// </summary>
        protected string m_strOriginalDatabase = string.Empty;
        protected string m_strLogFolderPath = string.Empty;
        protected string m_strEdbFilePath = string.Empty;

        public bool Mounted
        {
            set { m_bMounted = value; }
            get { return m_bMounted; }
        }

        public bool Healthy
        {
            set { m_bHealthy = value; }
            get { return m_bHealthy; }
        }

        public bool Replica
        {
            get { return m_bHealthy; }
        }

        public bool Recovery
        {
            set { m_bRecovery = value; }
            get { return m_bRecovery; }
        }

        public bool AllowFileRestore
        {
            set { m_bAllowFileRestore = value; }
            get { return m_bAllowFileRestore; }
        }

        public bool CircularLogging
        {
            set { m_bCircularLogging = value; }
            get { return m_bCircularLogging; }
        }

        public string OriginalDatabase
        {
            set { m_strOriginalDatabase = value; }
            get { return m_strOriginalDatabase; }
        }

        public string LogFolderPath
        {
            set { m_strLogFolderPath = value; }
            get { return m_strLogFolderPath; }
        }

        public string EdbFilePath
        {
            set { m_strEdbFilePath = value; }
            get { return m_strEdbFilePath; }
        }

        // Mailboxes
        public ItemCollection GetMailboxes()
        {
            // The first call queries the server, and later calls return the same collection until
            // Refresh. GetArchiveMailboxes and GetPublicFolders below are not cached and query the
            // server each time.
            if (m_mailboxes == null)
            {
                m_mailboxes = ExchangeManagementShell.Create(true).GetMailboxes(this);
            }
            return m_mailboxes;
        }

        public ItemCollection GetArchiveMailboxes()
        {
            return ExchangeManagementShell.Create(true).GetArchiveMailboxes(this);
        }

        public ItemCollection GetPublicFolders()
        {
            // Runs the same shell query as GetMailboxes, with the extra argument true, and the
            // result is not cached.
            return ExchangeManagementShell.Create(true).GetMailboxes(this, true);
        }

        public void Refresh()
        {
            // Only drops the cache. The next GetMailboxes call reads from the server again.
            m_mailboxes = null;
        }

        // IDatabase Interface
        /////////////////////////////////////////////
        public bool Mount(out System.Runtime.InteropServices._Exception err)
        {
            // err starts as null, so a true result comes with a null error. On failure, the
            // message is prefixed with the class and method name.
            err = null;
            try
            {
                ExchangeManagementShell.Create(true).MountDatabase(this);
                return true;
            }
            catch(Exception e)
            {
                err = new COMException("Database::Mount:"+ e.Message);
            }
            return false;
        }

        public bool Dismount(out System.Runtime.InteropServices._Exception err)
        {
            err = null;
            try
            {
                ExchangeManagementShell.Create(true).DismountDatabase(this);
                return true;
            }
            catch(Exception e)
            {
                err = new COMException("Database::Dismount:"+ e.Message);
            }
            return false;
        }

        // Move the files to the client's database and log folders
        public bool Move(out System.Runtime.InteropServices._Exception err)
        {
            err = null;
            try
            {
                ExchangeManagementShell.Create(true).MoveDatabasePath(this);
                return true;
            }
            catch(Exception e)
            {
                err = new COMException("Database::Move:"+ e.Message);
            }
            return false;
        }

        // Give the database its original name
        public bool Rename(out System.Runtime.InteropServices._Exception err)
        {
            err = null;
            try
            {
                // OriginalDatabase is passed as it stands, without the last-part splitting that
                // FindRecoveryForDatabase applies.
                ExchangeManagementShell.Create(true).RenameMailboxDatabase(this, m_strOriginalDatabase);
                return true;
            }
            catch(Exception e)
            {
                err = new COMException("Database::Rename:"+ e.Message);
            }
            return false;
        }

        public bool Delete(out System.Runtime.InteropServices._Exception err)
        {
            err = null;
            try
            {
                ExchangeManagementShell.Create(true).RemoveMailboxDatabase(this);
                return true;
            }
            catch(Exception e)
            {
                err = new COMException("Database::Delete:"+ e.Message);
            }
            return false;
        }

        public void GetMailboxes(out IItemCollection mailboxes, out System.Runtime.InteropServices._Exception err)
        {
            mailboxes = null; err = null;
            try
            {
                // Goes through the cached GetMailboxes, so COM callers see the same collection
                // until Refresh.
                mailboxes = GetMailboxes();
            }
            catch(Exception e)
            {
                err = new COMException("Database::GetMailboxes:"+ e.Message);
            }
        }

        public void DeleteFiles(out System.Runtime.InteropServices._Exception err)
        {
            err = null;
            try
            {
                // File.Exists returns false for an empty or missing path, so that case deletes
                // nothing.
                if (File.Exists(m_strEdbFilePath))
                {
                    File.Delete(m_strEdbFilePath);
                }
                // Exchange 2007 keeps the logs in the storage group's folder
                if (!string.IsNullOrEmpty(m_strLogFolderPath))
                {
                    // Only files directly in the folder are deleted, not subfolders. A missing
                    // folder makes GetFiles throw, which comes back as err. An error partway
                    // through leaves the earlier files already deleted.
                    foreach (string file in Directory.GetFiles(m_strLogFolderPath))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch(Exception e)
            {
                err = new COMException("IDatabase::DeleteFiles:"+ e.Message);
            }
        }

        public bool SetOverwrite(out System.Runtime.InteropServices._Exception err)
        {
            err = null;
            try
            {
                // The flag is set before the shell call so the pushed settings carry it. It stays
                // true even if the call then fails.
                m_bAllowFileRestore = true;
                ExchangeManagementShell.Create(true).SetMailboxDatabase(this);
                return true;
            }
            catch(Exception e)
            {
                err = new COMException("Database::SetOverwrite:"+ e.Message);
            }
            return false;
        }

        // Print each mailbox's changed items
        public void Print(long lSinceTime, long lSnapTime, string strExcludeMailbox,
            out int iProcessed, out int iUnProcessed, out System.Runtime.InteropServices._Exception err)
        {
            // The counts start at zero. A failure in one mailbox is logged as a warning and
            // counted as unprocessed. A failure while listing the mailboxes, or an item that is
            // not a Mailbox in the foreach cast, ends the loop. That error comes back as err, with
            // the counts reached so far.
            iProcessed = 0; iUnProcessed = 0; err = null;
            try
            {
                foreach (Mailbox mailbox in GetMailboxes())
                {
                    // The exclusion matches either the mailbox name or its SMTP address, ignoring
                    // case. Excluded mailboxes count as neither processed nor unprocessed.
                    if (!string.IsNullOrEmpty(strExcludeMailbox) &&
                        (strExcludeMailbox.Equals(mailbox.Name, StringComparison.OrdinalIgnoreCase) ||
                         strExcludeMailbox.Equals(mailbox.SmtpAddress, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    try
                    {
                        mailbox.Refresh();
                        mailbox.Print(lSinceTime, lSnapTime);
                        iProcessed++;
                    }
                    catch(Exception e)
                    {
                        SbcEsTrace.WriteWarning("Failed to print the mailbox [{0}]: {1}", mailbox.SmtpAddress, e.Message);
                        iUnProcessed++;
                    }
                }
            }
            catch(Exception e)
            {
                err = new COMException("Database::Print:"+ e.Message);
            }
        }
    }
}
