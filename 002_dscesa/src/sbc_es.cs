/*
 * ExchangeServerManager is both the command-line entry point and a COM-visible object that returns
 * the Exchange server and the configuration. Main installs a certificate check, parses the
 * arguments into a static EwsCommandLine and switches tracing. It then builds the configuration
 * from any credential options, picks one Operation from the first matching option and executes it.
 * The parsed command line and the configuration are static and shared by the whole process, so
 * GetConfiguration keeps returning the object it created first. Success exits with 0, while usage
 * errors and any exception exit with 1, with exception messages written to standard error.
 */
using System;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;

using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZalteTra
{
    [ComVisible(true)]
    [Guid("A3E5C7D9-1B2F-4E6A-8C0D-5F7B9E1A3C64")]
    [ProgId("ZalteTra.Exchange")]
    public class ExchangeServerManager : IExchange
    {
        /// <summary>
        /// Process exit codes returned by Main.
        /// </summary>
        const int ES_OK = 0;
        const int ES_ERROR = 1;

        /// <summary>
        /// Set once in Main and read by the static helpers and GetCommandLineObject. It stays null
        /// when the class is used only through COM.
        /// </summary>
        static EwsCommandLine s_ewsCmdLineParser = null;
        /// <summary>
        /// Created by the first GetConfiguration call and then reused. Whichever kind is made
        /// first, manual or default, stays for the rest of the process.
        /// </summary>
        static IEsConfiguration s_ewsConfiguration = null;
        /// <summary>
        /// Built from the working directory when the type is initialised, so a later directory
        /// change does not alter it.
        /// </summary>
        static string s_strIniFilePath = Environment.CurrentDirectory + "\\sbc_es.ini";

        private static void PrintUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine();
            Console.WriteLine("sbc_es.exe -browse all|mailboxes|publicfolders|folders|databases|recoverydatabases|replicas|timezone ...]");
            Console.WriteLine("sbc_es.exe -permission:[get|add|remove] [<mailbox1> <mailbox2> ... <mailboxN> | all]");
            Console.WriteLine("sbc_es.exe -message:remove [<mailbox1> <mailbox2> ... <mailboxN> | all]");
            Console.WriteLine("sbc_es.exe -check all|mailboxes|folders|none");
            Console.WriteLine("sbc_es.exe -count:mailboxes [all|local]");
            Console.WriteLine("sbc_es.exe -timeout");
            Console.WriteLine();
            Console.WriteLine("Description:");
            Console.WriteLine();
            Console.WriteLine("Administrative tool for managing Exchange Server store with using EWS and PowerShell");
            Console.WriteLine();
        }

        private static void PrintVersion()
        {
            // The banner shows two numbers that can differ: the assembly version from metadata and
            // the file version from the executable's version resource.
            Assembly assemb = Assembly.GetExecutingAssembly();
            // Current exe version
            string sFileVersion = FileVersionInfo.GetVersionInfo(assemb.Location).FileVersion;
            // Current assembly version
            Version version = assemb.GetName().Version;
            Console.WriteLine();
            Console.WriteLine("ZalteTra Exchange Web Service and Power Shell manager. Version: {0} Build: {1}", 
                version.ToString(), sFileVersion);
            Console.WriteLine();
        }

        static int Main(string[] args)
        {
            // Installed before anything else, so every certificate checked through
            // ServicePointManager during the run goes through CertificateValidationCallBack.
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;

            Operation operation = null;
            try
            {
                // UTF-8 output lets mailbox and folder names outside the console's default code
                // page print intact.
                Console.OutputEncoding = Encoding.UTF8;

                PrintVersion();

                // The parser runs before the empty-argument test, so trace flags are set even when
                // only usage is printed; with no arguments at all, usage is printed and 1 is
                // returned.
                s_ewsCmdLineParser = new EwsCommandLine(args);
                if (s_ewsCmdLineParser.IsTrace || s_ewsCmdLineParser.IsVerbose)
                {
                    SbcEsTrace.s_bTrace = true;
                }
                else
                {
                    SbcEsTrace.s_bTrace = false;
                }

                if (args.Length == 0)
                {
                    PrintUsage();

                    return (ES_ERROR);
                }

                // The configuration must exist before HandleOperation, because operations read it
                // through GetConfiguration and it is never replaced once created.
                HandleConfigurations();

                // handle single operation cases
                operation = HandleOperation();
                // A null operation means usage was printed, or the selected option built no
                // operation, and either way gives exit code 1.
                if (operation != null)
                {
                    operation.Execute();
                }
                else
                {
                    return (ES_ERROR);
                }

                return (ES_OK);
            }
            catch (Exception ex)
            {
                // Every failure, including those thrown by the operation or by
                // UserPermissionCheck, becomes one line on standard error prefixed with the method
                // name.
                string outError = String.Format("ExchangeServerManager::Main: {0}", ex.Message);

                Console.Error.WriteLine(outError);

                return (ES_ERROR);
            }
        }


        // IExchange Interface
        public void GetExchange(out IExchangeServer pExServer, out _Exception pEx)
        {
            // COM callers get errors through the out parameter instead of an exception. On failure
            // pExServer stays null and pEx holds a COMException with the message.
            pExServer = null; pEx = null;
            try
            {
                pExServer = ServerManager.GetServer();
            }
            catch (Exception ex)
            {
                pEx = new COMException("ExchangeServerManager::GetExchange: " + ex.Message);
            }
        }

        public void GetConfiguration(out IEsConfiguration pEsConfiguration, out _Exception pEx)
        {
            // Passing true means a first call creates an empty manual configuration, while an
            // existing configuration of either kind is returned unchanged.
            pEsConfiguration = null; pEx = null;
            try
            {
                pEsConfiguration = GetConfiguration(true);
            }
            catch (Exception ex)
            {
                pEx = new COMException("ExchangeServerManager::GetConfiguration: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null until Main has parsed the arguments.
        /// </summary>
        public static EwsCommandLine GetCommandLineObject()
        {
            return s_ewsCmdLineParser;
        }

        /// <summary>
        /// The flag matters only while no configuration exists. True creates EsManualConfiguration,
        /// and false creates EsDefaultConfiguration from the current Windows identity, which throws
        /// when that name does not have exactly one backslash. Later calls return the stored object
        /// whatever the flag. For example, with -user given, HandleConfigurations calls with true
        /// first, so later parameterless calls also see the manual object.
        /// </summary>
        public static IEsConfiguration GetConfiguration(bool bManualConfiguration)
        {
            if (bManualConfiguration && s_ewsConfiguration == null)
            {
                SbcEsTrace.WriteTrace("ExchangeServerManager::GetConfiguration: Get manual configuration");
                s_ewsConfiguration = new EsManualConfiguration();
            }

            if (s_ewsConfiguration != null)
            {
                return s_ewsConfiguration;
            }

            SbcEsTrace.WriteTrace("ExchangeServerManager::GetConfiguration: Get default configurations");
            s_ewsConfiguration = new EsDefaultConfiguration();

            return s_ewsConfiguration;
        }

        /// <summary>
        /// Used by the permission operations: it returns whatever exists, or else falls back to the
        /// current Windows identity.
        /// </summary>
        public static IEsConfiguration GetConfiguration()
        {
            return GetConfiguration(false);
        }

        /// <summary>
        /// Registered in Main; it only forwards to the checking routine.
        /// </summary>
        public static bool CertificateValidationCallBack(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return CertificateValidationCallBackFromMSDN(sender, certificate, chain, sslPolicyErrors);
        }

        /// <summary>
        /// A certificate is accepted when there are no policy errors. It is also accepted when the
        /// errors equal exactly RemoteCertificateChainErrors and every chain status is NoError. Any
        /// name-mismatch or missing-certificate flag, alone or combined with chain errors, fails
        /// the equality test and is rejected. For example, a CA-issued certificate whose chain
        /// reports UntrustedRoot returns false.
        /// </summary>
        private static bool CertificateValidationCallBackFromMSDN(
        object sender,
        System.Security.Cryptography.X509Certificates.X509Certificate certificate,
        System.Security.Cryptography.X509Certificates.X509Chain chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // If there are errors in the certificate chain (and only there), look at each error to determine the cause.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                // With a null chain, or a null status list, the loop is skipped and the
                // certificate is accepted by the return after it.
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        // An equal Subject and Issuer is how a self-signed certificate is
                        // recognised here.
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot))
                        {
                            // A self-signed certificate with an untrusted root proves nothing: anyone can make one.
                            return false;
                        }
                        else
                        {
                            if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, no status in the certificate chain is an error.
                return true;
            }
            else
            {
                // In all other cases, return false.
                return false;
            }
        }

        private static void HandleConfigurations()
        {
            SbcEsTrace.WriteTrace("INPUT user: [{0}]", s_ewsCmdLineParser.UserName);
            // Copying happens only when user, password, server or WinRM is given. Domain is copied
            // only inside this block, so a domain option alone leaves the default identity in
            // effect.
            if (s_ewsCmdLineParser.UserName != string.Empty ||
                s_ewsCmdLineParser.Password != string.Empty ||
                s_ewsCmdLineParser.Server != string.Empty ||
                s_ewsCmdLineParser.WinRM != string.Empty
                )
            {
                //make own configuration
                IEsConfiguration config = GetConfiguration(true);

                // GetConfiguration(true) returns an existing configuration if one was made
                // earlier, and a default one would be left unchanged here.
                if (config is EsManualConfiguration)
                {
                    EsManualConfiguration manConfig = config as EsManualConfiguration;

                    if (s_ewsCmdLineParser.UserName != string.Empty)
                    {
                        SbcEsTrace.WriteTrace("Set user name: [{0}]", s_ewsCmdLineParser.UserName);
                        manConfig.User = s_ewsCmdLineParser.UserName;
                        // The user option sets both User and SAMAccount, so the permission
                        // operations match entries ending with exactly that text.
                        manConfig.SAMAccount = s_ewsCmdLineParser.UserName;
                    }

                    if (s_ewsCmdLineParser.Password != string.Empty)
                    {
                        // The trace shows a fixed mask instead of the password.
                        SbcEsTrace.WriteTrace("Set password: [{0}]", "********");
                        manConfig.Password = s_ewsCmdLineParser.Password;
                    }

                    if (s_ewsCmdLineParser.Server != string.Empty)
                    {
                        SbcEsTrace.WriteTrace("Set server: [{0}]", s_ewsCmdLineParser.Server);
                        manConfig.Url = s_ewsCmdLineParser.Server;
                    }

                    if (s_ewsCmdLineParser.WinRM != string.Empty)
                    {
                        SbcEsTrace.WriteTrace("Set WinRM: [{0}]", s_ewsCmdLineParser.WinRM);
                        manConfig.WinRM = s_ewsCmdLineParser.WinRM;
                    }
                        
                    if (s_ewsCmdLineParser.Domain != string.Empty)
                    {
                        SbcEsTrace.WriteTrace("Set domain: [{0}]", s_ewsCmdLineParser.Domain);
                        manConfig.Domain = s_ewsCmdLineParser.Domain;
                    }

                }
            }

            // Applied whether or not credentials were given. int.Parse throws on non-numeric text,
            // which Main reports with exit code 1.
            if (s_ewsCmdLineParser.TimeoutSet != string.Empty)
            {
                ExchangeWebService.GetObject().TimeOut = int.Parse(s_ewsCmdLineParser.TimeoutSet);
            }
        }

        private static Operation HandleOperation()
        {
            // Options are tested in a fixed order: restore, browse, permission, user, check,
            // message, dump, count, timeout. Only the first one present is used, and any later
            // options are ignored.
            Operation operation = null;

            if (s_ewsCmdLineParser.IsRestore)
            {
                if (s_ewsCmdLineParser.MslFile == string.Empty)
                {
                    // This ArgumentException reaches Main's catch and becomes exit code 1.
                    throw new ArgumentException("Msl file doesn't specify for restore operation", "args");
                }

                operation = new MailboxRestore(new MslFileParser(s_ewsCmdLineParser.MslFile));
            }
            else if (s_ewsCmdLineParser.IsBrowse)
            {
                operation = new Browse(s_ewsCmdLineParser.Objects);
            }
            else if (s_ewsCmdLineParser.Permission != string.Empty)
            {
                // Sub-command words are compared ordinally and case-insensitively, so "ADD" and
                // "add" behave alike; any other word prints usage and returns null.
                if (s_ewsCmdLineParser.Permission.Equals("remove", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new MailboxPermission(MailboxPermission.Type.Remove, s_ewsCmdLineParser.Objects);
                }
                else if (s_ewsCmdLineParser.Permission.Equals("add", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new MailboxPermission(MailboxPermission.Type.Add, s_ewsCmdLineParser.Objects);
                }
                else if (s_ewsCmdLineParser.Permission.Equals("get", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new MailboxPermission(MailboxPermission.Type.Get, s_ewsCmdLineParser.Objects);
                }
                else
                {
                    PrintUsage();
                    return null;
                }
            }
            else if (s_ewsCmdLineParser.User != string.Empty)
            {
                if (s_ewsCmdLineParser.User.Equals("remove", StringComparison.OrdinalIgnoreCase))
                {
                }
                else if (s_ewsCmdLineParser.User.Equals("add", StringComparison.OrdinalIgnoreCase))
                {
                }
                else if (s_ewsCmdLineParser.User.Equals("get", StringComparison.OrdinalIgnoreCase))
                {
                }
                else
                {
                    PrintUsage();
                    return null;
                }
            }
            else if (s_ewsCmdLineParser.Check != string.Empty)
            {
                if (s_ewsCmdLineParser.Check.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new Check(Check.GranularityLevel.ALL);
                }
                else if (s_ewsCmdLineParser.Check.StartsWith("mailbox", StringComparison.OrdinalIgnoreCase))
                {
                    // "mailbox" and "folder" are prefix tests, so the plural forms in the usage
                    // text are accepted as well as the singular.
                    operation = new Check(Check.GranularityLevel.MAILBOXES);
                }
                else if (s_ewsCmdLineParser.Check.StartsWith("folder", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new Check(Check.GranularityLevel.FOLDERS);
                }
                else if (s_ewsCmdLineParser.Check.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new Check(Check.GranularityLevel.NONE);
                }
                else
                {
                    PrintUsage();
                    return null;
                }
            }
            else if (s_ewsCmdLineParser.Message != string.Empty)
            {
                if (s_ewsCmdLineParser.Message.Equals("remove", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new MailboxOperation(MailboxOperation.OperationType.EMAIL_REMOVE, s_ewsCmdLineParser.Objects);
                }
                else if (!s_ewsCmdLineParser.Message.Equals("create", StringComparison.OrdinalIgnoreCase))
                {
                    PrintUsage();
                    return null;
                }
            }
            else if (s_ewsCmdLineParser.DumpObject != string.Empty)
            {
                // Each of the three accepted words selects an EType for DumpOperation, and any
                // other word prints usage.
                if (s_ewsCmdLineParser.DumpObject.Equals("sg", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new DumpOperation(EType.G_STORAGE_GROUP);
                }
                else if (s_ewsCmdLineParser.DumpObject.Equals("mdb", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new DumpOperation(EType.D_MAILBOX_DATABASE);
                }
                else if (s_ewsCmdLineParser.DumpObject.Equals("pdb", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new DumpOperation(EType.D_PUBLIC_FOLDER);
                }
                else
                {
                    PrintUsage();
                    return null;
                }
            }
            else if (s_ewsCmdLineParser.Count != string.Empty)
            {
                // Only "mailboxes" is accepted; the remaining names in Objects, such as "all" or
                // "local", go to MailboxOperation unchanged.
                if (s_ewsCmdLineParser.Count.Equals("mailboxes", StringComparison.OrdinalIgnoreCase))
                {
                    operation = new MailboxOperation(MailboxOperation.OperationType.COUNT, s_ewsCmdLineParser.Objects);
                }
                else
                {
                    PrintUsage();
                    return null;
                }
            }
            else if (s_ewsCmdLineParser.Timeout)
            {
                operation = new TimeOut();
            }
            else
            {
                PrintUsage();
            }

            // UserPermissionCheck runs only when an operation was chosen, so usage errors skip it;
            // if it throws, the chosen operation never runs.
            if (operation != null)
            {
                new UserPermissionCheck().Execute();
            }

            return operation;
        }       

    }
}
