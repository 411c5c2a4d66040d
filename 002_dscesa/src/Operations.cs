/*
 * Defines the command objects the program runs. Each subclass of Operation keeps its arguments in
 * m_objects and does its work in Execute. Browse prints servers, databases, mailboxes, folders,
 * requests or time zones chosen by keyword, and TimeOut reuses it to print timeout settings.
 * MailboxRestore restores either items parsed by an MslFileParser or a list of mailbox names.
 * Check prepares the AD account and Windows features a granularity level needs, MailboxOperation
 * counts mailboxes or removes their emails, and DumpOperation dumps databases or storage groups.
 * Most Execute methods wrap any failure in a plain Exception whose message gets a class-name
 * prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;  
using System.Collections.ObjectModel;
using System.Linq;

namespace ZalteTra
{
    /// <summary>
    /// Base of every command: a caller builds a subclass and calls Execute, which reads the
    /// arguments stored by the constructor.
    /// </summary>
    public abstract class Operation
    {
        /// <summary>
        /// The command's arguments. A single constructor argument is wrapped in a one-element
        /// array, an array is stored as given, and subclasses pass a null array when they take no
        /// arguments.
        /// </summary>
        protected Object[] m_objects;

        public abstract void Execute();

        public Operation(object strObject)
        {
            m_objects = new Object[1]; 
            m_objects[0] = strObject;
        }
        public Operation(object[] arrObjects)
        {
            m_objects = arrObjects;
        }
    }

    public class Browse : Operation
    {
        /// <summary>
        /// Selects which database property PrintDatabases filters on: Mounted for REGULAR, Healthy
        /// for REPLICA and Recovery for RECOVERY.
        /// </summary>
        public enum DB_BROWSE_TYPE : int
        {
            REGULAR = 0,
            REPLICA,
            RECOVERY,
        }; 

        // Empty one
        public Browse()
            : base((Object[])null)
        {
            try
            {
                Initialize();
            }
            catch (Exception ex)
            {
                // Only the message of the inner exception survives, with this prefix added.
                throw new Exception("MailboxBrowse::MailboxBrowse() " + ex.Message);
            }
        }
        // Constructor
        public Browse(string strMailbox)
            : base(strMailbox)
        {
            try
            {
                Initialize();
            }
            catch (Exception ex)
            {
                throw new Exception("MailboxBrowse::MailboxBrowse() " + ex.Message);
            }
        }

        /// <summary>
        /// This constructor skips Initialize; since Initialize has no body, the result matches the
        /// other constructors.
        /// </summary>
        public Browse(string[] arrObjects)
            : base(arrObjects)
        {
        }

        protected void Initialize()
        {
        }
        // Execute mailbox browse operation
        public override void Execute()
        {
            try
            {
                PrintOut();
            }
            catch (Exception ex)
            {
                throw new Exception("MailboxBrowse::Exucate() " + ex.Message);
            }
        }
        // Return string which represent within mailbox store objects
        public void PrintOut()
        {
            // Each argument is either a keyword, compared in lower case, or a mailbox name whose
            // items are listed. Several arguments are handled in order; for example {"Servers",
            // "databases"} prints the servers and then the mounted databases.
            foreach (String str in m_objects)
            {
                switch (str.ToLower())
                {
                    case "recoverydatabases"    : PrintDatabases(DB_BROWSE_TYPE.RECOVERY);
                                                    break;
                    case "replicas"             : PrintDatabases(DB_BROWSE_TYPE.REPLICA);
                                                    break;
                    case "publicfolders"        : PrintPublicFolders();
                                                    break;
                    case "databases"            : PrintDatabases(DB_BROWSE_TYPE.REGULAR);
                                                    break;
                    case "servers"              : PrintServers();
                                                    break;
                    case "mailboxes"            : Print();
                                                    break;
                    case "requests"             : PrintRequests();
                                                    break;
                    case "timezone"             : PrintTimeZones();
                                                    break;
                    case "folders"              : PrintFolders();
                                                    break;
                    case "all"                  : PrintAll();
                                                    break;
                    default                     : Print(str);
                                                    break;
                }
            }
        }

        /// <summary>
        /// Lists every item of one mailbox sorted by path, labelled folder or email, and passes
        /// bOnlyFolders to the web service. A null result only writes an error and returns, without
        /// throwing.
        /// </summary>
        public void Print(string strMailbox, bool bOnlyFolders = false)
        {
            ItemCollection retColl = ExchangeWebService.GetObject().GetItems(strMailbox, bOnlyFolders);
            if (retColl == null)
            {
                Console.Error.WriteLine("Print: Failed to get store of the mailbox " + strMailbox);
               return;
            }
            foreach (ItemBase item in retColl.SortByPath())
            {
                if (item.Type == EType.E_FOLDER)
                    Console.WriteLine("folder <{0}/{1}>", strMailbox, item.Path);
                else
                    Console.WriteLine("email <{0}/{1}>", strMailbox, item.Path);
            }
        }

        public void PrintDatabases(DB_BROWSE_TYPE type)
        {
            // From Exchange 2010 on, databases come from the management shell, and the flag asks
            // for recovery databases. Older servers list storage groups instead and ignore the
            // requested type.
            if (ServerManager.GetServer().GetVersion() >= ExchangeServer.Version.Exchange2010)
            {
               foreach (ItemBase dbase in ExchangeManagementShell.Create(false).GetMailboxDatabaseStatus(type == DB_BROWSE_TYPE.RECOVERY))
               {
                    if (type == DB_BROWSE_TYPE.REPLICA)
                    {
                        // The cast assumes every item returned by GetMailboxDatabaseStatus is a
                        // Database; any other item type would throw InvalidCastException here.
                        if (((Database)dbase).Healthy)
                            Console.WriteLine("Mailbox Database <{0}>", dbase.Path);
                    }
                    else if (type == DB_BROWSE_TYPE.RECOVERY)
                    {
                        if (((Database)dbase).Recovery)
                            Console.WriteLine("Mailbox Database <{0}>", dbase.Path);
                    }
                    else if (((Database)dbase).Mounted)
                    {
                        Console.WriteLine("Mailbox Database <{0}>", dbase.Path);
                    }
                }

                // Public folder databases are printed after the mailbox databases whatever type
                // was requested, prefixed with the server name.
                ItemCollection coll = ExchangeManagementShell.Create(false).GetPublicFolderDatabase();
                foreach (ItemBase dbase in coll)
                {
                   Console.WriteLine("Mailbox Database <{0}/{1}>", ServerManager.GetServer().Name, dbase.Name);
                }
            }
            else
            {
                ItemCollection c = ExchangeManagementShell.Create(false).GetStorageGroups();
                foreach (ItemBase dbase in c)
                {
                    Console.WriteLine("Mailbox Database <{0}/{1}>", ServerManager.GetServer().Name, dbase.Name);
                }
            }

            Console.WriteLine();
        }
        public void PrintServers()
        {
            // method supported independed on environment using powersehll
            System.Collections.Specialized.StringCollection serverlist = ExchangeManagementShell.Create(true).GetMailboxServers();
            // Each server name is printed on its own line, followed by a blank line after the
            // list.
            foreach (string srvname in serverlist)
            {
                Console.WriteLine("Mailbox Server <{0}>", srvname);
            }

            Console.WriteLine();
        }

        public void PrintRequests()
        {
            foreach (Request req in ExchangeManagementShell.Create(true).GetRestoreRequests(""))
            {
                // Each restore request is printed with its name and the text of its status value.
                Console.WriteLine("Mailbox restore request <{0}>. Status: {1}", req.Name, req.RequestStatus.ToString());
            }
            Console.WriteLine();
        }
        /// <summary>
        /// Prints every item of every mailbox. PrintFolders below differs only by asking for
        /// folders alone.
        /// </summary>
        public void PrintAll()
        {
            foreach (Mailbox mailbox in ExchangeManagementShell.Create(true).GetMailboxes())
            {
                this.Print(mailbox.SmtpAddress, false);
            }
            Console.WriteLine();
        }
        public void PrintPublicFolders()
        {
            // A null result writes an error and returns, the same as Print for a single mailbox.
            ItemCollection retColl = ExchangeWebService.GetObject().GetPublicFolders();
            if (retColl == null)
            {
                Console.Error.WriteLine("Print: Failed to get store of the mailbox ");
                return;
            }
            foreach (ItemBase item in retColl.SortByPath())
            {
                // Public folder items are labelled with the name of their EType rather than folder
                // or email.
                Console.WriteLine("{0} <{1}>", item.Type.ToString(), item.Path);
            }
        }
        public void PrintFolders()
        {
            foreach (Mailbox mailbox in ExchangeManagementShell.Create(true).GetMailboxes())
            {
                this.Print(mailbox.SmtpAddress, true);
            }
            Console.WriteLine();    
        }

        public void PrintTimeZones()
        {
            ReadOnlyCollection<System.TimeZoneInfo> coll = System.TimeZoneInfo.GetSystemTimeZones();
            foreach (System.TimeZoneInfo info in coll)
            {
                // Each system time zone is printed as display name, id and base UTC offset,
                // separated by " | ".
                Console.WriteLine(info.DisplayName + " | " + info.Id + " | " + info.BaseUtcOffset.ToString());
            }
        }
        /// <summary>
        /// The parameterless overload only lists mailbox SMTP addresses; the "mailboxes" keyword
        /// uses it.
        /// </summary>
        public void Print()
        {
            foreach (Mailbox mailbox in ExchangeManagementShell.Create(true).GetMailboxes())
            {
                Console.WriteLine("Mailbox <{0}>", mailbox.SmtpAddress);
            }
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Uses Browse's parameterless constructor, so m_objects is null. Execute is overridden and
    /// never reaches PrintOut.
    /// </summary>
    public class TimeOut : Browse
    {
        public override void Execute()
        {
            try
            {
                ExchangeWebService exObjCtrl = ExchangeWebService.GetObject();
                int varTimeout = IniFileManager.GetTimeout();

                // All three timeouts are in milliseconds and divided by 1000 with integer
                // division, so 1500 ms shows as 1 second. The first figure printed is the largest
                // of the three.
                int[] arrIntTouts = { ExchangeWebService.iEWSTimeout / 1000, 
                                    ExchangeWebService.iDefaultTimeOut / 1000, 
                                    varTimeout / 1000 };
                Console.WriteLine("Timeout: {0}(sec) (default EWS={1}, default sbc_es={2}, SBC_ES_TIMEOUT={3})",
                        arrIntTouts.Max(),
                        ExchangeWebService.iEWSTimeout / 1000,
                        ExchangeWebService.iDefaultTimeOut / 1000,
                        varTimeout / 1000); 
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                throw new Exception("TimeOut::Exucate(): " + ex.Message);
            }
        }
    }

    public class MailboxRestore : Operation
    {
        private ExchangeManagementShell m_exMgmtShell;
        private MslFileParser m_mslFilePerser;
        /// <summary>
        /// Relocation pattern passed to database restore requests and IMAP restores. It is empty
        /// unless the two-argument parser constructor sets it.
        /// </summary>
        private string m_strRelocPattern = "";

        public MailboxRestore()
            : base((Object[])null)
        {
            try
            {
                // Every constructor creates the shell immediately, so a shell failure surfaces
                // when the operation is built, not when it executes.
                m_exMgmtShell = ExchangeManagementShell.Create(true);
            }
            catch (Exception ex)
            {
                throw new Exception("MailboxRestore::MailboxRestore() " + ex.Message);
            }
        }
        public MailboxRestore(string mailbox)
            : base(mailbox)
        {
            try
            {
                m_exMgmtShell = ExchangeManagementShell.Create(true);
            }
            catch (Exception ex)
            {
                throw new Exception("MailboxRestore::MailboxRestore() " + ex.Message);
            }
        }
        /// <summary>
        /// Passes a null array so that Restore takes the parser branch.
        /// </summary>
        public MailboxRestore(MslFileParser mslFileParser) : base((Object[])null)
        {
            m_mslFilePerser = mslFileParser;
            try
            {
                m_exMgmtShell = ExchangeManagementShell.Create(true);
            }
            catch (Exception ex)
            {
                throw new Exception("MailboxRestore::MailboxRestore() " + ex.Message);
            }
        }

        /// <summary>
        /// Chains to the parser constructor, so the shell is created before the pattern is stored.
        /// </summary>
        public MailboxRestore(MslFileParser mslFileParser, string strRelocPattern) : this(mslFileParser)
        {
            m_strRelocPattern = strRelocPattern;
        }

        public override void Execute()
        {
            try
            {
                Restore();
            }
            catch (Exception ex)
            {
                throw new Exception("MailboxRestore::Exucate() " + ex.Message);
            }
        }

        // Restore mailboxes stored in the operation objects
        protected void Restore()
        {
            // Both counters are reported only after the loop, so a failing mailbox or email does
            // not stop the remaining items.
            int failedRestoreCnt = 0;
            int succRestoreCnt = 0;
            try
            {
                // The parser is used only when no names were given; with names present it is
                // ignored. With neither, nothing is restored and the success message reports 0
                // items.
                if ((m_mslFilePerser != null) && (m_objects == null))
                {
                    ItemCollection restColl = m_mslFilePerser.Parse();

                    if (restColl == null)
                            throw new Exception("Null-references item objects to being restore");

                    foreach (ItemBase serv_obj in restColl)
                    {
                        if (serv_obj.Type == EType.D_MAILBOX_DATABASE)
                        {
                            // Database items become restore requests under a fixed name and count
                            // as successes. Exceptions from this call are not caught per item and
                            // end the whole restore.
                            m_exMgmtShell.NewRestoreRequest(serv_obj as Database, "TEST_entry_db_mailbox_restore", m_strRelocPattern);
                        }
                        else if (serv_obj.Type == EType.M_MAILBOX)
                        {
                            // Only RestoreOperationException counts as a per-item failure. Any
                            // other exception leaves the loop and is rethrown with the Restore
                            // prefix.
                            try
                            {
                                m_exMgmtShell.RestoreMailbox(serv_obj as Mailbox, false);
                                Console.WriteLine("Mailbox [{0}] has been successful restored", serv_obj.Name);
                            }
                            catch (RestoreOperationException rex)
                            {
                                Console.Error.WriteLine(rex.Message);
                                failedRestoreCnt++;
                                continue;
                            }
                        }
                        else if (serv_obj.Type == EType.E_MAIL || serv_obj.Type == EType.E_FOLDER)
                        {
                            try
                            {
                                m_exMgmtShell.RestoreImap(serv_obj, m_strRelocPattern);
                                Console.WriteLine("Email [{0}] has been successful restored", serv_obj.Name);
                            }
                            catch (RestoreOperationException rex)
                            {
                                Console.Error.WriteLine(rex.Message);
                                failedRestoreCnt++;
                                continue;
                            }
                        }
                        else
                        {
                            // An item of any other type aborts the restore, including the
                            // remaining items.
                            throw new Exception("Unknown type of item to be restored");
                        }
                    }

                    // Example: 5 parsed items with 2 RestoreOperationExceptions give 3 successes,
                    // and then the failure exception below.
                    succRestoreCnt = restColl.Count - failedRestoreCnt;
                }
                else if (m_objects != null)
                {
                    // Names become Mailbox objects restored in one call, so every name counts as a
                    // success once the call returns.
                    Mailbox[] arrItem = new Mailbox[m_objects.Length];
                    for (int i = 0; i < m_objects.Length; i++)
                    {
                        arrItem[i] = new Mailbox(m_objects[i] as string);
                    }
                    m_exMgmtShell.RestoreMailboxes(arrItem);
                    succRestoreCnt = arrItem.Length;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("MailboxRestore::Restore(): " + ex.Message);
            }

            // This check runs outside the try, so its message lacks the Restore prefix but still
            // gets the Execute prefix.
            if (failedRestoreCnt > 0)
            {
                throw new Exception(String.Format("The restore operation is failed. Incorrect process [{0}] items", failedRestoreCnt));
            }
            else
            {
                Console.WriteLine("Restore MS Exchange [{0}] items is successful.", succRestoreCnt);
            }
        }
    }

    // The class check whether account which is about to be used, is available 
    // in case if does not exists, it will created and added to the group 'Administrator'
    public class Check : Operation
    {
        /// <summary>
        /// FOLDERS and ALL trigger the AD account steps, and MAILBOXES and ALL trigger the Windows
        /// feature checks. NONE triggers neither, except that the account steps also run on build
        /// 15 or later.
        /// </summary>
        public enum GranularityLevel
        {
            NONE = 0,    
            FOLDERS,      /* main subsystem for restoring */
            MAILBOXES,    /* alternativ */
            ALL
        }

        protected GranularityLevel m_eLevel;

        public Check(GranularityLevel eLevel) : base((Object[])null) 
        { 
            m_eLevel = eLevel;
        }

        public override void Execute()
        {
            // Validate in any case due to EWS usage for 2007 and 2010
            try
            {
                ExchangeManagementShell exMgmtShell = ExchangeManagementShell.Create(true);

                // The account is handled whenever the build major is 15 or more, regardless of
                // level, and for FOLDERS and ALL on any version.
                if ((exMgmtShell.GetVersion().iBuildMajor >= 15) || 
                        (((m_eLevel == GranularityLevel.ALL) || (m_eLevel == GranularityLevel.FOLDERS))))
                {
                    IEsConfiguration iconfig = ExchangeServerManager.GetConfiguration();

                    // The configured password is copied character by character into a
                    // SecureString.
                    char[] paswdChars = iconfig.Password.ToCharArray();
                    System.Security.SecureString secStrPasswd = new System.Security.SecureString();
                    for (int i = 0; i < paswdChars.Length; i++)
                    {
                        secStrPasswd.AppendChar(paswdChars[i]);
                    }

                    SbcEsTrace.WriteTrace("Validate the AD user: [{0}]", iconfig.SAMAccount);
                    ADUser user = new ADUser(iconfig.User, iconfig.SAMAccount);
                    // If the account does not validate, it is created with the configured password
                    // as a member of Organization_Management.
                    if (!user.Validate())
                    {
                        SbcEsTrace.WriteTrace("The AD user [{0}] is not available in the domain", iconfig.SAMAccount);
                        // try to create & authenticate under the 'Administrator' group
                        user.Create(iconfig.Password, (int)ADUser.Members.Organization_Management); 
                    }

                    // enable mailbox for the user
                    if (exMgmtShell.GetVersion().iBuildMajor >= 620)
                    {
                        // EnableMailbox is called only when iBuildMajor is at least 620, using the
                        // account's SAM name.
                        exMgmtShell.EnableMailbox(iconfig.SAMAccount);
                    }
                }

                // The feature checks apply only when the product major is above 8 and the level is
                // MAILBOXES or ALL.
                if (exMgmtShell.GetVersion().iProductMajor > 8)
                {
                    if ((m_eLevel == GranularityLevel.ALL) || (m_eLevel == GranularityLevel.MAILBOXES))
                    {
                        WindowFeatureManager wfm = WindowFeatureManager.GetObject();
                        // Feature id "47" is required on every Windows version, and id "321" only
                        // on version 6.1 or later. A missing feature throws
                        // WindowsFeatureMissingException, which the catch below turns into a plain
                        // Exception.
                        if (wfm.GetFeatures().FindById("47") == null)
                            throw new WindowsFeatureMissingException("The Windows feature [RPC over HTTP proxy] is not installed. Please install it and try again");
                        if ((Environment.OSVersion.Version >= new Version(6, 1)) && 
                            (wfm.GetFeatures().FindById("321") == null))
                            throw new WindowsFeatureMissingException("The Windows feature [WinRM IIS Ext] is not installed. Please install it and try again");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("MailboxRestore::Check() " + ex.Message);
            }
        }
    }

    // handle various mailbox commands 
    public class MailboxOperation : Operation
    {
        /// <summary>
        /// Execute handles only EMAIL_REMOVE and COUNT; any other value throws.
        /// </summary>
        public enum OperationType : int
        {
            UNKNOWN = 0,
            BROWSE,
            RESTORE,
            COUNT,
            EMAIL_REMOVE
        }
        protected OperationType m_enType;

        public MailboxOperation(OperationType eType) : base((Object[])null) 
        {
            m_enType = eType;
        }
        public MailboxOperation(OperationType eType, string strMailbox) : base(strMailbox) 
        {
            m_enType = eType;
        }
        public MailboxOperation(OperationType eType, string[] arrMailboxes) : base(arrMailboxes)
        {
            m_enType = eType;
        }

        public override void Execute()
        {
            if (m_enType == OperationType.EMAIL_REMOVE)
            {
                this.RemoveEmailMessages();
                return;
            }
            if (m_enType == OperationType.COUNT)
            {
                Boolean bLocal = false;
                // COUNT counts per local database only when the first argument equals "local"
                // exactly, compared case-sensitively. No arguments, or any other value, counts all
                // mailboxes through the shell.
                if ((m_objects != null) && (m_objects.Length > 0))
                    bLocal = (((m_objects[0] as string).Equals("local")));
               
                this.Count(bLocal);
                return;
            }

            throw new Exception("MailboxOperation::Exucate: Not supported operation");
        }

        protected void RemoveEmailMessages()
        {          
            // The full mailbox list is fetched once and used both to expand "all" and to find each
            // named mailbox.
            MailboxCollection coll = ExchangeManagementShell.Create(true).GetMailboxes() as MailboxCollection;
            // A single argument "all", in any case, is replaced by the SMTP addresses of every
            // mailbox. This overwrites m_objects for the rest of the call.
            if ((m_objects.Length == 1) && (((String)m_objects[0]).Equals("all", StringComparison.OrdinalIgnoreCase)))
            {
                // remove all messages for each mailbox
                m_objects = new String[coll.Count];
                int i = 0;
                foreach (Mailbox smb in coll)
                {
                    m_objects[i++] = smb.SmtpAddress;
                }
            }

            // iterate on set user mailboxes and remove mail items
            foreach (String strMbox in m_objects)
            {
                // Mailboxes are looked up by SMTP address; an unknown name is logged as a warning
                // and skipped instead of failing the operation.
                ItemBase smb = coll.FindBySmptAddress(strMbox);
                if (smb == null)
                {
                    SbcEsTrace.WriteWarning("Not found the specify user mailbox [{0}]. Skipping ...", strMbox);
                    continue;
                }

                Console.WriteLine("Processing mailbox [{0}] ...", smb.Name);
                foreach (ItemBase item in ((Mailbox)smb).GetItems())
                {
                    // Only Email items are removed; folders and other items from GetItems stay.
                    // Each removal result is printed, and a failed removal does not stop the loop.
                    if (item is Email)
                    {
                        if ((item as Email).Remove())
                            Console.WriteLine("Message [{0}] is removed successfully", item.Name);
                        else
                            Console.WriteLine("Message [{0}] is not removed", item.Name);
                    }
                }
            }
        }

        protected void Count(Boolean bLocal = false)
        {
            ItemCollection mailboxes = null;
            if (bLocal)
            {
                // Minimize problem with 2013 when this app. will run local
                foreach (ItemBase dbase in ServerManager.GetServer().GetDatabases())
                {
                    // Only mailbox databases of the local server are reported, one line each with
                    // the count of their mailboxes.
                    Database mdbase = dbase as Database;
                    if (mdbase.Type == EType.D_MAILBOX_DATABASE)
                    {
                        Console.WriteLine("Mailbox Database: [{0}]; User mailboxes count: [{1}]", mdbase.Name, mdbase.GetMailboxes().Count);
                    }
                }
            }
            else
            {
                mailboxes = ExchangeManagementShell.Create(true).GetMailboxes();
                // Without "local", the count covers every mailbox the shell returns, as one total.
                Console.WriteLine("User mailboxes count: [{0}]", mailboxes.Count);
            }

            Console.WriteLine();
        }
    }

    // dump EDB files for read-only consistency check inside operation
    public class DumpOperation : Operation
    {
        /// <summary>
        /// The EType is boxed into a one-element m_objects, which Execute unboxes.
        /// </summary>
        public DumpOperation(EType eObjType) : base(eObjType){}

        public override void Execute()
        {
            try
            {
                // just paranoia check validate instance object from the super class
                if (m_objects.Length != 1)
                    throw new Exception("Failed to handle more then one object type to be dumped");

                SbcEsTrace.WriteTrace("Starting to dump obejct ...");

                EType objType = (EType)m_objects[0];

                // just for exhance server 
                ExchangeServer srv = ServerManager.GetServer();
                if (srv == null)
                    throw new Exception("null-reference of the 'server' object");

                // dump database file first
                if ((objType == EType.D_MAILBOX_DATABASE) || (objType == EType.D_PUBLIC_FOLDER))
                {
                    // All databases of the server are fetched, and only those whose Type equals
                    // the requested one are dumped.
                    ItemCollection dataColl = srv.GetDatabases();
                    if (dataColl == null)
                        throw new Exception("null-reference of the 'databases' object");

                    foreach (Database dbase in dataColl)
                    {
                        if (dbase.Type == objType)
                            dbase.Dump();
                    }
                }
                else if (objType == EType.G_STORAGE_GROUP)
                {
                    // Storage groups are reached only through ExchangeServer07; any other server
                    // type is rejected before GetStorageGroups is called.
                    ExchangeServer07 obj2007 = srv as ExchangeServer07;
                    if (!(srv is ExchangeServer07))
                        throw new Exception("Failed to cast 'server' object to Exchange 2007");

                    ItemCollection grColl = obj2007.GetStorageGroups();
                    if (grColl == null)
                        throw new Exception("null-reference of the 'storagegroups' object");

                    foreach (ItemBase item in grColl)
                    {
                        (item as StorageGroup).Dump();
                    }
                }
                else
                    throw new Exception("Not supported object type for dumping");

            }
            catch (Exception ex)
            {
                // Any failure, including an unsupported type, is rethrown with this prefix and
                // only the inner message.
                throw new Exception(String.Format("DumpOperation::Exucate: {0}", ex.Message));
            }
        }
    }

}
