/*
 * Wraps an Exchange storage group as a COM-visible item, and supplies a static tracing and logging
 * helper that forwards messages to native entry points in vss.dll. StorageGroup asks
 * ExchangeManagementShell for its mailbox and public folder databases, creates databases and
 * removes itself. It also clears its log folder. Its COM-facing methods catch every exception and
 * hand it back through an out parameter instead of throwing. SbcEsTrace keeps one static trace
 * switch, shared by all instances and all callers of its static writers.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

using System.Diagnostics;


// Unmanaged layer for Exchange Storage Group
namespace ZalteTra
{
    // StorageGroup Class
    ///////////////////////////////////////////////////
    [Guid("16058B85-5C77-4322-9158-3304974B7A4F")]
    [ComVisible(true)]
    [ProgId("ZalteTra.StorageGroup")]
    public class StorageGroup : ItemBase, IStorageGroup
    {
        const string rcsid = "$Id: es_storagegroup.cs,v 1.3 2013/04/10 17:28:16 pribevan Exp $";

        // Constructors
        public StorageGroup(string strName)
        : base(EType.G_STORAGE_GROUP, strName) 
        {
            Initialize();
        }
        public StorageGroup(string strName, string strId)
        : base(EType.G_STORAGE_GROUP, strName, strId) 
        {
            Initialize();
        }
        public StorageGroup(string strName, string strId, bool bRecovery)
        : base(EType.G_STORAGE_GROUP, strName, strId)
        {
            m_bRecovery = bRecovery;
            Initialize();
        }

        protected void Initialize()
        {
            // Keeps only the last two segments of a slash- or backslash-separated name: "A\B/C"
            // becomes name "C" with path "B". A name with no separator leaves both fields
            // unchanged.
            string[] strAry = m_strName.Split(new []{'\\', '/'});
            if(strAry.Length > 1)
            {
                m_strName = strAry[strAry.Length-1];
                m_strPath = strAry[strAry.Length-2];
            }
        }

        // Implemention Details
        private ItemCollection m_databases = new ItemCollection();
        protected string m_strLogFolderPath = null;      // not relate to IHM
        protected bool m_bRecovery = false;              // not relate to IHM
        protected bool m_bCircularLogging = false;       // not relate to IHM

        // Databases
        public ItemCollection Databases
        {
            get {                
                // The collection is rebuilt from the shell on every read, so anything NewDatabase
                // added to m_databases is replaced by what the shell reports.
                m_databases =  ExchangeManagementShell.Create(true).GetMailboxDatabases(this);
                ItemCollection pbfcDBs = ExchangeManagementShell.Create(true).GetPublicFolderDatabase(this);
                // Public folder databases are appended after the mailbox databases, and only when
                // at least one exists.
                if(pbfcDBs.Count > 0) 
			{
                    m_databases = m_databases.Concat(pbfcDBs);
                }
                return m_databases; 
            }
        }

        // Recovery
        public bool Recovery
        {
            set { m_bRecovery = value; }
            get { return m_bRecovery; }
        }

        // LogFolderPath
        public string LogFolderPath
        {
            set { m_strLogFolderPath = value; }
            get { return m_strLogFolderPath; }
        }

        // IStorageGroup Interface
        /////////////////////////////////////////////
        // GetDatabases
        public void GetDatabases(out IItemCollection databases, out System.Runtime.InteropServices._Exception err)
        {
            // Both out values start null, so a caller sees either a collection or an error.
            databases = null; err = null;
            try
            {
                databases = Databases;
            }
            catch(Exception e)
            {
                err = new COMException("StorageGroup::GetDatabases:"+ e.Message);
            }
        }

        // NewDatabase
        public void NewDatabase(string strName, IItem pOriginal, out IItem pDatabase, out System.Runtime.InteropServices._Exception pEx)
        {
            pDatabase = null; pEx = null;
            try
            {
                // Builds the database name as "group/database" from the group's short name, for
                // example "SG1/DB2".
                string strFullName = string.Format("{0}/{1}", m_strName, strName);     
                pDatabase = new Database(strFullName);
                if(pOriginal != null)
                {
                    ((Database)pDatabase).OriginalDatabase = pOriginal.Id;                    
                }
                // Parent and original id are set before the shell call, so the database reaches
                // NewMailboxDatabase already carrying them.
                pDatabase.Parent = this;
                ExchangeManagementShell.Create(true).NewMailboxDatabase((Database)pDatabase);
                // Reached only if the shell call did not throw. On failure pDatabase still holds
                // the new object, pEx is set, and nothing is cached.
                m_databases.Add((ItemBase)pDatabase);
            }
            catch(Exception e)
            {
                pEx = new COMException("StorageGroup::NewDatabase:"+ e.Message);
            }
        }

        // Delete
        public bool Delete(out System.Runtime.InteropServices._Exception err)
        {
            err = null;
            try
            {
                // Success is reported only when the shell removal returns without an exception;
                // any failure yields false plus err.
                ExchangeManagementShell.Create(true).RemoveStorageGroup(this);
                return true;
            }
            catch(Exception e)
            {
                err = new COMException("StorageGroup::Delete:"+ e.Message);
            }
            return false;
        }

        // DeleteFiles
        public void DeleteFiles(out System.Runtime.InteropServices._Exception err)
        {
            err = null;
            try
            {
                // Deletes only files directly in the log folder; subfolders are left alone. A null
                // or missing folder makes GetFiles throw, which is reported through err.
                string[] files = Directory.GetFiles(m_strLogFolderPath);
                foreach (string file in files)
                {
                    // The first file that cannot be deleted ends the loop, so the files after it
                    // remain.
                    File.Delete(file);
                }   
            }
            catch(Exception e)
            {
                err = new COMException("IStorageGroup::DeleteFiles:"+ e.Message);
            }
        }

        // CircularLogging
        public bool CircularLogging
        {
           set{m_bCircularLogging = value;}
           get{return m_bCircularLogging;} 
        }

        // Dump 
        public override void Dump(int iDepth)
        {
            // The header is always written at depth 0; the object itself is dumped at the
            // requested depth.
            ObjectDumper.WriteToErr("------------- Storage Group -------------", 0);
            ObjectDumper.WriteToErr(this, iDepth); 
        }
    }

    // SbcEsTrace
    ////////////////////////////////////////////////////
    [Guid("B3108E51-4187-41f1-965C-E1554A9E4CDD")]
    [ComVisible(true)]
    [ProgId("ZalteTra.SbcEsTrace")]
    public class SbcEsTrace : ISbcEsTrace
    {
        /// <summary>
        /// Static, so SetTrace on any instance switches tracing for the whole process.
        /// </summary>
        public static bool s_bTrace = false;    

        /// <summary>
        /// ESTrace and ESInfo marshal their text as UTF-16, while ESWarning and ESError below
        /// marshal it as ANSI.
        /// </summary>
        [DllImport("vss.dll", CharSet = CharSet.Unicode, EntryPoint = "ESTrace")]
        private static extern void ESTrace(string strMessage);    

        [DllImport("vss.dll", CharSet = CharSet.Unicode, EntryPoint = "ESInfo")]
        private static extern void ESInfo(string strMessage);

        [DllImport("vss.dll", CharSet = CharSet.Ansi, EntryPoint = "ESWarning")]
        private static extern void ESWarning(string strMessage);

        [DllImport("vss.dll", CharSet = CharSet.Ansi, EntryPoint = "ESError")]
        private static extern void ESError(string strMessage, int iType);

        // SetEncoding  
        public void SetEncoding(StringUncoding enEncoding, out System.Runtime.InteropServices._Exception pEx)
        {
            pEx = null;
            try
            {
                // Values other than these four leave the console encoding as it was.
                if(enEncoding == StringUncoding.UTF32)
                {
                    Console.OutputEncoding = Encoding.UTF32;
                }
                else if(enEncoding == StringUncoding.UTF16)
                {
                    Console.OutputEncoding = Encoding.Unicode;
                }
                else if(enEncoding == StringUncoding.UTF8)
                {
                    Console.OutputEncoding = Encoding.UTF8;
                }
                else if(enEncoding == StringUncoding.ANSI)
                {
                    // Encoding.Default is the system's active ANSI code page on .NET Framework.
                    Console.OutputEncoding = Encoding.Default;
                }
            }
            catch(System.Exception ex)
            {
                // The original exception is returned unwrapped, unlike the StorageGroup methods,
                // which wrap the message in a COMException.
                pEx = ex;
            }
        }

        // SetTrace
        public void SetTrace(bool bAllowTrace)
        {
            s_bTrace = bAllowTrace;
        }

        // public static methods
        public static void WriteTrace(string strFormat, params object[] objs)
        {                                
            // The message is formatted even when tracing is off, so a bad format string throws to
            // the caller either way.
            string msg = string.Format(strFormat, objs);
            string strTrace = "{sbc_es.dll} " + msg;  
            if(s_bTrace)
            {
                ESTrace(strTrace);
            }
        }

        public static void WriteWarning(string strFormat, params object[] objs)
        {
            string msg = string.Format(strFormat, objs);
            ESWarning(msg);
        }

        /// <summary>
        /// Differs from WritePSError only in the type code passed to ESError, 2 here and 1 there.
        /// </summary>
        public static void WriteEWSError(string strFormat, params object[] objs)
        {
            string msg = string.Format(strFormat, objs);
            ESError(msg, 2);
        }

        public static void WritePSError(string strFormat, params object[] objs)
        {
            string msg = string.Format(strFormat, objs);
            ESError(msg, 1);
        }       

        public static void WriteExInfo(string strFormat, params object[] objs) 
        {
            string msg = string.Format(strFormat, objs);
            ESInfo(msg);                        
        }

        public static string TracePrefix
        {
            get
            {
                // Uses local time on a 24-hour clock, for example "2020-01-02 13:04:05: sbc-4000:
                // Trace:   {sbc_es.dll} ".
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": sbc-4000: Trace:   {sbc_es.dll} ";
            }
        }
    }
}
