/*
 * COM-visible contracts for reaching an Exchange server and its stores. IExchange is the entry
 * point, handing out an IExchangeServer and an IEsConfiguration. Further interfaces cover version,
 * restore, storage groups and databases. Errors travel through out _Exception parameters in COM
 * style, so COM callers read errors from that parameter.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.DirectoryServices;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

using System.Runtime.InteropServices;
using Microsoft.Exchange.WebServices.Data;
using System.Web;

namespace ZalteTra {
    [ComVisible(true)]
    [Guid("607AF5BB-A564-4948-95AB-02689243FC45")]
    public interface IExchange {
        void GetExchange(out IExchangeServer pExServer, out _Exception pEx);
        void GetConfiguration(out IEsConfiguration pEsConfiguration, out _Exception pEx);
    }

    [ComVisible(true)]
    [Guid("178C25FA-21EC-4ABF-8C75-992885570AD8")]
    public interface IExchangeServer {
        void Restore(string strMslFile, string strRelocPattern, out _Exception e);
        void GetVersion(out int iVersion);
    }
    /// <summary>
    /// IExchangeServer07 creates and lists storage groups, the level IStorageGroup works at.
    /// IExchangeServer10 creates and lists databases with no storage group in between.
    /// </summary>
    [ComVisible(true)]
    [Guid("9AF921BA-242A-4364-9262-4010366547AC")]
    public interface IExchangeServer07 {
        void NewStorageGroup(string strName, bool bRecovery, out IItem pStorageGroup, out _Exception pEx);
        void GetStorageGroups(out IItemCollection items, out _Exception pEx);
    }

    [ComVisible(true)]
    [Guid("981C4EE4-894A-4D20-8AD2-FF1EC6A0A095")]
    public interface IExchangeServer10 {
        void GetDatabases(out IItemCollection items, out _Exception pEx);
        void NewDatabase(string strName, bool bRecovery, out IItem pDatabase, out _Exception pEx);
    }

    [ComVisible(true)]
    [Guid("0510C8CF-6613-4477-9DC2-45925DECE542")]
    public interface IStorageGroup {
        void GetDatabases(out IItemCollection databases, out _Exception err);
        /// <summary>
        /// A new database in a storage group can be tied to an existing item passed as pOriginal.
        /// </summary>
        void NewDatabase(string strName, IItem pOriginal, out IItem pDatabase, out _Exception pEx);
        bool Delete(out _Exception err);
        void DeleteFiles(out _Exception err);

        String LogFolderPath { get; }
        bool Recovery { get; }
        bool CircularLogging { get; }
    }

    /// <summary>
    /// Connection settings: user, account, password, domain, URL and WinRM value, all readable and
    /// writable as strings.
    /// </summary>
    [ComVisible(true)]
    [Guid("0C0102FA-B34F-42fd-834F-7FF136B15620")]
    public interface IEsConfiguration {
        String User { get; set; }
        String SAMAccount { get; set; }
        String Password { get; set; }
        String Domain { get; set; }
        String Url { get; set; }
        String WinRM { get; set; }
    }
}
