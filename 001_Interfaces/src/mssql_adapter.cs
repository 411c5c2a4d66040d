using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Principal;


namespace ZalteTra
{
	public class SQLDatabase : ISQLDatabase, INamedGuidObject
	{	
		protected SPDocumentCollection m_spDocuments;
		protected Database m_database;
		protected string m_strOriginal;

        [DllImport("sbc.exe", EntryPoint = "GetGranularity")]
        private static extern int GetGranularity();

		/// <summary>
		/// Gets granularity of backup/restore.
		/// </summary>
		/// <returns>
		/// The granularity via external function. is returned.
		/// </returns>
        public int GetGranularityExternal()
        {
            try
            {
                return GetGranularity();
            }
            catch (Exception ex)
            {
                SqlTrace.WriteWarning(ex.Message);
            }
            // Any failure of the native call, such as a missing module or export, is logged and
            // reported as granularity 0.
            return 0;
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="ZalteTra.SQLDatabase"/> class.
		/// </summary>
		/// <param name="database">
		/// A <see cref="Database"/>
		/// </param>
		public SQLDatabase (Database database)
		{
			m_database = database;   
		}

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name
		{
			get { return m_database.Name; }
		}
		
		/// <summary>
		/// Gets the id.
		/// </summary>
		/// <value>
		/// The GUID id.
		/// </value>
		public System.Guid Id
		{
			get{ return m_database.DatabaseGuid; }
		}
		
		/// <summary>
		/// Gets or sets the documents.
		/// </summary>
		/// <value>
		/// The documents.
		/// </value>
		public SPDocumentCollection Documents
		{
			get { return m_spDocuments; }
			set { m_spDocuments = value; }
		}

		/// <summary>
		/// Gets the mdf files.
		/// </summary>
		/// <param name="files">
		/// A <see cref="SQLFileCollection"/>
		/// </param>
		/// <param name="e">
		/// A <see cref="Exception"/>
		/// </param>
		public void GetMdfFiles (out SQLFileCollection files, out _Exception e)
		{
			// Errors go back through the out parameter instead of being thrown, so COM callers
			// test e before using files.
			files = null; e = null;
			try { files = MdfFilePath; }
			catch (Exception ex) { e = ex; }
		}
		
		/// <summary>
		/// Gets ldf files.
		/// </summary>
		/// <param name="files">
		/// A <see cref="SQLFileCollection"/>
		/// </param>
		/// <param name="e">
		/// A <see cref="Exception"/>
		/// </param>
		public void GetLdfFiles (out SQLFileCollection files, out _Exception e)
		{
			files = null; e = null;
			try { files = LogFilePath; }
			catch (Exception ex) { e = ex; }
		}

		/// <summary>
		/// Gets or sets the original DB.
		/// </summary>
		/// <returns>
		/// The original DB.
		/// </returns>
		public string OriginalDB
		{
			get { return m_strOriginal; }
			set { m_strOriginal = value; }
		}

		/// <summary>
		/// Determines whether this instance is SP content.
		/// </summary>
		/// <returns>
		/// <c>true</c> if this instance is SP content; otherwise, <c>false</c>.
		/// </returns>
		/// <param name="e">
		/// A <see cref="Exception"/>
		/// </param>
		public bool IsSPContent (out _Exception e)
		{
			e = null;
			try { return IsSPContent(); }
			catch (Exception ex) { e = ex; }
			return false;
		}

		/// <summary>
		/// Prints the SharePoint documents of this database.
		/// </summary>
		/// <param name="lSinceTime">
		/// A <see cref="System.Int64"/>
		/// </param>
		/// <param name="lSnapTime">
		/// A <see cref="System.Int64"/>
		/// </param>
		/// <param name="iProcessed">
		/// A <see cref="System.Int32"/>
		/// </param>
		/// <param name="iUnProcessed">
		/// A <see cref="System.Int32"/>
		/// </param>
		/// <param name="err">
		/// A <see cref="_Exception"/>, set to a <see cref="COMException"/> when the operation cannot be performed.
		/// </param>
		public void Print (long lSinceTime, long lSnapTime, out int iProcessed, out int iUnProcessed, out _Exception err)
		{
			// Both counters are always returned as 0; any failure of Print() is returned as a
			// COMException prefixed with the method name, never thrown.
			iUnProcessed = 0;
			iProcessed = 0;
			err = null;
			try { Print(); }
			catch (Exception ex) { err = new COMException("SQLDatabase::Print: " + ex.Message); }
		}

		/// <summary>
		/// Restores the current document collection into original database.
		/// </summary>
		/// <exception cref='ArgumentException'>
		/// If the name of original database is empty.
		/// </exception>
		public void Restore()
		{
			// OriginalDB and Documents must both be set before Restore; Parse fills Documents for
			// databases whose OriginalDB matches the msl entries.
			if (string.IsNullOrEmpty(m_strOriginal))
				throw new ArgumentException("Original DB is null-referenced or empty", "m_strOriginal");
			string strQuery = string.Format(Properties.Resources.RESTORE_DOC_SQL, m_strOriginal);
			// CREATE PROCEDURE must start its own batch, so it is run through EXEC. The formatted
			// body sits inside a single-quoted literal and must not contain unescaped single
			// quotes. Dropping first lets every call recreate the procedure with the current
			// original database name.
			strQuery = string.Format("IF OBJECT_ID(N'proc_RestoreDoc') IS NOT NULL DROP PROCEDURE dbo.proc_RestoreDoc; EXEC('CREATE PROCEDURE dbo.proc_RestoreDoc(@DocId uniqueidentifier) AS BEGIN {0} END')", strQuery);
			
			// The procedure is created in this database, while the body refers to the original
			// database. The query object is shared, so this Catalog also applies to every later
			// caller.
			SQLQuery.GetObject().Catalog = m_database.Name;
			SQLQuery.GetObject().Execute(strQuery, false);
			
			// One parameter set is reused; the indexer overwrites @DocId on each pass, so each
			// call sends exactly one parameter. An empty collection leaves the procedure created
			// but never run.
			SQLProcudureParams pars = new SQLProcudureParams();
			foreach (SPDocument item in m_spDocuments)
			{	
				pars["@DocId"] = item.Id;
				SQLQuery.GetObject().Execute("dbo.proc_RestoreDoc", pars);
			}
		}

		/// <summary>
		/// Prints this instance.
		/// </summary>
		/// <exception cref='Exception'>
		/// Is thrown when an exception occurred.
		/// </exception>
		public void Print ()
		{
			SQLQuery query = SQLQuery.GetObject();
			query.Catalog = m_database.Name;

            // A failed native call yields 0 and is handled as granularity none; only values above
            // 1 continue past the second check.
            if (GetGranularityExternal() <= 0)
            {
                SqlTrace.WriteInfo("The SharePoint content is not retrieved due to granularity is set to 'none'");
                return;
            }

            if (GetGranularityExternal() <= 1)
            {
                SqlTrace.WriteInfo("The SharePoint sites is not retrieved 'cause it's not supported");
                return;
            }
			
			if (!IsSPContent()) 
			{
				SqlTrace.WriteInfo("Database [{0}] is not SharePoint content database", m_database.Name);
				return;
			}
			
			List <SPDatabaseInfo> pInfos = new List<SPDatabaseInfo>();
			string strSQL = "SELECT * FROM DatabaseInformation";
			query.Execute<SPDatabaseInfo>(strSQL, pInfos, typeof(SPDatabaseInfo));
			string strWebAppUrl = string.Empty;
			foreach (SPDatabaseInfo item in pInfos)
			{
				// Only the first row whose name contains "AlternateAccessMappingXml" is read, and
				// only the first IncomingUrl in it. When no such row exists, the URL stays empty
				// and document URLs below stay relative.
				if (item.Name.Contains("AlternateAccessMappingXml") == false)
					continue;
				
				XmlDocument pXML = new XmlDocument();
				pXML.LoadXml(item.Value);
				foreach (XmlNode node in pXML.SelectNodes("/AlternateDomains"))
				{
					XmlNode pUrlNode = node.SelectSingleNode("AlternateDomain");
					if (pUrlNode == null) 
						continue;
					strWebAppUrl = pUrlNode["IncomingUrl"].InnerText;
					break;
				}
				break;
			}
			
			List<SPSQLItem> pDocumentItems = new List<SPSQLItem>();
			strSQL = "SELECT Id, DirName, LeafName, Type FROM AllDocs WHERE Type=0";
			query.Execute<SPSQLItem>(strSQL, pDocumentItems, typeof(SPSQLItem));
			// List.Sort needs SPSQLItem to be comparable and throws InvalidOperationException
			// otherwise.
			pDocumentItems.Sort();
			
			Uri rootWeb = strWebAppUrl == string.Empty ? null : new Uri(strWebAppUrl);
			foreach (SPSQLItem item in pDocumentItems)
			{
				string strFullUrl = string.Format("{0}/{1}={2}",item.DirName, item.LeafName, item.Id.ToString());
				Uri uriDocumentUrl = rootWeb == null ? new Uri(strFullUrl, UriKind.Relative) : new Uri(rootWeb, strFullUrl);
				SqlTrace.WriteInfo("Processing document <{0}>", uriDocumentUrl.ToString());
			}
		}

		/// <summary>
		/// Determines whether this instance is SP content.
		/// </summary>
		/// <returns>
		/// <c>true</c> if this instance is SP content; otherwise, <c>false</c>.
		/// </returns>
		public bool IsSPContent()
		{
			// Both tables must exist for the database to count as content; a missing one returns
			// false at once.
			Array pGenericElements = new string[] { "AllDocs", "DatabaseInformation" };
			foreach (string item in pGenericElements)
			{
				if (!m_database.Tables.Contains(item))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Gets the file groups.
		/// </summary>
		/// <value>
		/// The file groups.
		/// </value>
		public SQLFileGroupCollection FileGroups
		{
			get { 
				// A new wrapper collection is built on each access.
				SQLFileGroupCollection groups = new SQLFileGroupCollection();
				foreach (FileGroup group in m_database.FileGroups)
					groups.Add(new SQLFileGroup(group));
				return groups;
			}
		}

		/// <summary>
		/// Gets the path of MDF file.
		/// </summary>
		/// <value>
		/// The path of MDF file.
		/// </value>
		public SQLFileCollection MdfFilePath
		{
			get { 
				SQLFileCollection list = new SQLFileCollection();
				// Collects every data file of every filegroup, so secondary data files appear
				// together with the primary one.
				foreach (FileGroup group in m_database.FileGroups)
				{
					foreach (DataFile file in group.Files)
					{
						list.Add(new SQLFile(file));
					}
				}
				return list;
			}
		}

		/// <summary>
		/// Gets the path of LDF file.
		/// </summary>
		/// <value>
		/// The path of LDF file.
		/// </value>
		public SQLFileCollection LogFilePath
		{
			get { 
				SQLFileCollection list = new SQLFileCollection();
				foreach (LogFile file in m_database.LogFiles)
				{
					list.Add(new SQLFile(file));
				}
				return list;
			}
		}
	}

	/// <summary>
	/// The COM class for a collection of SQL databases.
	/// </summary>
	[Guid("69080773-52DE-4E6B-99AC-C2CBF5E9F278")]
	[ComVisible(true)]
	[ProgId("ZalteTra.SQLDatabaseCollection")]
	public class SQLDatabaseCollection : List<SQLDatabase>
	{

	}

	/// <summary>
	/// Sql procudure parameters.
	/// </summary>
	public class SQLProcudureParams : Dictionary<string, object>
	{
	}

	/// <summary>
	/// The SQL error.
	/// </summary>
	class SQLError
	{
		/// <summary>
		/// Format the message from thrown Exception.
		/// </summary>
		/// <returns>
		/// returns formatted string value.
		/// </returns>
		/// <param name='e'>
		/// the occurred exception.
		/// </param>
		public static string FormatMessage (Exception e)
		{
			// Messages are joined without a separator: outer "A" with inner "B" gives "AB".
			if (e == null) return string.Empty;
			Exception eInner = e.InnerException;
			string strMsg = e.Message;
			while (eInner != null)
			{
				strMsg += eInner.Message;
				eInner = eInner.InnerException;
			}
			return strMsg;
		}
	}

	/// <summary>
	/// Implementation database file of Mircrosoft SQL Server.
	/// </summary>
	public class SQLFile : ISQLFile, INamedGuidObject
	{
		protected DatabaseFile m_dbFile;
		
		/// <summary>
		/// Gets the cvs identifier.
		/// </summary>
		/// <value>The cvs identifier.</value>
		public string CvsId
		{
			get { return "$Id: sql_file.cs,v 1.2 2013/11/25 12:44:16 pribevan Exp $"; }
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ZalteTra.SQLFile"/> class.
		/// </summary>
		/// <param name="dbFile">The database file.</param>
		public SQLFile (DatabaseFile dbFile)
		{ m_dbFile = dbFile; }

		/// <summary>
		/// Id of file. Always is empty.
		/// </summary>
		/// <returns>
		/// Guid id.
		/// </returns>
		public Guid Id
		{
			// Files have no GUID of their own; every instance reports Guid.Empty.
			get { return Guid.Empty; }
		}

		/// <summary>
		/// Gets the name of file.
		/// </summary>
		/// <returns>
		/// Name of file using Microsoft.SqlServer.SMO.
		/// </returns>
		public string Name
		{
			get { return LogicalName; }
		}
		
		/// <summary>
		/// Gets the logical name.
		/// </summary>
		/// <value>The logical name.</value>
		public string LogicalName
		{
			get {
				return m_dbFile.Name;
			}
		}
		
		/// <summary>
		/// Gets the full path of file.
		/// </summary>
		/// <value>The full path of file.</value>
		public string FilePath
		{
			get { 
				return m_dbFile.FileName;
			}
		}
	}

	/// <summary>
	/// The COM class for a collection of files.
	/// </summary>
	[Guid("FF55EB7A-9BAB-4A20-B171-329CDF17AC94")]
	[ComVisible(true)]
	[ProgId("ZalteTra.SQLFileCollection")]
	public class SQLFileCollection : List<SQLFile>
	{
	}

	/// <summary>
	/// Implements file group of SQL server database.
	/// </summary>
	public class SQLFileGroup
	{
		protected FileGroup m_filegroup;
		
		/// <summary>
		/// Gets the cvs identifier.
		/// </summary>
		/// <value>The cvs identifier.</value>
		public string CvsId
		{
			get { return "$Id: sql_filegroup.cs,v 1.1 2013/11/25 12:44:16 pribevan Exp $"; }
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ZalteTra.SQLFileGroup"/> class.
		/// </summary>
		/// <param name="filegroup">The file group.</param>
		public SQLFileGroup (FileGroup filegroup)
		{ m_filegroup = filegroup; }

		/// <summary>
		/// Gets the name of file group.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get { return m_filegroup.Name; }
		}

		/// <summary>
		/// Gets files collection.
		/// </summary>
		/// <value>The files collection.</value>
		public SQLFileCollection Files
		{
			get { 
				SQLFileCollection files = new SQLFileCollection();
				foreach (DataFile file in m_filegroup.Files)
				{
					files.Add(new SQLFile(file));
				}
				return files;
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether this instance is file stream.
		/// </summary>
		/// <value><c>true</c> if this instance is file stream; otherwise, <c>false</c>.</value>
		public bool IsFileStream
		{
			get { return m_filegroup.IsFileStream; }
		}
	}

	/// <summary>
	/// The COM class for a collection of file groups.
	/// </summary>
	public class SQLFileGroupCollection : List<SQLFileGroup>	
	{
	}

	class GACInformation
	{
		/// <summary>
		/// Gets assembly path.
		/// </summary>
		/// <returns>
		/// The assembly path. May returns null when error will be occurred. 
		/// </returns>
		/// <param name='name'>
		/// The name of installed assembly librariy.
		/// </param>
		/// <exception cref='ArgumentNullException'>
		/// the parameter 'name' is null.
		/// </exception>
		static string GetAssemblyPath (string name)
		{
			if (name == null)
				throw new ArgumentNullException("name");
		    var assemblyInfo = new AssemblyInfo();
		    assemblyInfo.cchBuf = 1024; // should be fine...
		    // The path field is pre-filled with 1024 '\0' characters so the marshalled structure
		    // carries a buffer of cchBuf characters for the native side to write into.
		    assemblyInfo.currentAssemblyPath = new String('\0', assemblyInfo.cchBuf); 
		    IAssemblyCache assemblyCacheObject;
		    var hr = CreateAssemblyCache(out assemblyCacheObject, 0);
		    if (hr >= 0 && assemblyCacheObject.QueryAssemblyInfo(0, name, ref assemblyInfo) < 0)
		        return null;
		    return assemblyInfo.currentAssemblyPath;
		}

		[DllImport("fusion.dll")]
		static extern int CreateAssemblyCache (out IAssemblyCache ppAsmCache, int reserved);

		struct AssemblyInfo
		{
			public int cbAssemblyInfo;
			public int assemblyFlags;
			public long assemblySizeInKB;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string currentAssemblyPath;	
			public int cchBuf; // size of path buf.
		}

		[ComImport]
		[Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IAssemblyCache
		{
			/// <summary>
			/// Method order in a ComImport interface fixes the vtable slots. This placeholder holds
			/// the first slot so QueryAssemblyInfo binds to the second; removing or reordering it
			/// calls the wrong native method.
			/// </summary>
			void Reserved0();

			/// <summary>
			/// PreserveSig returns the HRESULT as an int instead of throwing, which is why the
			/// caller tests for a negative value.
			/// </summary>
			[PreserveSig]
			int QueryAssemblyInfo(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName, ref AssemblyInfo assemblyInfo);
		}

		/// <summary>
		/// Loads the microsoft sql server smo assebly.
		/// </summary>
		/// <returns>
		/// The microsoft sql server smo assebly.
		/// </returns>
		public static Assembly LoadMicrosoftSqlServerSMOAssebly ()
		{
			string strPath = GetAssemblyPath("Microsoft.SqlServer.Smo");
			Assembly assembly = strPath == null ? null : Assembly.LoadFrom(strPath);
			bool isSuccessful = assembly != null;
			try {
				if (isSuccessful)
					assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException ex) {
				SqlTrace.WriteTrace(ex.Message);
				isSuccessful = false;
			}
			if (isSuccessful == false) {
				// Fallback order: the assembly cache query first, then the cache folders on disk,
				// then the directory configured in the ini file. GetTypes forces every type to
				// load so a missing dependency shows up here as ReflectionTypeLoadException. A
				// DirectoryNotFoundException or ini error from the lookups is not caught here.
				foreach (var strFile in ListAssemblies("Microsoft.SqlServer.Smo")) {
					assembly = Assembly.LoadFrom(strFile);
					try {
						assembly.GetTypes();
						isSuccessful = true;
					}
					catch (ReflectionTypeLoadException ex) {
						SqlTrace.WriteTrace(ex.Message);
						continue;
					}
					break;
				}
				if (isSuccessful == false) {
					foreach (var strFile in ListFromCustomPath("Microsoft.SqlServer.Smo")) {
						assembly = Assembly.LoadFrom(strFile);
						try {
							assembly.GetTypes();
							isSuccessful = true;
						}
						catch (ReflectionTypeLoadException ex) {
							SqlTrace.WriteTrace(ex.Message);
							continue;
						}
						break;
					}
				}
			}
		    return assembly;
		}

		/// <summary>
		/// Combine path with assembly name
		/// </summary>
		/// <returns>
		/// Combination of path and assembly name.
		/// </returns>
		/// <param name='strAssembly'>
		/// Assembly name of dll.
		/// </param>
		private static string[] ListFromCustomPath (string strAssembly)
		{
			// EndsWith is case-sensitive, so a name ending in ".DLL" gets a second ".dll"
			// appended.
			if (strAssembly.EndsWith(".dll") == false)
				strAssembly += ".dll";
			string strDir = IniFileManager.GetAssemblyPath();
			if (Directory.Exists(strDir))
			{
				return Directory.GetFiles(strDir, strAssembly, SearchOption.AllDirectories);
			}
			throw new DirectoryNotFoundException(string.Format("There is not found directory '{0}'", strDir));
		}
		
		/// <summary>
		/// Check if is exist file of module by name of module
		/// </summary>
		/// <returns>
		/// An array with string of correct file paths.
		/// </returns>
		/// <param name='strAssembly'>
		/// module name.
		/// </param>
		private static string[] ListAssemblies (string strAssembly)
		{
			List<string> asmVars = new List<string>();
			asmVars.Add("GAC");
			asmVars.Add("GAC_32");
			asmVars.Add("GAC_64");
			asmVars.Add("GAC_MSIL");
			string strDirName = string.Empty;
			foreach (var asm in asmVars)
			{
				// The inner break leaves only the inner loop, so a later folder that also holds
				// the name overwrites strDirName. The last matching folder in this order wins, and
				// every DLL beneath it, in all version subfolders, is returned.
				string asmPath = Path.Combine(Environment.ExpandEnvironmentVariables("%systemroot%\\assembly"), asm);
				if (Directory.Exists(asmPath))
				{
					foreach (var strDir in Directory.GetDirectories(asmPath))
					{
						// Equals compares ordinally, so the folder name must match in case as
						// well.
						if (Path.GetFileName(strDir).Equals(strAssembly))
						{
							strDirName = strDir;
							break;
						}
					}
				}
			}
			if (strDirName != string.Empty)
			{
				return Directory.GetFiles(strDirName, "*.dll", SearchOption.AllDirectories);	
			}
			throw new DirectoryNotFoundException(string.Format("There is not found directory '{0}'", strDirName));
		}
	}

	/// <summary>
	/// Manages .ini file and initializes requested variables.
	/// </summary>
	public class IniFileManager
	{
		[DllImport("kernel32")]
		static extern int GetPrivateProfileString (string section, string key, string def, StringBuilder retVal, int size, string filePath);
	
		/// <summary>
		/// Writes a value into .ini file.
		/// </summary>
		/// <param name='strSection'>
		/// the name of section.
		/// </param>
		/// <param name='strKey'>
		/// tee name of key.
		/// </param>
		/// <param name='strValue'>
		/// the string value.
		/// </param>
		protected void IniWriteValue (string strSection, string strKey, string strValue) {}
		
		/// <summary>
		/// Reads .ini file by specified sectiona and adn key.
		/// </summary>
		/// <returns>
		/// The value in string format.
		/// </returns>
		/// <param name='strSection'>
		/// Name of section.
		/// </param>
		/// <param name='strKey'>
		/// Name of variable.
		/// </param>
		private static string IniReadValue (string strSection, string strKey)
		{   
			// The first registry location takes precedence; the second is read only when the first
			// is missing or empty.
			string strIniFile = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\TELBEBEX Elektronik GmbH\\sesam", "SM_INI", null);
			if (string.IsNullOrEmpty(strIniFile)) {
				strIniFile = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\TELBEBEX\\sesam", "SM_INI", null);
			}
			if (string.IsNullOrEmpty(strIniFile)) {
				throw new Exception("No entries are found in the registry. Failure to get path to sm.ini file");
			}
			// Values longer than the 255-character buffer are truncated. A missing key returns an
			// empty string because no default is given, which is what the empty checks in
			// GetAssemblyPath and GetWorkDir rely on.
			StringBuilder str = new StringBuilder(255);
            GetPrivateProfileString(strSection, strKey, null, str,
			                        255, strIniFile);
			return str.ToString();
		}

		/// <summary>
		/// Gets the assembly path.
		/// </summary>
		/// <returns>
		/// return assembly path.
		/// </returns>
		/// <exception cref='Exception'>
		/// the value is not set in the .ini file.
		/// </exception>
		public static string GetAssemblyPath ()
		{
			string strPath = IniReadValue("PATHES", "gv_ro_assembly");
			if (strPath == string.Empty)
			{
				throw new Exception("There is not set value in the section [PATHES]:[gv_ro_assembly]");
			}
			return strPath;
		}

		/// <summary>
		/// Gets the work directory.
		/// </summary>
		/// <returns>
		/// return work directory path.
		/// </returns>
		/// <exception cref='Exception'>
		/// the value is not set in the .ini file.
		/// </exception>
		public static string GetWorkDir ()
		{
			string strPath = IniReadValue("PATHES", "gv_rw_work");
			if (strPath == string.Empty)
			{
				throw new Exception("There is not set value in the section [PATHES]:[gv_rw_work]");
			}
			return strPath;
		}

		/// <summary>
		/// Gets the timeout set by SBC_ES_TIMEOUT in seconds.
		/// </summary>
		/// <returns>
		/// the timeout in milliseconds, 0 where it is unset.
		/// </returns>
		public static int GetTimeout ()
		{
			int iSeconds = 0;
			// An unset or non-numeric value leaves 0, giving 0. For example, "30" gives 30000;
			// values above 2147483 seconds wrap around in an unchecked context.
			int.TryParse(Environment.GetEnvironmentVariable("SBC_ES_TIMEOUT"), out iSeconds);
			return iSeconds * 1000;
		}
	}

	public class SQLMain
	{		
		private static void Main(string[] args)
		{
			try
			{
				// Only the first argument is used, as the server name; exceptions are logged as
				// warnings and never leave Main.
				if (args.Length != 0) {
					new SQLServer(args[0]);
				} else
					new SQLServer();
			} catch (Exception ex)
			{
				SqlTrace.WriteWarning(SQLError.FormatMessage(ex));
			}
		}
	}

	/// <summary>
	/// The COM class for manage of SQL servers.
	/// </summary>
	[Guid("C9E287B9-A7BA-42C9-9A0B-52C173DD6943")]
	[ComVisible(true)]
	[ProgId("ZalteTra.SQLManager")]
	public class SQLManager : ISQLManager	
	{
		/// <summary>
		/// Gets the server.
		/// </summary>
		/// <param name="strName">
		/// the name of SQL Server is required to connect.
		/// </param>
		/// <param name="pSQLServer">
		/// a reference of Microsft SQL Server.
		/// </param>
		/// <param name="e">
		/// Exception should return here if not successful.
		/// </param>
		public void GetServer (string strName, out ISQLServer pSQLServer,
		                       out _Exception e)
		{
			pSQLServer = null;
			e = null;
			try { pSQLServer = CreateObject(strName); }
			catch (Exception ex) { e = ex; }
		}
		static SQLServer s_sqlServer;
		
		/// <summary>
		/// Creates the object.
		/// </summary>
		/// <param name='strName'>
		/// the name of SQL Server is required to connect.
		/// </param>
		public static SQLServer CreateObject (string strName)
		{
			// The first name wins: later calls with another name return the server created first.
			// GetObject returns null until this has run once.
			if (s_sqlServer == null)
			{
				s_sqlServer = new SQLServer(strName);
			}
			return s_sqlServer;
		}
		
		/// <summary>
		/// Gets the object.
		/// </summary>
		public static SQLServer GetObject ()
		{
			return s_sqlServer;
		}
	}

	/// <summary>
	/// The SQL msl file parser.
	/// </summary>
	public class MslFileParser
	{
		protected StringBuilder m_mslFileContent;
		
		/// <summary>
		/// Gets the cvs identifier.
		/// </summary>
		/// <value>The cvs identifier.</value>
		public string CvsId
		{
			get { return "$Id: sql_mslfile.cs,v 1.5 2013/12/03 11:28:18 pribevan Exp $"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ZalteTra.MslFileParser"/> class.
		/// </summary>
		public MslFileParser()
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="ZalteTra.MslFileParser"/> class.
		/// </summary>
		/// <param name="mslFile">Path to msl file..</param>
		public MslFileParser(string mslFile)
		{ Initialize(mslFile); }

		/// <summary>
		/// Parses assigned msl file content into strings, checks filterings options and does getting of databases.
		/// </summary>
		/// <exception cref='System.Exception'>
		/// Is thrown when an exception occurred.
		/// </exception>
		public void Parse ()
		{
			try {
				// '\0' is a separator because of the padding Initialize appends; '\r' is kept for
				// lone carriage returns left after the "\r\n" replacement. Every remaining line
				// must match the pattern below, or the whole parse fails.
				string[] items = m_mslFileContent.ToString().Split(new char[]{'\n', '\r', '\0'}, StringSplitOptions.RemoveEmptyEntries);
				foreach (var item in items)
				{
					Regex regex = new Regex(@"^""IMAP:(?<item>[^""]*)""[ ]*(?<type>m|M|U|f|d)(?<date>[ ]+\d{2,4}-\d{2}-\d{2}[ ]*\d{2}:\d{2}:\d{2})+(?<unknown>[ ]+\d+)(?<offset>[ ]+\d+)+$", RegexOptions.Singleline);
					Match match = regex.Match(item);
					if (match != null && match.Success)
					{
						string strNodeName = string.Empty;
						string strItem = string.Empty, strDocumentId = string.Empty;
						char cItemType = '\0';
            
						/*! item name node */
						if (match.Groups["item"] != null)
						{
							// One trailing '/' or '\' is removed so the last segment is not empty
							// after splitting.
							strItem = match.Groups["item"].Captures[0].ToString().Trim();
							if (strItem.EndsWith("/") || strItem.EndsWith("\\"))
								strItem = strItem.Remove(strItem.Length-1);
						}
            
						/*! catch the msl item type, for example : /MSSQL/databases */
						if (match.Groups["type"] != null)
						{
							cItemType = match.Groups["type"].Value.ToCharArray()[0];
						}
            
						/*! date minus date values */
						if (match.Groups["date"].Captures.Count > 1)
						{
							match.Groups["date"].Captures[0].ToString().Trim();
							match.Groups["date"].Captures[1].ToString().Trim();
						}
            
						/*! get item of msl */
						string [] arrayItems = strItem.Split(new char[]{'\\','/'});
						string [] arrTempItems = new string[arrayItems.Length];
						uint uParseIndex = 0;
						foreach (var strNameItem in arrayItems)
						{
							string strName = strNameItem;
							// A segment with '=' carries the document id after its first '=' and
							// keeps only the text before it as the name. This is the
							// "{DirName}/{LeafName}={Id}" form written by Print; when several
							// segments hold '=', the last one supplies the id.
							if (strNameItem.Contains("="))
							{
								strDocumentId = strNameItem.Split(new char[]{'='})[1];
								strName = strNameItem.Remove(strNameItem.IndexOf('='));
							}
							arrTempItems[uParseIndex++] = strName;
						}
            
						SQLDatabase sqlDB = null;
			            switch (cItemType)
			            {	
						case 'M':
						case 'f':
						case 'm':
							// The types m, M and f need more than three path segments; for the
							// other types the indexes below are used without a length check.
							if (arrTempItems.Length <= 3)
								throw new Exception("Invalid msl file format set for MS SharePoint Server 2007/2010");
							break;
			            }
						/*o MS SharePoint Server 2007 */			
						strNodeName = arrTempItems[1];
						if (SQLManager.GetObject() != null)
						{
							SQLDatabaseCollection sqlDatabases = SQLManager.GetObject().Databases;
                            // Lookup is by exact, case-sensitive OriginalDB. Databases without
                            // OriginalDB are never matched. The segment at index 1 is tried first
                            // and the one at index 2 only when that finds nothing.
                            sqlDB = sqlDatabases.Find(x => ((string.IsNullOrEmpty(x.OriginalDB)==false) && x.OriginalDB.Equals(strNodeName)));
                            if (sqlDB == null)
                            {
                                strNodeName = arrTempItems[2];
                                /*catch 2010 DB */
                                sqlDB = sqlDatabases.Find(x => ((string.IsNullOrEmpty(x.OriginalDB)==false) && x.OriginalDB.Equals(strNodeName)));
                                if (sqlDB == null)
                                    throw new ArgumentException("Failed to find the original content database gotten from msl", strNodeName);
                            }
							if (sqlDB.Documents == null)
								sqlDB.Documents = new SPDocumentCollection();
						    // A line without '=' still creates the database's document collection
						    // but adds no document; a text after '=' that is not a GUID makes the
						    // Guid constructor throw.
						    if (strDocumentId != string.Empty)
						        sqlDB.Documents.Add(new SPDocument(new Guid(strDocumentId)));
							continue;
						}
						throw new Exception("Not found the MS SQL Server on the system");
					}
            		throw new Exception("Failed to match string from msl file");
				}
			}
			catch (Exception ex) 
			{
				// Every failure in the loop, including the format checks, leaves here as a plain
				// Exception carrying this prefix and the original message.
				throw new Exception("MslFileParser::Parse(): " + ex.Message);
			}
    	}

		/// <summary>
		/// Initializes the specified msl file.
		/// </summary>
		/// <param name='strMslFile'>
		/// a path to msl file.
		/// </param>
		/// <exception cref='System.IO.IOException'>
		/// Is thrown when an I/O error occurred.
		/// </exception>
		protected void Initialize(string strMslFile)
		{
			StreamReader sr = null;
			try 
			{
				// Every '@' in the path is removed. For example, "@C:\list.msl" becomes
				// "C:\list.msl".
				strMslFile = strMslFile.Replace("@", "");
				sr = new StreamReader (strMslFile);
				this.m_mslFileContent = new StringBuilder();
				// Each block is appended in full, so the last block carries its unread tail as
				// '\0' characters; Parse removes them by splitting on '\0' with empty entries
				// dropped. A fresh buffer per pass keeps text from an earlier block out of that
				// tail.
				for (Char[] chBuffer = new Char [32768];
				     sr.ReadBlock (chBuffer, 0, chBuffer.Length) > 0;
				     chBuffer = new Char [32768])
				{
					this.m_mslFileContent.Append (chBuffer);
				}
				// Only "\r\n" pairs are normalised; a lone '\r' is handled by the split in Parse.
				this.m_mslFileContent = m_mslFileContent.Replace ("\r\n", "\n");
			}
			catch (Exception ex) {
				throw new IOException("MslFileParser::MslFileParser: " + ex.Message);
			}
			finally {
				if (sr != null) sr.Close();
			}
    	}

		/// <summary>
		/// Try to convert string with date and time to simple type in .NET format.
		/// </summary>
		/// <returns>
		/// a date and time in .NET type format.
		/// </returns>
		/// <param name='datetime'>
		/// specified in string format retrieved from msl file. for example: 2001-01-01 13:14:12
		/// </param>
		protected DateTime? ConvertToDateTime (string datetime)
		{
			DateTime? dt = null;
			// Expects date and time separated by exactly one space, so the leading spaces captured
			// by the "date" group must be trimmed first. A two-digit year is taken literally:
			// "01-02-03 04:05:06" gives year 1. Non-numeric parts or out-of-range values throw.
			if (datetime.Split(new char[]{' '}).Length > 1)
			{
				string strDate = datetime.Split(new char[]{' '})[0];
				string strTime = datetime.Split(new char[]{' '})[1];
				
				if ((strDate.Split(new char[]{'-'}).Length < 3) || (strTime.Split(new char[]{':'}).Length < 3))
					return null;
				dt = new DateTime(Int16.Parse(strDate.Split(new char[]{'-'})[0]),    //year
				                      Int16.Parse(strDate.Split(new char[]{'-'})[1]),    //month
				                      Int16.Parse(strDate.Split(new char[]{'-'})[2]),    //day
									  Int16.Parse(strTime.Split(new char[]{':'})[0]),    //hours
				                      Int16.Parse(strTime.Split(new char[]{':'})[1]),    //minutes
				                      Int16.Parse(strTime.Split(new char[]{':'})[2]) );  //seconds
			}
			return dt;
		}
	}

	/// <summary>
	/// SQL query.
	/// </summary>
	public class SQLQuery
	{
		/// <summary>
		/// For example, server "HOST\INST" and catalog "Content1" give "Data
		/// Source=HOST\INST;Initial Catalog=Content1;Integrated Security=SSPI;".
		/// </summary>
		static string s_strConnStrFormat = "Data Source={0};Initial Catalog={1};Integrated Security=SSPI;";
		string m_strConnectionStr, m_strDataSource, m_strCatalog;
		static SQLQuery s_sqlQuery;

		/// <summary>
		/// Creates the object.
		/// </summary>
		/// <returns> an instance of query.</returns>
		/// <param name='strName'> the name of SQL Server to connect.</param>
		public static SQLQuery CreateObject (string strName)
		{
			if (s_sqlQuery == null)
			{
				s_sqlQuery = new SQLQuery(strName);
			}
			return s_sqlQuery;
		}

		/// <summary>
		/// Gets the object.
		/// </summary>
		/// <returns> an instance of query.</returns>
		/// <remarks>
		/// When instance is null then it is created new instance of SQL query.
		/// </remarks>
		public static SQLQuery GetObject ()
		{
			// Created without a data source when CreateObject has not run first; a later
			// CreateObject then returns this instance and ignores its name.
			if (s_sqlQuery == null)
				s_sqlQuery = new SQLQuery();
			return s_sqlQuery;
		}

		/// <summary>
		/// Constructor with required parameter of method.
		/// </summary>
		/// <param name='strServer'> the name of SQL Server to connect.</param>
		/// <remarks>
		/// To work with Microsoft SQL Server you have to create object at first by static method.
		/// </remarks>
		private SQLQuery (string strServer)
		{
			// The connection string is built only by the DataSource and Catalog setters, so
			// Catalog must be assigned before any Execute call.
			m_strDataSource = strServer;
		}

		/// <summary>
		/// Constructors without parameters are required of singleton.
		/// </summary>
		private SQLQuery () {}

		/// <summary>
		/// Sets the SQL Server data source name.
		/// </summary>
		/// <exception cref='System.Exception'>
		/// Thrown when an exception occurred.
		/// </exception>
		public string DataSource
		{
			set { m_strDataSource = value; 
				m_strConnectionStr = string.Format(s_strConnStrFormat, m_strDataSource, m_strCatalog);
			}
		}

		/// <summary>
		/// Sets the name of catalog (database).
		/// </summary>
		/// <exception cref='System.Exception'>
		/// Thrown when an exception occurred.
		/// </exception>
		public string Catalog
		{
			set { m_strCatalog = value; 
				m_strConnectionStr = string.Format(s_strConnStrFormat, m_strDataSource, m_strCatalog);
			}
		}

		/// <summary>
		/// Executes specified SQL statement.
		/// </summary>
		/// <param name='strSQL'>
		/// Specified SQL syntax.
		/// </param>
		/// <param name='list'>
		/// Out the list of business objects corrseponding to SQL syntax .
		/// </param>
		/// <param name='type'>
		/// Type of business object.
		/// </param>
		public void Execute<T>(string strSQL, IList<T> list, Type type)
		{
			using (SqlConnection connection = new SqlConnection(m_strConnectionStr))
			{
				connection.Open();
				using(var simpleQuery = new SqlCommand(strSQL, connection))
				{
					var dataReader = simpleQuery.ExecuteReader();
					while(dataReader.Read())
					{
						T serializable = (T)Activator.CreateInstance(type);
						var properties = serializable.GetType().GetProperties();
						for(int i = 0; i < dataReader.FieldCount; i++)
						{
							// Columns are matched to properties by position: column i is copied
							// only when its name equals the i-th public property. The type needs a
							// parameterless constructor and at least as many public properties as
							// the query has columns.
							if (dataReader.GetName(i) == properties[i].Name)
								properties[i].SetValue(serializable, dataReader[i], null);
						}
						list.Add(serializable);
					}
				}
			}
		}

		/// <summary>
		/// Executes specified SQL statement.
		/// </summary>
		/// <returns>
		/// The number of rows corrseponding to SQL syntax.
		/// </returns>
		/// <param name='strSQL'>
		/// Specified SQL syntax.
		/// </param>
		/// <param name='bStoreProcudure'>
		/// It's typically flag for execute as stored procedure.
		/// </param>
		public int Execute(string strSQL, bool bStoreProcudure)
		{
			int iSqlRows = 0;
			using (SqlConnection connection = new SqlConnection(m_strConnectionStr))
			{
				connection.Open();
				using(var simpleQuery = new SqlCommand(strSQL, connection))
				{
					// The 600-second timeout applies only in stored procedure mode; plain
					// statements keep the default timeout. ExecuteNonQuery returns -1 for
					// statements that are not inserts, updates or deletes.
					if (bStoreProcudure)
					{
						simpleQuery.CommandType = CommandType.StoredProcedure;
						simpleQuery.CommandTimeout = 600;
					}
					iSqlRows = simpleQuery.ExecuteNonQuery();
				}
			}
			return iSqlRows;
		}
		
		/// <summary>
		/// Executes the specified store procedure.
		/// </summary>
		/// <returns>
		/// The execute.
		/// </returns>
		/// <param name='strStoreProcedure'>
		/// SQL procedure.
		/// </param>
		/// <param name='stParams'>
		/// SQL procedure parameters.
		/// </param>
		public int Execute(string strStoreProcedure, SQLProcudureParams stParams)
		{
			int iSqlRows = 0;
			using (SqlConnection connection = new SqlConnection(m_strConnectionStr))
			{
				connection.Open();
				using(var simpleQuery = new SqlCommand(strStoreProcedure, connection))
				{
					simpleQuery.CommandType = CommandType.StoredProcedure;
					simpleQuery.CommandTimeout = 600;	
					foreach (var item in stParams)
					{
						simpleQuery.Parameters.Add(new SqlParameter(item.Key, item.Value));
					}
					iSqlRows = simpleQuery.ExecuteNonQuery();
				}
			}
			return iSqlRows;
		}
	}
}
