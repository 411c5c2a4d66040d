/*
 * COM-visible server contract to create a database modelled on another, list databases, restore
 * from an MSL file, and remove or attach a database. Each method returns failure in an out
 * _Exception instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra
{
    [Guid("290A74EB-54EE-4988-A374-547243E32C71"), ComVisible(true)]
    public interface ISQLServer
    {
        void NewDatabase( string strName, ISQLDatabase pOriginal, 
                out INamedGuidObject pItem, out _Exception e);
        void GetDatabases(out SQLDatabaseCollection dbs, out _Exception e);
        void Restore( string strMslFile, out _Exception e );
        void Remove( ISQLDatabase pSQLDb, out _Exception e );
        void CommitChanges( ISQLDatabase pSQLDb, out _Exception e );
    }
}
