/*
 * COM-visible entry point that looks up a server by name and returns any error through an out
 * parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra
{
    [Guid("E0491813-75EE-4C4E-8B73-5C14AB4C78BC"), ComVisible(true)]
    public interface ISQLManager
    {
        void GetServer(string strName, out ISQLServer pSQLServer, out _Exception e);
    }
}
