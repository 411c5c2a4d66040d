/*
 * Thin wrappers that drive SQL Server Management Objects entirely through reflection, so this code
 * compiles without referencing the SMO assembly. Each wrapper holds the raw SMO object in
 * _instance and looks up properties and methods by name on every call; Instance hands that raw
 * object to other wrappers' constructors and Add calls. Constructors that build new SMO objects
 * resolve their types from the static Server._smo, so a Server must be constructed first.
 * Collections enumerate through InternalEnumerator, which wraps each raw element in the matching
 * wrapper type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;

namespace ZalteTra
{
    public class ServerConnection
    {
        /// <summary>
        /// Holds only the last value read or written; the SMO object stays the source of the value.
        /// </summary>
        private bool _bLoginSecure;
        private Object _instance;

        public ServerConnection(Object instance)
        {
            _instance = instance;
        }

        public bool LoginSecure
        {
            get
            {
                // Read fresh from SMO on every get; if the property is missing, GetProperty
                // returns null and this line throws NullReferenceException.
                PropertyInfo pi = _instance.GetType().GetProperty("LoginSecure");
                _bLoginSecure = (bool)pi.GetValue(_instance, null);
                return _bLoginSecure;
            }
            set
            {
                _bLoginSecure = value;
                // Writes through to the SMO connection; SQLServer.Initialize sets this before
                // calling Connect.
                _instance.GetType().GetProperty("LoginSecure").SetValue(_instance, value, null);
            }
        }

        public void Connect()
        {
            // Exceptions thrown inside SMO arrive wrapped in a TargetInvocationException, with the
            // original as InnerException.
            _instance.GetType().GetMethod("Connect").Invoke(_instance, new object[]{});
        }
    }

    /// <summary>
    /// Adapts a raw SMO enumerator by wrapping each element as T; T needs a public constructor
    /// taking a single object, which Activator.CreateInstance finds at runtime.
    /// </summary>
    public sealed class InternalEnumerator<T> : IEnumerator where T : class
    {
        private IEnumerator _instance;

        public InternalEnumerator(IEnumerator instance)
        {
            _instance = instance;
        }

        public object Current
        {
            get
            {
                // Builds a new wrapper on every read, so two reads of Current return distinct
                // objects around the same SMO element.
                return Activator.CreateInstance(typeof(T), new Object[] { _instance.Current });
            }
        }

        public bool MoveNext()
        {
            return _instance.MoveNext();
        }

        public void Reset()
        {
            _instance.Reset();
        }
    }

    public sealed class DatabaseCollection : SmoCollectionBase<Database>
    {
        public DatabaseCollection(Object instance)
            : base(instance)
        {
        }

        /// <summary>
        /// Finds the string overload of the indexer through its get_Item accessor, so lookup is by
        /// database name, as SQLServer.Remove uses it.
        /// </summary>
        public Database this[string name]
        {
            get
            {
                Type type = _instance.GetType();
                MethodInfo mi = type.GetMethod("get_Item", 
                        new Type[] { typeof(string) }
                    );
                Object o = mi.Invoke(_instance, new object[] { name });
                return new Database(o);
            }
        }
    }

    public class Database : NamedSmoObject
	{
        /// <summary>
        /// Creates a new SMO Database bound to the given server's SMO object. Passing null to the
        /// base and assigning _instance afterwards lets this constructor resolve the type from
        /// Server._smo, which must already be loaded.
        /// </summary>
        public Database(Server server, string name)
        : base(null)
        {
            Type type = Server._smo.GetType("Microsoft.SqlServer.Management.Smo.Database");
            // Matches the constructor on the runtime type of the server's instance plus string; if
            // none matches, ci is null and the next line throws.
            ConstructorInfo ci = type.GetConstructor(new Type[] { server.Instance.GetType(), typeof(string) });
            _instance = ci.Invoke(new Object[] { server.Instance, name });
        }

        public Database(Object instance)
            : base(instance)
        {
        }

        public Guid DatabaseGuid
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("DatabaseGuid");
                return (Guid)pi.GetValue(_instance, null);
            }
        }

        public int ActiveConnections
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("ActiveConnections");
                return (int)pi.GetValue(_instance, null);
            }
        }

        public TableCollection Tables
        {
            get
            {
                // Each access wraps the SMO collection returned at that moment; nothing is cached
                // in the wrapper.
                PropertyInfo pi = _instance.GetType().GetProperty("Tables");
                return new TableCollection(pi.GetValue(_instance, null));
            }
        }

        public DatabaseStatus Status
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("Status");
                // The boxed SMO value is cast straight to DatabaseStatus, which relies on
                // DatabaseStatus using the same numeric values as SMO.
                return (DatabaseStatus)pi.GetValue(_instance, null);
            }
        }

        public LogFileCollection LogFiles
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("LogFiles");
                return new LogFileCollection(pi.GetValue(_instance, null));
            }
        }

        public FileGroupCollection FileGroups
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("FileGroups");
                return new FileGroupCollection(pi.GetValue(_instance, null));
            }
        }
    }

    /// <summary>
    /// Base for reflection-backed collections; enumeration yields T wrappers rather than raw SMO
    /// objects.
    /// </summary>
    public abstract class SmoCollectionBase<T> : IEnumerable where T : class
    {
        protected Object _instance;

        /// <summary>
        /// Leaves _instance null; calling GetEnumerator on such a collection throws
        /// NullReferenceException.
        /// </summary>
        public SmoCollectionBase()
        {
        }

        public SmoCollectionBase(Object instance)
        {
            _instance = instance;
        }

        public IEnumerator GetEnumerator()
        {
            MethodInfo mi = _instance.GetType().GetMethod("GetEnumerator");
            Object obj = mi.Invoke(_instance, new object[] { });
            // If the SMO result is not an IEnumerator, the as-cast yields null and the first
            // MoveNext throws.
            return new InternalEnumerator<T>(obj as IEnumerator);
        }
    }

    public class Table : NamedSmoObject
    {
        public Table(Object instance)
            : base(instance)
        {
        }
    }

    public sealed class TableCollection : SmoCollectionBase<Table>
    {
        public TableCollection(Object instance)
            : base(instance)
        {
        }

        /// <summary>
        /// Asks the SMO collection, through its Contains(string) overload, whether a member with
        /// this name exists.
        /// </summary>
        public bool Contains(string name)
        {
            MethodInfo mi = _instance.GetType().GetMethod("Contains",
                    new Type[] { typeof(string) }
                );
            return (bool)mi.Invoke(_instance, new Object[] { name });
        }
    }

    public class FileGroupCollection : SmoCollectionBase<FileGroup>
    {
        public FileGroupCollection(Object instance)
            : base(instance)
        {
        }

        public bool Contains(string name)
        {
            MethodInfo mi = _instance.GetType().GetMethod("Contains",
                    new Type[] { typeof(string) }
            );
            return (bool)mi.Invoke(_instance, new Object[] { name });
        }

        public FileGroup this[string name]
        {
            get { return null; }
        }

        /// <summary>
        /// Passes the wrapped SMO object, not the wrapper, to SMO's Add. Looking up Add by name
        /// alone throws AmbiguousMatchException if the SMO type exposes more than one public Add.
        /// </summary>
        public void Add( FileGroup fgNew )
        {
            MethodInfo mi = _instance.GetType().GetMethod("Add");
            mi.Invoke(_instance, new Object[] { fgNew.Instance });
        }
    }

    public class LogFileCollection : SmoCollectionBase<LogFile>
    {
        public LogFileCollection(Object instance)
            : base(instance)
        {
        }

        /// <summary>
        /// Same pattern as FileGroupCollection.Add: unwraps the argument and calls the public Add
        /// found by name.
        /// </summary>
        public void Add( LogFile lfNew )
        {
            MethodInfo mi = _instance.GetType().GetMethod("Add");
            mi.Invoke( _instance, new Object[] { lfNew.Instance });
        }
    }

    public class DataFileCollection : SmoCollectionBase<DataFile>
    {
        public DataFileCollection(Object instance)
            : base(instance)
        {
        }

        /// <summary>
        /// Unwraps the DataFile and hands its SMO object to the collection's Add, as
        /// SQLServer.NewDatabase does for each copied data file.
        /// </summary>
        public void Add(DataFile dfNew)
        {
            MethodInfo mi = _instance.GetType().GetMethod("Add");
            mi.Invoke(_instance, new Object[] { dfNew.Instance });
        }
    }

    /// <summary>
    /// Root of the wrappers: holds the raw SMO object and reads Name from it by reflection on each
    /// access.
    /// </summary>
    public class NamedSmoObject
    {
        protected Object _instance;

        public NamedSmoObject(Object instance)
        {
            _instance = instance;
        }

        public string Name
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("Name");
                return (string)pi.GetValue(_instance, null);
            }
        }

        public Object Instance
        {
            get
            {
                // Raw SMO object, passed back into SMO constructors and Add calls by other
                // wrappers.
                return _instance;
            }
        }
    }

    public class DatabaseFile : NamedSmoObject
    {
        /// <summary>
        /// Leaves _instance null for subclasses that assign it after building the SMO object
        /// themselves.
        /// </summary>
        public DatabaseFile()
            : base(null)
        {
        }

        public DatabaseFile(Object instance)
            : base(instance)
        {
        }

        public string FileName
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("FileName");
                return (string)pi.GetValue(_instance, null);
            }
        }
    }

    public class DataFile : DatabaseFile
    {
        public DataFile(Object instance)
            : base(instance)
        {
        }

        /// <summary>
        /// Implicitly runs DatabaseFile(), so _instance starts null, then builds an SMO DataFile
        /// inside the file group with the given logical name and physical path. Requires
        /// Server._smo to be loaded.
        /// </summary>
        public DataFile(FileGroup fg, string logicalName, string strFilePath)
        {
            Type type = Server._smo.GetType("Microsoft.SqlServer.Management.Smo.DataFile");
            ConstructorInfo ci = type.GetConstructor(new Type[] { fg.Instance.GetType(),
                    typeof(string), typeof(string) }
                );
            _instance = ci.Invoke(new Object[] { fg.Instance, logicalName, strFilePath });
        }
    }

    public class FileGroup : NamedSmoObject
    {
        public FileGroup(Object instance)
            : base(instance)
        {
        }

        /// <summary>
        /// Builds a new SMO FileGroup attached to the database's SMO object; it still has to be
        /// added to the database's FileGroups, as SQLServer.NewDatabase does.
        /// </summary>
        public FileGroup(Database database, string name) : base(null)
        {
            Type type = Server._smo.GetType("Microsoft.SqlServer.Management.Smo.FileGroup");
            ConstructorInfo ci = type.GetConstructor(
                new Type[] { database.Instance.GetType(), typeof(string) });
            _instance = ci.Invoke(new Object[] { database.Instance, name });
        }

        public DataFileCollection Files
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("Files");
                return new DataFileCollection(pi.GetValue(_instance, null));
            }
        }

        public bool IsFileStream
        {
            get
            {
                PropertyInfo pi = _instance.GetType().GetProperty("IsFileStream");
                return (bool)pi.GetValue(_instance, null);
            }
        }
    }

    public class LogFile : DatabaseFile
    {
        public LogFile(Object instance)
            : base(instance)
        {
        }

        /// <summary>
        /// Builds an SMO LogFile for the database with a logical name and physical path; like
        /// DataFile, it starts from the parameterless base constructor and needs Server._smo.
        /// </summary>
        public LogFile(Database database, string name, string fileName)
        {
            Type type = Server._smo.GetType("Microsoft.SqlServer.Management.Smo.LogFile");
            ConstructorInfo ci = type.GetConstructor(new Type[] {database.Instance.GetType(),
                    typeof(string), typeof(string) }
                );
            _instance = ci.Invoke(new Object[] { database.Instance, name, fileName });
        }
    }
}
