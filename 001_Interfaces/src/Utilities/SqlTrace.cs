/*
 * Routes formatted messages to native logging functions in vss.dll. WriteInfo and WriteWarning
 * always forward, while WriteTrace forwards only while the static s_bTrace is on, which SetTrace
 * changes for the whole process through any COM instance. Messages are built with String.Format,
 * so a format string that refers to more arguments than are given throws FormatException.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ZalteTra
{
    [Guid("14905D0D-C669-42D1-93D8-D325EB9FDA2B"), ComVisible(true)]
    [ProgId("ZalteTra.SqlTrace")]
    public class SqlTrace : ISqlTrace
    {
        public string CvsId { get { return "$Id: sql_trace.cs,v 1.1 2012/11/13 15:52:37 pribevan Exp $"; } }

        public static bool s_bTrace = false;

        [DllImport("vss.dll", CharSet=CharSet.Unicode)]
        private static extern void SQLTrace(string strMessage);
        [DllImport("vss.dll", CharSet = CharSet.Unicode)]
        private static extern void SQLInfo(string strMessage);
        /// <summary>
        /// With no CharSet given, this string marshals with the default Ansi setting, unlike the
        /// Unicode imports above.
        /// </summary>
        [DllImport("vss.dll")]
        private static extern void SQLWarning(string strMessage);

        public void SetTrace(bool bAllowTrace)
        {
            s_bTrace = bAllowTrace;
        }

        public static void WriteTrace(string strFormat, params Object[] objs)
        {
            string strMessage = String.Format(strFormat, objs);

            // The message is formatted and prefixed even when tracing is off; only the native call
            // is skipped.
            string strTrace = "{sqlmgr.dll} " + strMessage;

            if (s_bTrace)
            {
                SQLTrace( strTrace );
            }            
        }

        public static void WriteWarning(string strFormat, params Object[] objs)
        {
            SQLWarning(String.Format(strFormat, objs));
        }

        public static void WriteInfo(string strFormat, params Object[] objs)
        {
            SQLInfo(String.Format(strFormat, objs));
        }

        public static string TracePrefix
        {
            get
            {
                // Local time to the second, followed by a fixed tag.
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                        ": sbc-4000: Trace:   {sqlmgr.dll} ";
            }
        }
    }
}
