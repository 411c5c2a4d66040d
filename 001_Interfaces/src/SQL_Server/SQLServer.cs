/*
 * COM-creatable implementation of ISQLServer built on the SMO wrappers. A constructor connects
 * with Windows authentication and caches the server's databases, minus those in recovery, as
 * SQLDatabase objects in m_dbs; later calls work from that cache and add to it. NewDatabase builds
 * a database that mirrors another's file groups, data files and log files under recovery
 * directories, CommitChanges attaches files by path, Restore merges databases after parsing an MSL
 * file, and Remove kills connections and then the database. The COM-facing methods catch every
 * exception and return it through an out _Exception.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.Specialized;
using System.IO;

namespace ZalteTra
{
	// ISQLServer interface implementation
	[Guid("DADDD38E-EB23-4441-9DC0-D5B70FA2DCC8"), ComVisible(true)]
	[ProgId("ZalteTra.SQLServer")]
	public class SQLServer : ISQLServer
	{
        /// <summary>
        /// Native exports that supply configured directories for data and log files; an empty
        /// result makes NewDatabase fall back to a folder beside the original file.
        /// </summary>
        [DllImport("sbc.exe", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.LPStr)] 
        private static extern string GetDbPath();
        [DllImport("sbc.exe", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.LPStr)] 
        private static extern string GetDbLogPath();
        /// <summary>
        /// Cache filled by Initialize and extended by NewDatabase; GetDatabases returns it without
        /// rereading the server.
        /// </summary>
        protected SQLDatabaseCollection m_dbs;
		protected  Server m_sqlserver;

		public SQLServer()
		{
			// Here we can initialize
			m_sqlserver = new Server();
			Initialize();
        }

		public SQLServer( string strName)
		{
			m_sqlserver = new Server( strName );
			Initialize();
		}

		protected void Initialize()
		{
			// It means that we use windows authentication .Net
			m_sqlserver.ConnectionContext.LoginSecure = true;
			m_sqlserver.ConnectionContext.Connect();
			SQLQuery.CreateObject( m_sqlserver.Name );
			m_dbs = new SQLDatabaseCollection();

			foreach(Database db in m_sqlserver.Databases) {
				// Databases in either recovery state are logged and skipped; all others become
				// SQLDatabase entries in m_dbs.
				if (db.Status == DatabaseStatus.RecoveryPending || db.Status == DatabaseStatus.Recovering) {                    
					SqlTrace.WriteInfo(
                        "The database [{0}] is in the recovery state. Skipping ...", 
                        db.Name
                    );
					continue;
				}

                m_dbs.Add(new SQLDatabase(db));
			}
		}

		public SQLDatabase NewDatabase( string strName, SQLDatabase pOriginal )
		{
			// A name is generated only when none is given and an original exists: "RDB_" plus a
			// 14-digit local timestamp to the second, so two calls within the same second produce
			// the same name.
			if ( String.IsNullOrEmpty(strName) && pOriginal != null) 
			{
				strName = "RDB_" + DateTime.Now.ToString("yyyyMMddHHmmss");
			}
			Database db = new Database(m_sqlserver, strName);
			// Process the file groups
			foreach (SQLFileGroup fg in pOriginal.FileGroups ) {
				FileGroup fgNew = null;
				if (db.FileGroups.Contains(fg.Name)) {
					fgNew = db.FileGroups[fg.Name];
				} else {
					fgNew = new FileGroup(db, fg.Name);
					db.FileGroups.Add(fgNew);
				}
				// Now the data files
				foreach( SQLFile file in fg.Files) {
                    // Example: with GetDbPath empty and an original file at C:\Data\Content.mdf,
                    // the new data file goes to C:\Data\RecoveryDatabases\Content.mdf, and the
                    // directory is created if missing.
                    string strDir = GetDbPath();
                    if (string.IsNullOrEmpty(strDir))
                    {
                        strDir = Path.GetDirectoryName(file.FilePath);
                        strDir = Path.Combine(strDir, "RecoveryDatabases");
                    }
                    if (!Directory.Exists(strDir))
                    {
                        Directory.CreateDirectory(strDir);
                    }
                    string strMdfName = Path.GetFileName(file.FilePath);
                    strDir = Path.Combine(strDir, strMdfName);

					DataFile dfNew = new DataFile( fgNew, file.LogicalName, strDir );
					fgNew.Files.Add( dfNew );
				}
			}
			// Add the ldf now
			foreach( SQLFile file in pOriginal.LogFilePath) {
                string strDir = GetDbLogPath();
                if (string.IsNullOrEmpty(strDir))
                {
                    strDir = Path.GetDirectoryName(file.FilePath);
                    strDir = Path.Combine(strDir, "RecoveryDatabases");
                }
                if (!Directory.Exists(strDir))
                {
                    Directory.CreateDirectory(strDir);
                }
                string strLdfName = Path.GetFileName(file.FilePath);
                strDir = Path.Combine(strDir, strLdfName);

				LogFile lf = new LogFile( db, file.LogicalName, strDir );
				db.LogFiles.Add( lf );
			}
			// Wrap associated ui level database
			SQLDatabase sqlDb = new SQLDatabase(db);
			m_dbs.Add( sqlDb );
			return sqlDb;
		}

        public void NewDatabase(string strName, ISQLDatabase pOriginal,
            out INamedGuidObject pItem, out _Exception e)
        {
            pItem = null; e = null;
            try
            {
                // The cast accepts only SQLDatabase instances; any other ISQLDatabase causes an
                // InvalidCastException that is returned in e.
                pItem = NewDatabase(strName, (SQLDatabase)pOriginal);
            }
            catch (Exception ex) { e = ex; }
        }

		public void GetDatabases(out SQLDatabaseCollection dbs, out _Exception e)
		{
			// Out parameters are cleared first so callers get null values when an exception is
			// captured.
			dbs = null; e = null;
			try
			{
				dbs = Databases;
			}
			catch (Exception ex) { e = ex; }
		}

		public void Restore(string strMslFile, out _Exception e)
		{
			e = null;
			try
			{
				// The MSL file is parsed before the loop; only databases whose Documents is
				// non-null afterwards are merged back into their original through Restore.
				MslFileParser parser = new MslFileParser( strMslFile );
				parser.Parse();
				foreach ( SQLDatabase db in m_dbs ) {
					if ( db.Documents != null) {
						SqlTrace.WriteInfo( 
							"Merge operation of recovery database [{0}] with original one [{1}]",
							db.Name, db.OriginalDB);
						db.Restore();
					}
				}
			}
			catch (Exception ex) { e = ex; }
		}

        public void Remove(ISQLDatabase pSQLDb, out _Exception e)
        {
            e = null;

            try
            {
                SqlTrace.WriteInfo(
                    "Active connections to database '{0}':   [{1}]",
                    pSQLDb.Name,
                    m_sqlserver.Databases[pSQLDb.Name].ActiveConnections
                );
                // Processes on the database are killed first, then the database itself; the
                // connection count logged above is for diagnostics only.
                m_sqlserver.KillAllProcesses(pSQLDb.Name);
                m_sqlserver.KillDatabase(pSQLDb.Name);
                SqlTrace.WriteInfo("SQL database is removed: [{0}]", pSQLDb.Name);
            }
            catch (Exception ex)
            {
                // The logged code starts as the HRESULT mapped from the exception. It is replaced
                // by the Win32 error code when the exception, or its inner exception as produced
                // by reflection invocation, is a Win32Exception. {1:X} prints it in hexadecimal,
                // so -2147467259 appears as 80004005.
                int hr = Marshal.GetHRForException(ex);

                Win32Exception excWin32 = ex as Win32Exception;
                if (excWin32 == null)
                    excWin32 = ex.InnerException as Win32Exception;

                if (excWin32 != null)
                    hr = excWin32.ErrorCode;

                SqlTrace.WriteInfo(
                    "Drop all active connections failed for database [{0}]. Code: [{1:X}]",
                    pSQLDb.Name,
                    hr
                );
                e = ex;
            }
        }

		public void CommitChanges(ISQLDatabase pSQLDb, out _Exception e)
		{
			e = null;
			try
			{
				// A non-SQLDatabase argument leaves sqlDb null and the loop throws, and that
				// exception is returned in e. Data file paths go first, then log file paths, and
				// the whole list is attached under the database's Name.
				SQLDatabase sqlDb = pSQLDb as SQLDatabase;
				StringCollection files = new StringCollection();
				foreach (SQLFile file in sqlDb.MdfFilePath) {
					files.Add( file.FilePath);
				}
				foreach (SQLFile file in sqlDb.LogFilePath) {
					files.Add( file.FilePath);
				}
				m_sqlserver.AttachDatabase( pSQLDb.Name, files );
			}
			catch (Exception ex) { e = ex; }
		}

        public SQLDatabaseCollection Databases
        {
            get { return m_dbs; }
        }

        public string Name
        {
            get { return m_sqlserver.Name; }
        }
    }
}
