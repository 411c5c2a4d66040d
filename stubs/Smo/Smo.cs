// Stand-in for SQL Server as reached through its management objects (SMO,
// Microsoft.SqlServer.Smo.dll, namespace Microsoft.SqlServer.Management.Smo): only the types and
// members that sqlmgr's SMO/*.cs reach by reflection. The instances and their databases are kept
// in sqlserver.xml in the stand-ins' data folder ($ZALTETRA_DATA, else /var/lib/zaltetra);
// attaching, killing processes and dropping change it. A database file's content is known only
// as a copy of one of the instance's database files with the same file name: attaching such
// copies makes a database with that database's tables and the files' groups and logical names.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using ZalteTra.Stubs;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server() : this(Environment.MachineName) { }

        public Server(string name)
        {
            Name = name;
            ConnectionContext = new ServerConnection(this);
        }

        public string Name { get; }
        public ServerConnection ConnectionContext { get; }
        /// <summary>
        /// Each read loads the data file anew and returns a fresh collection, so objects changed
        /// through it are never saved, whereas SMO keeps one collection per Server.
        /// </summary>
        public DatabaseCollection Databases => SqlServerData.Load().Find(Name).Databases;

        /// <summary>
        /// Killing processes here only sets the database's ActiveConnections to 0; a missing
        /// database fails with SQL Server's message, wrapped by Change.
        /// </summary>
        public void KillAllProcesses(string databaseName) =>
            Change("Kill all processes", i => Existing(i, databaseName, "Database '{0}' does not exist. Make sure that the name is entered correctly.").ActiveConnections = 0);

        public void KillDatabase(string database) =>
            Change("Kill database", i => i.Databases.Remove(Existing(i, database, "Cannot drop the database '{0}', because it does not exist or you do not have permission.")));

        public void AttachDatabase(string name, StringCollection files) => Change("Attach database", i =>
        {
            if (i.Databases[name] != null)
                throw new Exception($"Database '{name}' already exists. Choose a different database name.");
            var db = new Database(this, name) { DatabaseGuid = Guid.NewGuid() };
            foreach (string path in files)
            {
                if (i.Databases.Any(d => d.AllFiles.Any(f => f.FileName == path)))
                    throw new Exception($"Unable to open the physical file \"{path}\". Operating system error 32: \"32(The process cannot access the file because it is being used by another process.)\".");
                Func<DatabaseFile, bool> copied = f => Path.GetFileName(f.FileName) == Path.GetFileName(path);
                Database from = i.Databases.FirstOrDefault(d => d.AllFiles.Any(copied))
                    ?? throw new Exception($"Unable to open the physical file \"{path}\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
                DatabaseFile file = from.AllFiles.First(copied);
                db.Tables.AddRange(from.Tables.Except(db.Tables));
                if (file is LogFile) { db.LogFiles.Add(new LogFile(db, file.Name, path)); continue; }
                FileGroup group = from.FileGroups.First(g => g.Files.Contains((DataFile)file));
                FileGroup target = db.FileGroups.FirstOrDefault(g => g.Name == group.Name);
                if (target == null) db.FileGroups.Add(target = new FileGroup(db, group.Name) { IsFileStream = group.IsFileStream });
                target.Files.Add(new DataFile(target, file.Name, path));
            }
            i.Databases.Add(db);
        });

        static Database Existing(SqlInstance i, string name, string error) =>
            i.Databases[name] ?? throw new Exception(string.Format(error, name));

        // Loads the data file, makes a change on this instance and writes it back; a failing
        // change fails as SMO does, naming the operation.
        void Change(string operation, Action<SqlInstance> change)
        {
            SqlServerData data = SqlServerData.Load();
            SqlInstance instance = data.Find(Name);
            try { change(instance); }
            catch (Exception e) { throw new FailedOperationException($"{operation} failed for Server '{Name}'. ", e); }
            data.Save();
        }
    }

    public class FailedOperationException : Exception
    {
        public FailedOperationException(string message, Exception inner) : base(message, inner) { }
    }

    public enum DatabaseStatus
    {
        Normal = 1, Restoring = 2, RecoveryPending = 4, Recovering = 8, Suspect = 16, Offline = 32,
        Inaccessible = 62, Standby = 64, Shutdown = 128, EmergencyMode = 256, AutoClosed = 512
    }

    public class Database
    {
        public Database() { }
        /// <summary>
        /// The server argument is ignored and no parent is kept, unlike SMO, where the new object
        /// belongs to that server; FileGroup, DataFile and LogFile likewise ignore their owner
        /// argument.
        /// </summary>
        public Database(Server server, string name) { Name = name; }

        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute("Guid")] public Guid DatabaseGuid { get; set; }
        [XmlAttribute] public DatabaseStatus Status { get; set; } = DatabaseStatus.Normal;
        [XmlAttribute] public int ActiveConnections { get; set; }
        [XmlElement("Table")] public TableCollection Tables { get; } = new TableCollection();
        [XmlElement("FileGroup")] public FileGroupCollection FileGroups { get; } = new FileGroupCollection();
        [XmlElement("LogFile")] public LogFileCollection LogFiles { get; } = new LogFileCollection();

        internal IEnumerable<DatabaseFile> AllFiles => FileGroups.SelectMany(g => g.Files).Cast<DatabaseFile>().Concat(LogFiles);
    }

    public class DatabaseCollection : List<Database>
    {
        public Database this[string name] => Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class TableCollection : List<string> { }

    public class FileGroupCollection : List<FileGroup>
    {
        public bool Contains(string name) => Exists(g => g.Name == name);
    }

    public class FileGroup
    {
        public FileGroup() { }
        public FileGroup(Database database, string name) { Name = name; }

        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public bool IsFileStream { get; set; }
        [XmlElement("DataFile")] public DataFileCollection Files { get; } = new DataFileCollection();
    }

    public class DataFileCollection : List<DataFile> { }
    public class LogFileCollection : List<LogFile> { }

    public abstract class DatabaseFile
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string FileName { get; set; }
    }

    public class DataFile : DatabaseFile
    {
        public DataFile() { }
        public DataFile(FileGroup fileGroup, string name, string fileName) { Name = name; FileName = fileName; }
    }

    public class LogFile : DatabaseFile
    {
        public LogFile() { }
        public LogFile(Database database, string name, string fileName) { Name = name; FileName = fileName; }
    }
}

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        readonly Smo.Server m_server;

        public ServerConnection(Smo.Server server) { m_server = server; }

        public bool LoginSecure { get; set; } = true;

        /// <summary>
        /// Connect only checks that the instance is listed in the data file, failing as SMO does
        /// otherwise; LoginSecure is never read and no login is checked.
        /// </summary>
        public void Connect() => SqlServerData.Load().Find(m_server.Name);
    }

    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace ZalteTra.Stubs
{
    // The data file: SQL Server instances by name, each with its databases.
    [XmlRoot("SqlServer")]
    public class SqlServerData
    {
        [XmlElement("Instance")] public List<SqlInstance> Instances { get; } = new List<SqlInstance>();

        static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(SqlServerData));

        static string FilePath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("ZALTETRA_DATA");
                return Path.Combine(string.IsNullOrEmpty(dir) ? "/var/lib/zaltetra" : dir, "sqlserver.xml");
            }
        }

        public static SqlServerData Load()
        {
            if (!File.Exists(FilePath))
                throw new FileNotFoundException("The SQL Server data file is missing", FilePath);
            using (Stream s = File.OpenRead(FilePath))
                return (SqlServerData)s_serializer.Deserialize(s);
        }

        public void Save()
        {
            using (Stream s = File.Create(FilePath))
                s_serializer.Serialize(s, this);
        }

        // The instance named so; connecting to one that is not here fails as SMO does.
        public SqlInstance Find(string name) =>
            Instances.Find(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ConnectionFailureException($"Failed to connect to server {name}.", new Exception(
                "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: Named Pipes Provider, error: 40 - Could not open a connection to SQL Server)"));
    }

    public class SqlInstance
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlElement("Database")] public DatabaseCollection Databases { get; } = new DatabaseCollection();
    }
}
