// Stand-in data: the Exchange organisation that the Exchange Server stand-in (Windows PowerShell
// with the Exchange snap-in) and the Exchange Web Services stand-in read and change. It is kept
// in exchange.xml in the stand-ins' data folder ($ZALTETRA_DATA, else /var/lib/zaltetra).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ZalteTra.Stubs
{
    public class Organisation
    {
        public List<ExServer> Servers = new List<ExServer>();
        public List<ExStorageGroup> StorageGroups = new List<ExStorageGroup>();
        public List<ExDatabase> Databases = new List<ExDatabase>();
        public List<ExMailbox> Mailboxes = new List<ExMailbox>();
        public List<ExPermission> Permissions = new List<ExPermission>();
        public List<ExRestoreRequest> RestoreRequests = new List<ExRestoreRequest>();
        public StoreFolder PublicFolders = new StoreFolder { Name = "Public Folders" };
        public List<WindowsFeature> Features = new List<WindowsFeature>();

        public static string DataDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("ZALTETRA_DATA");
                return string.IsNullOrEmpty(dir) ? "/var/lib/zaltetra" : dir;
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(DataDir, "exchange.xml"); }
        }

        static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(Organisation));

        public static Organisation Load()
        {
            if (!File.Exists(FilePath))
            {
                throw new FileNotFoundException("The Exchange organisation data file is missing", FilePath);
            }
            using (Stream s = File.OpenRead(FilePath))
            {
                return (Organisation)s_serializer.Deserialize(s);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(DataDir);
            string tmp = FilePath + ".tmp";
            using (Stream s = File.Create(tmp))
            {
                s_serializer.Serialize(s, this);
            }
            File.Copy(tmp, FilePath, true);
            File.Delete(tmp);
        }
    }

    public class ExServer
    {
        public string Name, Domain, DistinguishedName, AdminDisplayVersion;
        public Guid Guid;
        public bool IsMailboxServer;
        public List<string> RedundantMachines = new List<string>();
    }

    public class ExStorageGroup
    {
        public string Name, Server, DistinguishedName, LogFolderPath;
        public Guid Guid;
        public bool Recovery, CircularLoggingEnabled;
    }

    public class ExDatabase
    {
        public string Name, Server, StorageGroup, DistinguishedName, OriginalDatabase, LogFolderPath, EdbFilePath;
        public Guid Guid;
        public bool PublicFolder, Recovery, Mounted, AllowFileRestore, CircularLoggingEnabled;
        public int CopyStatus;                                              // the numbers of CopyStatus.cs
        public List<MailboxContent> Contents = new List<MailboxContent>();  // a recovery database's own copy of its mailboxes
    }

    public class MailboxContent
    {
        public Guid MailboxGuid, OwnerADGuid;
        public string DisplayName, LegacyDN;
        public StoreFolder Root = new StoreFolder { Name = "Top of Information Store" };
    }

    public class ExMailbox
    {
        public Guid Guid, MailboxGuid;                                      // the AD object's and the store mailbox's
        public string Name, DisplayName, SamAccountName, PrimarySmtpAddress, LegacyExchangeDN, Database;
        public DateTime WhenCreated, WhenChanged;
        public bool IsArchive;
        public StoreFolder Root = new StoreFolder { Name = "Top of Information Store" };
    }

    public class ExPermission
    {
        public string Identity, User, AccessRights;                         // AccessRights as Exchange names them: "FullAccess, SendAs"
        public bool Deny;
    }

    public class ExRestoreRequest
    {
        public Guid RequestGuid;
        public string Name, BatchName, SourceDatabase, SourceStoreMailbox, TargetMailbox;
        public int Status;                                                  // the numbers of Exchange's RequestStatus
    }

    public class StoreFolder
    {
        public string Name;
        public List<StoreFolder> Folders = new List<StoreFolder>();
        public List<StoreItem> Items = new List<StoreItem>();
    }

    public class StoreItem
    {
        public string Id, Kind, Subject, ItemClass, From;                   // Kind: Email, Appointment, Contact, ContactGroup, Task
        public DateTime Created, Received;
    }

    public class WindowsFeature
    {
        public string Name;
        public int Id;
        public bool Installed;
    }
}
