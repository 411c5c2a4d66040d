/*
 * COM-visible contract for a database: its data and log files, a content check, the name of the
 * database it was derived from, and a print over a time range. Each call reports failure through
 * an out _Exception rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using System.Xml.XPath;

namespace ZalteTra
{
    [Guid("CA90D074-69A9-4192-A432-83F9C794FDFB"), ComVisible(true)]
    public interface ISQLDatabase : INamedGuidObject
    {
        void GetMdfFiles(out SQLFileCollection files, out _Exception e);
        void GetLdfFiles(out SQLFileCollection files, out _Exception e);
        bool IsSPContent(out _Exception e);
        string OriginalDB
        {
            set;
            get;
        }
        void Print( long lSinceTime, long lSnapTime, 
					out int iProcessed, out int iUnProcessed, out _Exception err );
    }
}
