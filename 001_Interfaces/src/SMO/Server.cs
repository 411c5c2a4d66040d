/*
 * Reflection wrapper for the SMO Server, and the place where the SMO assembly is obtained. Both
 * constructors store the assembly returned by GACInformation.LoadMicrosoftSqlServerSMOAssebly in
 * the static _smo, which the other wrappers' constructors read to resolve SMO types. They then
 * invoke the matching SMO Server constructor. The remaining members expose the connection and
 * databases as wrappers and forward kill and attach calls by method name.
 */
using System;
using System.Reflection;
using System.Collections.Specialized;

namespace ZalteTra
{
    public class Server : NamedSmoObject
    {
        /// <summary>
        /// Shared by all wrappers; each new Server overwrites it, so the most recent Server decides
        /// which assembly is used.
        /// </summary>
        public static Assembly _smo;

        public Server() : base(null)
        {
            _smo = GACInformation.LoadMicrosoftSqlServerSMOAssebly();
            Type type = _smo.GetType("Microsoft.SqlServer.Management.Smo.Server");
            // Uses SMO's parameterless constructor; the overload below passes the server name
            // instead.
            ConstructorInfo ci = type.GetConstructor(Type.EmptyTypes);
            _instance = ci.Invoke(new object[] { });
        }

        public Server(string strName)
            : base(null)
        {
            _smo = GACInformation.LoadMicrosoftSqlServerSMOAssebly();
            Type type = _smo.GetType("Microsoft.SqlServer.Management.Smo.Server");
            ConstructorInfo ci = type.GetConstructor(new Type[] { typeof(string) });
            _instance = ci.Invoke(new object[] { strName });
        }

        public ServerConnection ConnectionContext
        {
            get
            {
                return new ServerConnection(
                    _instance.GetType().GetProperty("ConnectionContext").GetValue(
                    _instance, null));
            }
        }

        public DatabaseCollection Databases
        {
            get
            {
                return new DatabaseCollection(
                    _instance.GetType().GetProperty("Databases").GetValue(
                    _instance, null));
            }
        }

        public void KillAllProcesses(string databaseName)
        {
            _instance.GetType().GetMethod("KillAllProcesses").Invoke(
                _instance, new object[] { databaseName });
        }

        public void KillDatabase( string database)
        {
            _instance.GetType().GetMethod("KillDatabase").Invoke( 
                _instance, new object[] { database });
        }

        /// <summary>
        /// Picks the (string, StringCollection) overload so the listed files are attached under the
        /// given database name.
        /// </summary>
        public void AttachDatabase( string name, StringCollection files )
        {
            _instance.GetType().GetMethod("AttachDatabase", 
                    new Type[] { typeof(string), typeof(StringCollection) }
                ).Invoke(_instance, new object[] { name, files });
        }
    }
}
