namespace ZalteTra
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.DirectoryServices;
    using System.IO;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.AccessControl;
    using System.Web;
    using Microsoft.Win32;

    /// <summary>
    /// Callers obtain the instance through Create, which caches it in s_object; the constructor is
    /// protected, so derived types can reuse the same registry and runspace setup.
    /// </summary>
    public class ExchangeManagementShell
    {
        /// <summary>
        /// Account that receives GenericAll rights on the information store container and on each
        /// new storage group when NewStorageGroup runs on product major 8.
        /// </summary>
        const string m_strNTSystemUser = "NT AUTHORITY\\SYSTEM";

        /// <summary>
        /// Assigned only inside GetExchangeServer; until that runs it holds the enum's default
        /// value. The version branches in RestoreMailboxes, RestoreImap, RestoreEmails,
        /// ConnectMailbox and GetPublicFolderDatabase read it, so their behaviour depends on
        /// GetExchangeServer having been called first.
        /// </summary>
        protected ExchangeServer.Version m_enExchangeVer;
        /// <summary>
        /// Every cmdlet method creates its own Pipeline on this one runspace. Initialize01 opens it
        /// locally with a snap-in configuration; Initialize02 replaces it with a WinRM remote
        /// runspace.
        /// </summary>
        protected Runspace m_ExchangeRunSpace;
        /// <summary>
        /// Filled from the Setup registry key in the constructor. iProductMajor 8, 14 or 15 picks
        /// the snap-in, the StorageGroup or Server keyword, the RSGDatabase or RecoveryDatabase
        /// parameter, and switches such as IgnoreDefaultScope and PublicFolder.
        /// </summary>
        protected BuildNumber m_buildNumber;
        /// <summary>
        /// Name of the server matched in GetExchangeServer, either this machine or a server that
        /// lists this machine as a redundant machine; EnableMailbox(string) uses it to build a
        /// mailbox path.
        /// </summary>
        protected string m_strServerName;

        // Shell indentifier on the remote machine
        private const string s_shellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

        /// <summary>
        /// Once set, this is returned by every later Create call, so only the first call's argument
        /// reaches the constructor.
        /// </summary>
        private static ExchangeManagementShell s_object = null;

        /// <summary>
        /// The imported export returns an ANSI string that the marshaller turns into a managed
        /// string. NewMailboxDatabase and MoveDatabasePath treat a null or empty result as "keep
        /// the location Exchange chooses".
        /// </summary>
        [DllImport("sbc.exe", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string GetDbPath();

        /// <summary>
        /// Log-folder counterpart of GetDbPath, used by NewMailboxDatabase, MoveDatabasePath and
        /// NewStorageGroup with the same empty-means-default rule.
        /// </summary>
        [DllImport("sbc.exe", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string GetDbLogPath();

        /// <summary>
        /// Called only through GetVerifyOptionExternal, which turns any load or call failure into
        /// 0; RestoreImap compares the result against 4 to decide whether to verify after a
        /// restore.
        /// </summary>
        [DllImport("sbc.exe")]
        private static extern int GetVerifyOption();

        //
        // Initialization
        public static ExchangeManagementShell Create(bool bWithSnapIn = true)
        {
            // Lazy construction on first use; later calls skip the constructor entirely, including
            // its registry reads and runspace opening.
            if (s_object == null)
            {
                s_object = new ExchangeManagementShell(bWithSnapIn);
            }

            return s_object;
        }

        // Initialization
        protected ExchangeManagementShell(bool bWithSnapIn)
        {
            // Reads the installed Exchange version from HKLM so the right snap-in can be loaded
            // before any cmdlet runs; any failure here propagates out of Create as-is.
            RegistryKey rootKey = Registry.LocalMachine;

            // OpenSubKey returns null for a missing key, so a machine without these keys fails
            // here with a NullReferenceException rather than the descriptive messages below.
            RegistryKey subKey = rootKey.OpenSubKey("SOFTWARE").OpenSubKey("Microsoft");
            string[] exchangeKeyNames = subKey.GetSubKeyNames();
            // Case-insensitive match on "ExchangeServer" first; Array.Find returns null when no
            // element matches, which IsNullOrEmpty then catches.
            string exchangeKeyName = Array.Find(exchangeKeyNames, delegate (string x)
            { return x.Equals("ExchangeServer", StringComparison.OrdinalIgnoreCase); });

            if (string.IsNullOrEmpty(exchangeKeyName))
            {
                // Fallback root key name "Exchange", tried only when "ExchangeServer" is absent;
                // when both are missing the constructor throws.
                exchangeKeyName = Array.Find(exchangeKeyNames, delegate (string x)
                { return x.Equals("Exchange", StringComparison.OrdinalIgnoreCase); });

                if (string.IsNullOrEmpty(exchangeKeyName))
                {
                    throw new Exception("Failed to get Exchange registry key - 'ExchangeServer' or 'Exchange'");
                }
            }

            // Array.Find returns the first of v15, v14, v8.0 or v8 in the order GetSubKeyNames
            // lists them, not in version priority, so a machine with several of these subkeys gets
            // whichever is enumerated first.
            string setupKeyName = Array.Find(subKey.OpenSubKey(exchangeKeyName).GetSubKeyNames(), delegate (string x)
            { return (x.Equals("v15", StringComparison.OrdinalIgnoreCase) || x.Equals("v14", StringComparison.OrdinalIgnoreCase) || x.Equals("v8.0", StringComparison.OrdinalIgnoreCase) || x.Equals("v8", StringComparison.OrdinalIgnoreCase)); });

            if (string.IsNullOrEmpty(setupKeyName))
            {
                throw new Exception("Failed to get Exchange registry key - 'v15' or 'v14' or 'v8'");
            }

            // The Setup key under the chosen version key holds the MSI product and build values
            // read next.
            RegistryKey rkSetup = subKey.OpenSubKey(exchangeKeyName).OpenSubKey(setupKeyName).OpenSubKey("Setup");

            m_buildNumber = new BuildNumber();
            // Each value is unboxed straight to Int32, so a missing value (null) or a non-DWORD
            // value throws here. For example, Setup values 15 and 0 give iProductMajor 15, which
            // later loads the major-15 snap-in and enables the PublicFolder switch.
            m_buildNumber.iProductMajor = (Int32)rkSetup.GetValue("MsiProductMajor");
            m_buildNumber.iProductMinor = (Int32)rkSetup.GetValue("MsiProductMinor");
            m_buildNumber.iBuildMajor = (Int32)rkSetup.GetValue("MsiBuildMajor");
            m_buildNumber.iBuildMinor = (Int32)rkSetup.GetValue("MsiBuildMinor");

            // Runs before the runspace is opened so the activation settings are in place when the
            // snap-in assemblies are loaded.
            ActivationConfigurationFile();

            // Opens the local runspace; a failure is rewrapped with the Initialize01 prefix and
            // escapes Create, leaving s_object null so the next Create call tries again.
            Initialize01();
        }

        /// <summary>
        /// Writes a config whose useLegacyV2RuntimeActivationPolicy setting lets the v4 runtime
        /// load mixed-mode assemblies built for v2, then points the runtime's activation-config
        /// environment variable at the folder holding it.
        /// </summary>
        private void ActivationConfigurationFile()
        {
            string strContent = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                "<configuration>" +
                "<startup useLegacyV2RuntimeActivationPolicy=\"true\">" +
                "<supportedRuntime version=\"v4.0\"/>" +
                "</startup>" +
                "</configuration>";

            // CodeBase is a file URI, so its Path part is still percent-escaped; unescaping turns
            // for example "%20" back into a space before the directory is taken.
            UriBuilder builder = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            string myPath = Uri.UnescapeDataString(builder.Path);
            string myDir = Path.GetDirectoryName(myPath);

            string myActivationConfigFile = Path.Combine(myDir, "sbc.exe.activation_config");
            // The file is written only when absent, so an existing file, including one edited by
            // hand, is kept as it is.
            if (!File.Exists(myActivationConfigFile))
            {
                File.WriteAllText(myActivationConfigFile, strContent);
            }

            string strEnv = "COMPLUS_ApplicationMigrationRuntimeActivationConfigPath";
            // The variable is written at User scope, so it persists in the current user's
            // environment rather than being set only for this run.
            Environment.SetEnvironmentVariable(strEnv, myDir, EnvironmentVariableTarget.User);
        }

        /// <summary>
        /// Builds the local runspace: a configuration with the snap-in matching iProductMajor, then
        /// Open, then a forest-wide view setting. Any exception is replaced by a plain Exception
        /// that keeps only the message text.
        /// </summary>
        private void Initialize01()
        {
            try
            {
                SbcEsTrace.WriteTrace("Creating runspace configurations ...");
                RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();

                // Import the Exchane PowerShell snap-in, which contains the Exchange cmdlets.
                if (rsConfig != null)
                {
                    // Snap-in warnings go into this out variable and are not inspected; only
                    // exceptions from AddPSSnapIn stop the setup.
                    PSSnapInException warning;

                    // Major 8 loads the Admin snap-in, 14 the E2010 snap-in and 15 the SnapIn one;
                    // any other major value adds no snap-in, and the Exchange cmdlets used
                    // elsewhere would then be missing from the runspace.
                    if (m_buildNumber.iProductMajor == 8)
                    {
                        SbcEsTrace.WriteTrace("Import the MS Exchange 2007 snap-in");
                        rsConfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
                    }
                    else if (m_buildNumber.iProductMajor == 14)
                    {
                        SbcEsTrace.WriteTrace("Import the MS Exchange 2010 snap-in");
                        rsConfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
                    }
                    else if (m_buildNumber.iProductMajor == 15)
                    {
                        SbcEsTrace.WriteTrace("Import the MS Exchange 2013 snap-in");
                        rsConfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.SnapIn", out warning);
                    }
                }

                // Create a runspace to the local machine
                SbcEsTrace.WriteTrace("Creating Exchange runspace ...");
                // The runspace is bound to the configuration that has the snap-in, which is why
                // the snap-in must be added before this call.
                m_ExchangeRunSpace = RunspaceFactory.CreateRunspace(rsConfig);

                // Open the runspace.
                SbcEsTrace.WriteTrace("Opening Exchange runspace ...");
                m_ExchangeRunSpace.Open();

                //
                // Command Set-ADServerSettings
                if (m_buildNumber.iProductMajor >= 14)
                {
                    Pipeline pipeLineSet = m_ExchangeRunSpace.CreatePipeline();
                    Command cmdSet = new Command("Set-ADServerSettings");
                    cmdSet.Parameters.Add("ViewEntireForest", true);
                    pipeLineSet.Commands.Add(cmdSet);
                    Collection<PSObject> resultsSet = pipeLineSet.Invoke();
                    // Set-ADServerSettings reports failures through the error stream, so the check
                    // is needed for a failed scope change to stop initialization.
                    ThrowExceptionIfOccurred(pipeLineSet);
                }
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::Initialize01 " + e.Message);
            }
        }

        /// <summary>
        /// Remote alternative to Initialize01: connects over WinRM to the configured URI with
        /// Kerberos and the configured account, creating that account in AD first when it does not
        /// exist.
        /// </summary>
        private void Initialize02()
        {
            // Read outside the try block so the catch can name esConfiguration.User; a failure
            // here therefore escapes without the Initialize02 prefix.
            IEsConfiguration esConfiguration = ExchangeServerManager.GetConfiguration();

            try
            {
                Uri UriPowerShell = new Uri(esConfiguration.WinRM);
                SbcEsTrace.WriteTrace("Set URL to remote powershell web service: [{0}]",
                                           UriPowerShell.OriginalString);

                // The plain-text password is copied character by character into a SecureString,
                // which PSCredential requires.
                char[] temp = esConfiguration.Password.ToCharArray();
                SecureString AdminPassword = new SecureString();

                foreach (char c in temp)
                {
                    AdminPassword.AppendChar(c);
                }

                //
                // Create and validate AD user
                SbcEsTrace.WriteTrace("Validate the AD user: [{0}]",
                                            esConfiguration.SAMAccount);
                ADUser sesamUser = new ADUser(esConfiguration.User, esConfiguration.SAMAccount);

                // When Validate reports the account missing, it is created with the configured
                // password as a member of Organization Management, so the credential built below
                // refers to an existing account.
                if (!sesamUser.Validate())
                {
                    SbcEsTrace.WriteTrace("The AD user [{0}] is not available in the domain",
                                                esConfiguration.SAMAccount);
                    sesamUser.Create(esConfiguration.Password, (int)ADUser.Members.Organization_Management);
                }

                //
                // Set up credential
                string userName = esConfiguration.SAMAccount;
                // The log shows only one asterisk per password character, so an 8-character
                // password is traced as "********".
                string strPassword = new string('*', AdminPassword.Length);
                SbcEsTrace.WriteTrace("Set up credential for establish connection: user [{0}]; password [{1}]",
                                           userName, strPassword);
                PSCredential AdminsCredentials = new PSCredential(userName, AdminPassword);

                //
                // Create connection in the remote machine
                WSManConnectionInfo wsManConnection = new WSManConnectionInfo(UriPowerShell, s_shellUri, AdminsCredentials);
                // Kerberos is set explicitly so the configured SAM account and password are used
                // for Kerberos authentication against the remote endpoint.
                wsManConnection.AuthenticationMechanism = AuthenticationMechanism.Kerberos;

                //
                // Runspace
                SbcEsTrace.WriteTrace("Creating Exchange runspace ...");
                // Replaces the shared runspace, so every method called afterwards runs its cmdlets
                // on the remote endpoint.
                m_ExchangeRunSpace = RunspaceFactory.CreateRunspace(wsManConnection);
                SbcEsTrace.WriteTrace("Opening Exchange runspace ...");
                m_ExchangeRunSpace.Open();

                // Unlike the local path, the forest-wide view is set without a version check.
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
                Command cmdSet = new Command("Set-ADServerSettings");
                cmdSet.Parameters.Add("ViewEntireForest", true);
                pipeLine.Commands.Add(cmdSet);
                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ExchangeManagementShell::Initialize02: User [{0}]: {1}",
                                                  esConfiguration.User, e.Message));
            }
        }

        /// <summary>
        /// Returns the native verify option, or 0 when the call throws for any reason (such as the
        /// module or export not being found); the failure is only logged as a warning.
        /// </summary>
        public int GetVerifyOptionExternal()
        {
            try
            {
                return GetVerifyOption();
            }
            catch (Exception ex)
            {
                SbcEsTrace.WriteWarning(ex.Message);
            }

            return 0;
        }

        // MS Exchange Server Version
        public BuildNumber GetVersion()
        {
            return m_buildNumber;
        }

        // Get web services url
        public string GetExchangeWebServiceUrl()
        {
            // Returns the InternalURL of the web services virtual directory on this machine. Every
            // directory that has an InternalURL overwrites strResult before the server check, so
            // when none is local the result is the last URL seen: with directories on SRV1 then
            // SRV2 and local machine SRV3, SRV2's URL comes back.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            string strResult = string.Empty;

            try
            {
                Command cmd = new Command("Get-WebServicesVirtualDirectory");
                pipeLine.Commands.Add(cmd);
                TraceCommand(cmd);

                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                // An empty result list is an error rather than an empty string; the exception is
                // rewrapped by the catch below.
                if (results.Count <= 0)
                {
                    throw new Exception("Failed to get the exchange web services");
                }

                foreach (PSObject result in results)
                {
                    if (null != result)
                    {
                        // A result without a Server property makes GetPSObjectProperty return null
                        // and ToString throw, which ends up as the wrapped exception.
                        string strTestServer = GetPSObjectProperty(result, "Server").ToString();

                        if (null != GetPSObjectProperty(result, "InternalURL"))
                        {
                            strResult = GetPSObjectProperty(result, "InternalURL").ToString();
                        }

                        // Server names are compared case-insensitively with the NetBIOS machine
                        // name; the first local match stops the scan with its URL.
                        if (!strTestServer.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            SbcEsTrace.WriteTrace("Found MS Exchange Server is located on the another machine - [{0}]. Continue ...",
                                                          strTestServer);
                            continue;
                        }
                        else
                        {
                            SbcEsTrace.WriteTrace("Found MS Exchange Web service for this server - [{0}]",
                                                       strResult);
                            break;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                throw new Exception("ExchangeManagementShell::GetExchangeWebServiceUrl: " + e.Message);
            }

            return strResult;
        }

        // Get Exchange Server
        public ExchangeServer GetExchangeServer()
        {
            // Finds the Exchange mailbox server that belongs to this machine, records its name and
            // version in fields, and returns the version-specific ExchangeServer object. It is the
            // only place m_enExchangeVer is set, so the restore methods depend on it having run.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            ExchangeServer pExchangeServer = null;

            try
            {
                Command cmd = new Command("Get-ExchangeServer");
                pipeLine.Commands.Add(cmd);
                // Adding a parameter with a name only passes it as a switch, here -Status.
                cmd.Parameters.Add("Status");
                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                // These hold the values of the row the loop stops on. After a break they describe
                // the chosen server; if the loop finishes without a break, the domain, DN and Guid
                // passed on come from the last row.
                string strDomainName = string.Empty;
                string strServerName = string.Empty;
                string strDistinguishedName = string.Empty;
                string strId = string.Empty;
                for (int k=0; k<results.Count; k++)
                {
                    PSObject result = results[k];
                    strDomainName = GetPSObjectProperty(result, "Domain").ToString();
                    strServerName = GetPSObjectProperty(result, "Name").ToString();
                    strId = GetPSObjectProperty(result, "Guid").ToString();
                    strDistinguishedName = GetPSObjectProperty(result, "DistinguishedName").ToString();
                    // Unboxed directly, so a row with a missing IsMailboxServer value throws and
                    // aborts the whole lookup through the catch.
                    bool bIsMailboxServer = (bool)GetPSObjectProperty(result, "IsMailboxServer");
                    string strVersion = GetPSObjectProperty(result, "AdminDisplayVersion").ToString();

                    if (bIsMailboxServer)
                    {
                        // Only mailbox servers are examined further; each one costs an extra
                        // Get-MailboxServer call.
                        PSObject pMailboxServer = GetMailboxServer(strServerName);

                        if(pMailboxServer == null)
                            SbcEsTrace.WriteTrace("Exchange Server [{0}] has not mailbox role. Skipping ...");

                        // GetPSObjectProperty returns null for a null object, so a missing
                        // mailbox-server record just fails this test. When this machine appears in
                        // the server's RedundantMachines list, that server is adopted and marked
                        // as Exchange2007_SP1 whatever its version string says.
                        if(GetPSObjectProperty(pMailboxServer, "RedundantMachines") != null
                            && ((ICollection<string>)GetPSObjectProperty(pMailboxServer, "RedundantMachines")).Contains(Environment.MachineName))
                        {
                           SbcEsTrace.WriteTrace("Get redundant machine matched with local one: [{0}]",
                                                        Environment.MachineName);
                           m_enExchangeVer = ExchangeServer.Version.Exchange2007_SP1;
                           m_strServerName = strServerName;
                           break;
                        }

                        // A mailbox server that is neither this machine nor lists it as redundant
                        // is skipped.
                        if (!strServerName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            SbcEsTrace.WriteTrace("Found MS Exchange Server is located on the another machine - [{0}]. Skipping ...",
                                                          strServerName);
                            continue;
                        }
                        else
                        {
                            SbcEsTrace.WriteTrace("Found MS Exchange Server - [{0}].",
                                                       strServerName);

                            m_strServerName = strServerName;

                            SbcEsTrace.WriteTrace("MS Exchange Server verions [{0}].",
                                                       strVersion);

                            // Tested as substrings in the order 15.2, 15.1, 15.0, 14., 8.: a
                            // version string containing "15.1" becomes Exchange2016 and stops the
                            // loop. A local server whose string matches none of them neither
                            // breaks nor sets a version, and scanning continues.
                            if (strVersion.Contains("15.2"))
                            {
                                m_enExchangeVer = ExchangeServer.Version.Exchange2019;
                                break;
                            }
                            else if (strVersion.Contains("15.1"))
                            {
                                m_enExchangeVer = ExchangeServer.Version.Exchange2016;
                                break;
                            }
                            else if (strVersion.Contains("15.0"))
                            {
                                m_enExchangeVer = ExchangeServer.Version.Exchange2013;
                                break;
                            }
                            else if (strVersion.Contains("14."))
                            {
                                m_enExchangeVer = ExchangeServer.Version.Exchange2010;
                                break;
                            }
                            else if (strVersion.Contains("8."))
                            {
                                // An 8.x server keeps a version already recorded in the field, for
                                // example from an earlier call that matched through
                                // RedundantMachines, and sets Exchange2007_SP1 only while the
                                // field is still Unknown.
                                m_enExchangeVer = m_enExchangeVer == ExchangeServer.Version.Unknown ? ExchangeServer.Version.Exchange2007_SP1 : m_enExchangeVer;
                                break;
                            }
                        }
                    }
                }
                
                // Maps the recorded version to its server type; the 2007 type takes no version
                // argument. Any other value leaves the result null, which is reported after the
                // catch.
                switch (m_enExchangeVer)
                {
                    case ExchangeServer.Version.Exchange2019:
                        pExchangeServer = new ExchangeServer19(m_strServerName, strDomainName, ExchangeServer.Version.Exchange2019);
                        break;
                    case ExchangeServer.Version.Exchange2016:
                        pExchangeServer = new ExchangeServer16(m_strServerName, strDomainName, ExchangeServer.Version.Exchange2016);
                        break;
                    case ExchangeServer.Version.Exchange2013:
                        pExchangeServer = new ExchangeServer13(m_strServerName, strDomainName, ExchangeServer.Version.Exchange2013);
                        break;
                    case ExchangeServer.Version.Exchange2010:
                        pExchangeServer = new ExchangeServer10(m_strServerName, strDomainName, ExchangeServer.Version.Exchange2010);
                        break;
                    case ExchangeServer.Version.Exchange2007_SP1:
                        pExchangeServer = new ExchangeServer07(m_strServerName, strDomainName);
                        break;
                    default:
                        pExchangeServer = null;
                        break;
                }

                if (pExchangeServer != null)
                {
                    // DN and Guid come from the row the loop stopped on, which is the matched
                    // server when the loop ended with a break.
                    pExchangeServer.DistinguishedName = strDistinguishedName;
                    pExchangeServer.Id = strId;
                }
            }
            catch (Exception e)
            {
                // The choice is made on message text: an exception whose message contains "Value
                // cannot be null" is reported as a rights problem, anything else gets the method
                // prefix.
                if (e.Message.Contains("Value cannot be null"))
                {
                    throw new Exception("Failed to obtain the Exchange server object. Please, run sesam service under user with granted by administrator's rights and try again");
                }
                else
                    throw new Exception("ExchangeManagementShell::GetExchangeServer: " + e.Message);
            }

            // Checked outside the try, so the not-found message is not wrapped a second time by
            // the catch.
            if(pExchangeServer == null)
            {
                throw new Exception("ExchangeManagementShell::GetExchangeServer: Not found the MS Exchange Server with version 15.[2|1|1], 14.* or 8.*");
            }

            return pExchangeServer;
        }

        // Get MailboxServers
        public StringCollection GetMailboxServers()
        {
            // Returns the Name of every mailbox server the runspace can see; a result without Name
            // throws and the whole call fails with the method prefix.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            StringCollection strResult = new StringCollection();

            try
            {
                Command cmd = new Command("Get-MailboxServer");
                pipeLine.Commands.Add(cmd);
                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                for (int i = 0; i < results.Count; i++)
                {
                    strResult.Add(GetPSObjectProperty(results[i], "Name").ToString());
                }
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::GetMailboxServers: " + e.Message);
            }

            return strResult;
        }

        // Get Mailbox Servers
        protected PSObject GetMailboxServer(string strName)
        {
            // Returns the first Get-MailboxServer result for the name, or null when the cmdlet
            // returns nothing; a cmdlet error goes through ThrowExceptionIfOccurred and is
            // rethrown with the method prefix.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            PSObject pResult = null;

            try
            {
                Command cmd = new Command("Get-MailboxServer");
                cmd.Parameters.Add("Identity", strName);
                pipeLine.Commands.Add(cmd);
                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                if(results.Count > 0)
                {
                    pResult = results[0];
                }
                else
                {
                    pResult = null;
                }
                
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::GetMailboxServer: " + e.Message);
            }

            return pResult;          
        }

        //
        // Mount Database
        public void MountDatabase(Database database)
        {
            // Sets database.Mounted only after the cmdlet finishes with no error records, so the
            // flag follows the server state on success and stays unchanged on failure.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                // The pipeline was already created above; a null argument still ends up as a
                // wrapped exception from the catch.
                if (database == null) { throw new ArgumentNullException("database"); }

                Command cmd = new Command("Mount-Database");
                cmd.Parameters.Add("Identity", database.Id);
                pipeLine.Commands.Add(cmd);
                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                database.Mounted = true;

            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::MountDatabase: " + e.Message);
            }
        }

        //
        // Dismount Database 
        public void DismountDatabase(Database database)
        {
            // Confirm false keeps the cmdlet from prompting, which a runspace without an
            // interactive host cannot answer; the same reason applies to the other cmdlets that
            // pass Confirm false.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                if (database == null) { throw new ArgumentNullException("database"); }

                Command cmd = new Command("Dismount-Database");
                cmd.Parameters.Add("Identity", database.Id);
                cmd.Parameters.Add("Confirm", false);
                pipeLine.Commands.Add(cmd);
                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                database.Mounted = false;
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::DismountDatabase: " + e.Message);
            }
        }

        //
        // Create New Mailbox Database
        public void NewMailboxDatabase(Database database)
        {
            // Creates a mailbox database on the local server, placing its files under the native
            // paths when those are set, then copies the server's record of the new database back
            // into the passed object.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                bool bIsStorageGroup = false;

                if (database == null) { throw new ArgumentNullException("database"); }

                // Only mailbox database objects are accepted; anything else is rejected before any
                // cmdlet runs.
                if (database.Type != EType.D_MAILBOX_DATABASE)
                    throw new ArgumentNullException("Failed database type");

                Command cmd = new Command("New-MailboxDatabase");
                cmd.Parameters.Add("Name", database.Name);

                // A storage-group parent is addressed as "Server\Group", so server EX1 with group
                // RSG gives "EX1\RSG"; bIsStorageGroup then keeps LogFolderPath off the command,
                // leaving logs to the storage group's own setting.
                if (database.Parent != null && database.Parent.Type == EType.G_STORAGE_GROUP)
                {
                    string strSelfStorageGroup = string.Format("{0}\\{1}", ServerManager.GetServer().Name, database.Parent.Name);
                    cmd.Parameters.Add("StorageGroup", strSelfStorageGroup); bIsStorageGroup = true;
                }
                else { cmd.Parameters.Add("Server", ServerManager.GetServer().Name); }

                if (database.Recovery) { cmd.Parameters.Add("Recovery"); }
                // A non-empty OriginalDatabase adds MailboxDatabaseToRecover and marks the object
                // as recovery, but only after the Recovery switch decision above, so this does not
                // add the switch; the flag is overwritten later from the cmdlet's result.
                if (database.OriginalDatabase != string.Empty) { cmd.Parameters.Add("MailboxDatabaseToRecover", database.OriginalDatabase); database.Recovery = true; }

                string strLogPath = string.Empty;
                string strEdbPath = string.Empty;
                strLogPath = GetDbLogPath();
                strEdbPath = GetDbPath();

                // The log folder is created on disk when missing before it is passed to the
                // cmdlet.
                if (!string.IsNullOrEmpty(strLogPath) && !bIsStorageGroup)
                {
                    if (!Directory.Exists(strLogPath)) { Directory.CreateDirectory(strLogPath); }
                    cmd.Parameters.Add("LogFolderPath", strLogPath);
                }

                // An EDB path with an extension is treated as a file and has its extension forced
                // to edb, so "D:\DB\store.dat" becomes "D:\DB\store.edb". A path without an
                // extension is treated as a folder, so "D:\DB" with database Mail01 becomes
                // "D:\DB\Mail01.edb". In both cases the folder is created when missing.
                if (!string.IsNullOrEmpty(strEdbPath))
                {
                    if (Path.HasExtension(strEdbPath))
                    {
                        // The comparison is case-sensitive, so ".EDB" is also replaced, giving a
                        // lowercase "edb".
                        if(!Path.GetExtension(strEdbPath).Equals(".edb"))
                        {
                            strEdbPath = Path.ChangeExtension(strEdbPath, "edb");
                        }
                        string strDir = Path.GetDirectoryName(strEdbPath);
                        if (!Directory.Exists(strDir)) { Directory.CreateDirectory(strDir); }
                    }

                    else
                    {
                        if (!Directory.Exists(strEdbPath)) { Directory.CreateDirectory(strEdbPath); }
                        strEdbPath = Path.Combine(strEdbPath, database.Name);
                        strEdbPath += ".edb";
                    }
                    cmd.Parameters.Add("EdbFilePath", strEdbPath);
                }

                pipeLine.Commands.Add(cmd);
                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                // The object is updated only when exactly one result returns; with none or
                // several, it keeps the values the caller set.
                if ((results.Count > 0) && (results.Count <= 1))
                {
                    PSObject result = results[0];
                    string strId = string.Empty;
                    // The Guid and Recovery values are unboxed directly, so a result missing them
                    // throws and the creation is reported as failed even though the cmdlet
                    // succeeded.
                    strId = ((Guid)GetPSObjectProperty(result, "Guid")).ToString();
                    string strName = string.Empty;
                    strName = (string)GetPSObjectProperty(result, "Name");
                    bool bRecovery = false;
                    bRecovery = (bool)GetPSObjectProperty(result, "Recovery");
                    bool bMounted = false;
                    bool bAllowFileRestore = false;
                    bAllowFileRestore = (bool)GetPSObjectProperty(result, "AllowFileRestore");
                    string strOriginalDatabase = string.Empty;
                    if (GetPSObjectProperty(result, "OriginalDatabase") != null)
                    {
                        strOriginalDatabase = GetPSObjectProperty(result, "OriginalDatabase").ToString();
                    }

                    if (GetPSObjectProperty(result, "LogFolderPath") != null)
                    {
                        strLogPath = GetPSObjectProperty(result, "LogFolderPath").ToString();
                    }
                    strEdbPath = GetPSObjectProperty(result, "EdbFilePath").ToString();

                    database.Id = strId;
                    database.Name = strName;
                    database.Type = EType.D_MAILBOX_DATABASE;
                    database.Recovery = bRecovery;
                    // bMounted is always false here, so a freshly created database is recorded as
                    // not mounted.
                    database.Mounted = bMounted;
                    database.AllowFileRestore = bAllowFileRestore;
                    database.OriginalDatabase = strOriginalDatabase;
                    database.LogFolderPath = strLogPath;
                    database.EdbFilePath = strEdbPath;
                }
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::NewMailboxDatabase: " + e.Message);
            }
        }

        //
        // Remove Mailbox Database
        public void RemoveMailboxDatabase(Database database)
        {
            // Dismounts and then removes the database. A dismount failure throws out of
            // DismountDatabase, so the removal is not attempted.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                if (database == null) { throw new ArgumentNullException("database"); }
                if (database.Type != EType.D_MAILBOX_DATABASE) throw new ArgumentNullException("Failed database type");

                DismountDatabase(database);

                Command cmd = new Command("Remove-MailboxDatabase");
                cmd.Parameters.Add("Identity", database.Id);
                cmd.Parameters.Add("Confirm", false);
                pipeLine.Commands.Add(cmd);
                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::RemoveMailboxDatabase: " + e.Message);
            }
        }

        //
        // Set Mailbox Database 
        public void SetMailboxDatabase(Database database)
        {
            // Pushes only AllowFileRestore to the server, using the cmdlet that matches the
            // database type. Any other type leaves cmd null, the next line throws, and the catch
            // reports it.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                if (database == null) { throw new ArgumentNullException("database"); }

                Command cmd = null;
                if (database.Type == EType.D_MAILBOX_DATABASE) { cmd = new Command("Set-MailboxDatabase"); }
                else if (database.Type == EType.D_PUBLIC_FOLDER) { cmd = new Command("Set-PublicFolderDatabase"); }
                cmd.Parameters.Add("Identity", database.Id);
                cmd.Parameters.Add("AllowFileRestore", database.AllowFileRestore);
                cmd.Parameters.Add("Confirm", false);
                pipeLine.Commands.Add(cmd);
                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::SetMailboxDatabase: " + e.Message);
            }
        }

        //
        // Move Database Path to the client's database and log folders
        public void MoveDatabasePath(Database database)
        {
            // Moves the database files to the native paths. The EDB file keeps its name and
            // changes folder: "C:\Old\Mail01.edb" with GetDbPath "E:\New" becomes
            // "E:\New\Mail01.edb". The log folder is replaced as a whole. An empty native path
            // keeps the current value.
            try
            {
                if (database == null) { throw new ArgumentNullException("database"); }

                string strEdbFilePath = database.EdbFilePath;
                string strLogFolderPath = database.LogFolderPath;
                if (!string.IsNullOrEmpty(GetDbPath())) { strEdbFilePath = Path.Combine(GetDbPath(), Path.GetFileName(database.EdbFilePath)); }
                if (!string.IsNullOrEmpty(GetDbLogPath())) { strLogFolderPath = GetDbLogPath(); }

                Command cmd = new Command("Move-DatabasePath");
                cmd.Parameters.Add("Identity", database.Id);
                cmd.Parameters.Add("EdbFilePath", strEdbFilePath);
                cmd.Parameters.Add("LogFolderPath", strLogFolderPath);
                cmd.Parameters.Add("Confirm", false);
                // ExecuteCommand traces the command and raises on error records; the object's
                // paths change only after that succeeds.
                ExecuteCommand(cmd);

                database.EdbFilePath = strEdbFilePath;
                database.LogFolderPath = strLogFolderPath;
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::MoveDatabasePath: " + e.Message);
            }
        }

        //
        // Rename Mailbox Database
        public void RenameMailboxDatabase(Database database, string strName)
        {
            // Renames through Set-MailboxDatabase by Id and updates the local Name only after the
            // cmdlet succeeds.
            try
            {
                if (database == null) { throw new ArgumentNullException("database"); }
                if (string.IsNullOrEmpty(strName)) { throw new ArgumentNullException("name"); }

                Command cmd = new Command("Set-MailboxDatabase");
                cmd.Parameters.Add("Identity", database.Id);
                cmd.Parameters.Add("Name", strName);
                cmd.Parameters.Add("Confirm", false);
                ExecuteCommand(cmd);

                database.Name = strName;
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::RenameMailboxDatabase: " + e.Message);
            }
        }

        //
        // Restore Mailbox
        public void RestoreMailbox(Mailbox mailbox, bool bValidateOnly = false)
        {
            // Restores a whole mailbox from the recovery database matching mailbox.Database. It
            // ensures the recovery database is mounted, makes sure a target mailbox exists (an
            // archive record from the recovery store, or a reconnected mailbox), then runs
            // Restore-Mailbox. Every failure becomes a RestoreOperationException.
            try
            {
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
                Database RecoveryDatabase = null;
                bool bArchiveRecoveryIdentity = false;

                if (mailbox == null) { throw new ArgumentException("Null-reference mailbox object specified", "mailbox"); }

                ExchangeServer exchangeServer = ServerManager.GetServer();
                if (exchangeServer == null) { throw new Exception("Null-reference exchange server object specified"); }

                DatabaseCollection servDatabases = exchangeServer.GetDatabases() as DatabaseCollection;

                if (servDatabases == null) throw new Exception("Null-reference databases object specified");

                // Looks up the recovery database by the name of the database the mailbox came
                // from; without one nothing can be restored.
                RecoveryDatabase = servDatabases.FindRecoveryForDatabase(mailbox.Database);
                if (RecoveryDatabase == null)
                {
                    throw new Exception("Failed to get recovery database");
                }

                Database database = (Database)servDatabases.FindByName(mailbox.Database);
                if (database == null) { throw new ArgumentException("Null-reference database object specified", "database"); }

                // An unmounted recovery database first gets AllowFileRestore written to the server
                // through SetMailboxDatabase and is then mounted; an already mounted one is used
                // as it is.
                if (!RecoveryDatabase.Mounted)
                {
                    if (!RecoveryDatabase.AllowFileRestore)
                    {
                        RecoveryDatabase.AllowFileRestore = true;
                        SetMailboxDatabase(RecoveryDatabase);
                    }
                    MountDatabase(RecoveryDatabase);
                }

                // When the mailbox is missing from the original database, major 14 and above first
                // look for an archive mailbox with the same Id in the recovery database; otherwise
                // the mailbox is reconnected and the original database is reloaded.
                if (database.GetMailboxes().FindByName(mailbox.Name) == null)
                {
                    // archieve mailboxes are legacy mailboxes
                    if (m_buildNumber.iProductMajor >= 14
                        && RecoveryDatabase.GetArchiveMailboxes().FindById(mailbox.Id) != null)
                    {
                        // From here on the variable refers to the archive record, so its
                        // LegacyExchangeDN and Id identify the target and source for the restore.
                        mailbox = (Mailbox)RecoveryDatabase.GetArchiveMailboxes().FindById(mailbox.Id);
                        bArchiveRecoveryIdentity = true;
                    }
                    else
                    {
                        ConnectMailbox(mailbox);
                        database.Refresh();
                    }
                }

                Command cmd = new Command("Restore-Mailbox");
                // An archive restore targets the user by legacy DN, names the recovery mailbox by
                // Id and puts the data into a folder named "Archive"; a normal restore targets the
                // mailbox by Name.
                if(bArchiveRecoveryIdentity)
                {
                    cmd.Parameters.Add("Identity", mailbox.LegacyExchangeDN);
                    cmd.Parameters.Add("RecoveryMailbox", mailbox.Id);
                    cmd.Parameters.Add("TargetFolder", "Archive");
                }
                else
                {
                    cmd.Parameters.Add("Identity", mailbox.Name);
                }
                cmd.Parameters.Add("Confirm", false);

                // The recovery-source parameter is named by product major: RecoveryDatabase for 14
                // and above, RSGDatabase for 8.
                if (m_buildNumber.iProductMajor >= 14)
                {
                    cmd.Parameters.Add("RecoveryDatabase", RecoveryDatabase.Id);
                }
                else
                {
                    cmd.Parameters.Add("RSGDatabase", RecoveryDatabase.Id);
                }

                // With ValidateOnly the cmdlet only validates and moves no data.
                if(bValidateOnly) { cmd.Parameters.Add("ValidateOnly", true); }

                pipeLine.Commands.Add(cmd);

                TraceCommand(cmd);

                if (bArchiveRecoveryIdentity)
                { SbcEsTrace.WriteExInfo("Invoke the PS> Restore-Mailbox for entry archive mailbox '{0}'. Identity: [{1}],  RecoveryMailbox: [{2}]", mailbox.Name, mailbox.LegacyExchangeDN, mailbox.Id); }
                else
                { SbcEsTrace.WriteExInfo("Invoke the PS> Restore-Mailbox for entry user mailbox '{0}' ", mailbox.Name); }

                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                // mailbox may be null when the exception came from the argument check, so the
                // message substitutes null for the name.
                throw new RestoreOperationException(string.Format("ExchangeManagementShell::RestoreMailbox: Failed for mailbox [{0}]. {1}",
                                                                            mailbox != null ? mailbox.Name : null, e.Message));
            }
        }

        //
        // Restore to recovery database
        public void RestoreMailboxes(Mailbox[] mailboxes)
        {
            // Restores each mailbox from its own database's recovery database. A mailbox without a
            // recovery database is reported to standard error and skipped; any other failure
            // aborts the rest of the batch as a RestoreOperationException.
            try
            {
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
                ItemCollection dbs = GetMailboxDatabases();

                if (mailboxes == null) { throw new ArgumentException("Null-reference mailbox objectes specified", "mailboxes"); }

                ExchangeServer exchangeServer = ServerManager.GetServer();
                if (exchangeServer == null) { throw new Exception("Null-reference exchange server object specified"); }

                DatabaseCollection servDatabases = null;
                // The database list comes from the 2010 server type and is fetched only when the
                // recorded version is ordered at or above Exchange2010; otherwise the null check
                // below throws.
                if (m_enExchangeVer != ExchangeServer.Version.Exchange2007_SP1
                    && m_enExchangeVer >= ExchangeServer.Version.Exchange2010)
                {
                    servDatabases = ((exchangeServer as ExchangeServer10).GetDatabases() as DatabaseCollection);
                }

                if (servDatabases == null) throw new Exception("Null-reference databases object specified");

                foreach (Mailbox mailbox in mailboxes)
                {
                    Database recoveryDatabase = servDatabases.FindRecoveryForDatabase(mailbox.Database);
                    if (recoveryDatabase == null)
                    {
                        Console.Error.WriteLine("Failed to get recovery database for mailbox: '{0}'", mailbox.Name);
                        continue;
                    }

                    // Same prepare-before-restore step as RestoreMailbox: allow file restore, then
                    // mount, only when not mounted.
                    if (!recoveryDatabase.Mounted)
                    {
                        if (!recoveryDatabase.AllowFileRestore)
                        {
                            recoveryDatabase.AllowFileRestore = true;
                            SetMailboxDatabase(recoveryDatabase);
                        }
                        MountDatabase(recoveryDatabase);
                    }

                    Command cmd = new Command("Restore-Mailbox");
                    cmd.Parameters.Add("Identity", mailbox.Name);
                    cmd.Parameters.Add("Confirm", false);
                    // The recovery source parameter is chosen by m_enExchangeVer: RSGDatabase for
                    // 2007 and RecoveryDatabase for 2010.
                    if (m_enExchangeVer == ExchangeServer.Version.Exchange2007_SP1)
                    {
                        cmd.Parameters.Add("RSGDatabase", recoveryDatabase.Id);
                    }
                    else
                    {
                        if (m_enExchangeVer == ExchangeServer.Version.Exchange2010)
                        {
                            cmd.Parameters.Add("RecoveryDatabase", recoveryDatabase.Id);
                        }
                    }

                    ExecuteCommand(cmd);
                }
            }
            catch (Exception e)
            {
                throw new RestoreOperationException("ExchangeManagementShell::RestoreMailboxes: " + e.Message);
            }
        }

        //
        // Restore Imap to mailbox
        // strPatternExp: include=db/Mailboxs,dest=db/Mailboxs_rel/test,subfolder=folder,targetfolder=/rel_test
        public void RestoreImap(ItemBase itemBase, string strPatternExp = "")
        {
            // Restores one message or folder with Restore-Mailbox from the matching recovery
            // database, optionally into another mailbox or folder described by strPatternExp, and
            // can verify the item afterwards.
            try
            {
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
                Database RecoveryDatabase = null;

                if (itemBase == null) { throw new ArgumentException("Null-reference email object specified", "mail"); }

                ExchangeServer exchangeServer = ServerManager.GetServer();
                if (exchangeServer == null) { throw new Exception("Null-reference exchange server object specified"); }

                DatabaseCollection servDatabases = exchangeServer.GetDatabases() as DatabaseCollection;

                if (servDatabases == null) throw new Exception("Null-reference databases object specified");

                RecoveryDatabase = servDatabases.FindRecoveryForDatabase(itemBase.Database);
                if (RecoveryDatabase == null)
                {
                    throw new Exception("Failed to get recovery database.");
                }

                // The recovery database is prepared the same way as in RestoreMailbox: allow file
                // restore, then mount, only when not mounted.
                if (!RecoveryDatabase.Mounted)
                {
                    if (!RecoveryDatabase.AllowFileRestore)
                    {
                        RecoveryDatabase.AllowFileRestore = true;
                        SetMailboxDatabase(RecoveryDatabase);
                    }

                    MountDatabase(RecoveryDatabase);
                }

                Database database = null;
                // On 2007 the original database is found inside its storage group; on 2010
                // directly in the server's list. For other versions it stays null and the check
                // below throws.
                if (m_enExchangeVer == ExchangeServer.Version.Exchange2007_SP1)
                {
                    StorageGroup storageGroup = ((exchangeServer as ExchangeServer07).GetStorageGroups().FindByName(itemBase.StorageGroup) as StorageGroup);
                    if (storageGroup == null) { throw new ArgumentException("Null-reference storage group object specified", itemBase.StorageGroup); }
                    database = (Database)storageGroup.Databases.FindByName(itemBase.Database);
                }
                else
                {
                    if (m_enExchangeVer == ExchangeServer.Version.Exchange2010)
                    {
                        database = (Database)servDatabases.FindByName(itemBase.Database);
                    }
                }
                if (database == null) { throw new ArgumentException("Null-reference database object specified", itemBase.Database); }

                ItemCollection sourceMailboxes = database.GetMailboxes();
                if (sourceMailboxes == null) { throw new Exception("Null-reference 'mailboxes' object specified"); }

                // If the owning mailbox is not attached to the original database, it is connected,
                // the database reloaded and the lookup repeated; sourceMailbox can still be null
                // afterwards.
                Mailbox sourceMailbox = (Mailbox)sourceMailboxes.FindByName(itemBase.Parent.Name);
                if (sourceMailbox == null)
                {
                    ConnectMailbox((Mailbox)itemBase.Parent);
                    database.Refresh();
                    sourceMailbox = (Mailbox)database.GetMailboxes().FindByName(itemBase.Parent.Name);
                }

                string sourceMailboxName = itemBase.Parent.Name;
                string includeFolders = string.Empty;
                string targetFolder = string.Empty;
                Mailbox targetMailbox = null;
                // Fills the folder filter, redirect target and target folder from the pattern; an
                // empty pattern leaves all three empty.
                ParseRelocationPattern(strPatternExp, sourceMailboxName,
                                       out includeFolders, out targetMailbox, out targetFolder);

                // The Identity prefers the redirect target's legacy DN, then the source mailbox's
                // legacy DN, and finally the plain mailbox name.
                Command cmd = new Command("Restore-Mailbox");
                // we have to use legacy if ItemCollection
                if (targetMailbox != null)
                {
                    cmd.Parameters.Add("Identity", targetMailbox.LegacyExchangeDN);
                }
                else if (sourceMailbox != null)
                {
                    cmd.Parameters.Add("Identity", sourceMailbox.LegacyExchangeDN);
                }
                else
                {
                    cmd.Parameters.Add("Identity", sourceMailboxName);
                }

                string sFolderPath = string.Empty;

                if (itemBase is ImapItem)
                {
                    ImapItem imap = (ImapItem)itemBase;
                    // A received time narrows the restore to a one-second window starting at that
                    // time; the "/" in the format string is replaced by the current culture's date
                    // separator.
                    if (imap.Received != DateTime.MinValue)
                    {
                        cmd.Parameters.Add("StartDate", string.Format("{0:yyyy/MM/dd HH:mm:ss}", imap.Received));
                        cmd.Parameters.Add("EndDate", string.Format("{0:yyyy/MM/dd HH:mm:ss}", imap.Received.AddSeconds(1.0)));
                    }
                    sFolderPath = itemBase.MapiFolder;
                }
                else if (itemBase is Folder)
                {
                    // A folder's own name is appended to its MAPI parent path with a backslash.
                    sFolderPath = itemBase.MapiFolder + "\\" + itemBase.Name;
                }

                // A path containing a doubled backslash, or the root folder, gets no
                // IncludeFolders filter. MapiFolder "\" with folder Inbox yields "\\Inbox", so
                // that restore is not filtered by folder.
                if (!sFolderPath.Contains(@"\\") && !itemBase.IsRootMapiFolder())
                    cmd.Parameters.Add("IncludeFolders", sFolderPath);

                // A target folder also names the source recovery mailbox by display name so the
                // data can go into a folder of the target mailbox.
                if (!string.IsNullOrEmpty(targetFolder))
                {
                    cmd.Parameters.Add("RecoveryMailbox", sourceMailbox.DisplayName);
                    cmd.Parameters.Add("TargetFolder", targetFolder);
                }

                cmd.Parameters.Add("Confirm", false);

                if (m_enExchangeVer == ExchangeServer.Version.Exchange2007_SP1)
                {
                    cmd.Parameters.Add("RSGDatabase", RecoveryDatabase.Id);
                }
                else
                {
                    if (m_enExchangeVer == ExchangeServer.Version.Exchange2010)
                    {
                        cmd.Parameters.Add("RecoveryDatabase", RecoveryDatabase.Id);
                    }
                }

                pipeLine.Commands.Add(cmd);
                TraceCommand(cmd);

                if (targetMailbox != null)
                { SbcEsTrace.WriteExInfo("Invoke the PS> Restore-Mailbox for mailbox '{0}' -> target '{1}'. IncludeFolder: [{2}] -> TargetFolder: [{3}]", 
                                          sourceMailboxName, targetMailbox.Name, sFolderPath, targetFolder); }
                else
                { SbcEsTrace.WriteExInfo("Invoke the PS> Restore-Mailbox for mailbox '{0}'. IncludeFolder: [{1}] -> TargetFolder: [{2}]", 
                                          sourceMailboxName, sFolderPath, targetFolder); }

                // Displaying verbose message info
                pipeLine.Invoke();
                // Output objects still readable after Invoke are written to the trace before the
                // error check, so they are logged even when the restore then fails.
                PipelineReader<PSObject> verbosePipe = pipeLine.Output;
                if (verbosePipe.Count > 0)
                {
                    Collection<PSObject> output = verbosePipe.ReadToEnd();

                    foreach (PSObject ps in output)
                    {
                        SbcEsTrace.WriteTrace(ps.ToString());
                    }
                }

                ThrowExceptionIfOccurred(pipeLine);

                // Verification
                if (GetVerifyOptionExternal() == 4)
                {
                    sourceMailbox.Refresh();
                    if (sourceMailbox.GetItems().FindItem(itemBase) == null)
                    {
                        throw new Exception("Verification failed.");
                    }
                }
            }
            catch (Exception e)
            {
                throw new RestoreOperationException(string.Format("ExchangeManagementShell::RestoreImap: Failed for imap [{0}]. {1}",
                                                                             itemBase.Name, e.Message));
            }
        }

        //
        // Execute a Powershell command in common way
        private Collection<PSObject> ExecuteCommand(Command command)
        {
            // Shared runner: adds and traces the command, invokes, then raises on error records. A
            // null command is neither added nor traced.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            if (command != null)
            {
                pipeLine.Commands.Add(command);
                TraceCommand(command);
            }

            Collection<PSObject> results = pipeLine.Invoke();
            ThrowExceptionIfOccurred(pipeLine);

            return results;
        }

        /// <summary>
        /// Resolves the recovery database and the original database for a database name, mounting
        /// the recovery database with file restore allowed if needed. The mount happens before the
        /// original is looked up, so it stays mounted even when that lookup then throws.
        /// </summary>
        private void getDBsForRestore(string strDbName, out Database dbOriginal, out Database dbRecovery)
        {
            dbOriginal = null;
            dbRecovery = null;
            ExchangeServer exchangeServer = ServerManager.GetServer();
            if (exchangeServer == null)
                { throw new Exception("Null-reference exchange server object specified"); }

            DatabaseCollection servDatabases = exchangeServer.GetDatabases() as DatabaseCollection;
            if (servDatabases == null)
                throw new Exception("Null-reference databases object specified");

            dbRecovery = servDatabases.FindRecoveryForDatabase(strDbName);
            if (dbRecovery == null)
            {
                throw new Exception("Failed to get recovery database.");
            }

            if (!dbRecovery.Mounted)
            {
                if (!dbRecovery.AllowFileRestore)
                {
                    dbRecovery.AllowFileRestore = true;
                    SetMailboxDatabase(dbRecovery);
                }

                MountDatabase(dbRecovery);
            }

            dbOriginal = (Database)servDatabases.FindByName(strDbName);
            if (dbOriginal == null)
            {
                throw new ArgumentException("Null-reference database object specified", strDbName);
            }
        }

        /// <summary>
        /// Looks for the mailbox in this order: regular mailboxes by Id, by display name, by name,
        /// then public folders by name, then archives by Id. The first hit wins and the out flags
        /// record whether it came from public folders or archives.
        /// </summary>
        private Mailbox FindMaibox(string strName, string strId,
                                   ItemCollection archieves, ItemCollection mailboxes, ItemCollection publicfolders,
                                   out bool bArchiveRecovery, out bool bPublicFolderRecovery)
        {
            bPublicFolderRecovery = false;
            bArchiveRecovery = false;

            Mailbox pMailbox = null;
            pMailbox = (Mailbox)mailboxes.FindById(strId);
            // We need to use the most accurate search strategy
            // because it can be (and often is) a mailbox with the same name in the database (two any alias)
            //
            // Trying to search mailbox by display name
            if (pMailbox == null)
                pMailbox = (mailboxes as MailboxCollection).FindByDisplayName(strName);

            // Trying to search mailbox by it's name
            if (pMailbox == null)
                pMailbox = (Mailbox)mailboxes.FindByName(strName);
            // Trying to search public folders
            if (pMailbox == null)
            {
                pMailbox = (Mailbox)publicfolders.FindByName(strName);
                if (pMailbox != null)
                {
                    bPublicFolderRecovery = true;
                }
            }

            if (pMailbox == null)
            {
                pMailbox = (Mailbox)archieves.FindById(strId);
                if (pMailbox != null)
                { bArchiveRecovery = true; }
            }

            return pMailbox;
        }


        /// <summary>
        /// Builds a New-MailboxRestoreRequest that copies from a mailbox in the recovery database
        /// into the original, archive or redirected target mailbox, with root and include folders
        /// taken from the item and the relocation pattern; the returned command is not run here.
        /// </summary>
        private Command PrepareNewRestoreRequestCommand(ItemBase itemBase,
                                                        string sMailboxName, string sMailboxId, string strRDBId, string strBatchName, Mailbox mailbox,
                                                        string strPatternExp,
                                                        bool bArchiveRecovery, bool bPublicFolderRecovery)
        {
            Command cmd = new Command("New-MailboxRestoreRequest");

            // The request name is "ZalteTra_" plus a 17-digit timestamp down to milliseconds, so
            // two requests built within the same millisecond get the same name.
            string strRId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string strName = "ZalteTra_" + strRId;

            string strOriginalFolder = string.Empty;
            string strTargetFolder = string.Empty;
            Mailbox pTargetMailbox = null;

            // parse User
            ParseRelocationPattern(strPatternExp, sMailboxName, out strOriginalFolder, out pTargetMailbox, out strTargetFolder);
            
            cmd.Parameters.Add("Name", strName);
            cmd.Parameters.Add("SourceStoreMailbox", sMailboxId);
            cmd.Parameters.Add("SourceDatabase", strRDBId);
            cmd.Parameters.Add("BadItemLimit", 50);

            // An archive restore targets the mailbox's legacy DN with TargetIsArchive true. A
            // redirected restore targets the other mailbox's Id and, when it is a different
            // mailbox object, allows a legacy DN mismatch. Otherwise the found mailbox's Id is
            // used.
            if(bArchiveRecovery)
            {
                cmd.Parameters.Add("TargetMailbox", mailbox.LegacyExchangeDN);
            }
            else
            {
                if(pTargetMailbox != null)
                {
                    cmd.Parameters.Add("TargetMailbox", pTargetMailbox.Id);
                    if(mailbox != pTargetMailbox)
                    {
                        cmd.Parameters.Add("AllowLegacyDNMismatch", true);
                    }
                }
                else
                {
                    cmd.Parameters.Add("TargetMailbox", mailbox.Id);
                }
            }
            
            cmd.Parameters.Add("BatchName", strBatchName);
            cmd.Parameters.Add("TargetIsArchive", bArchiveRecovery);

            string strIncludeFolders = string.Empty;
            // Only folders get an include path, built with "/", so MapiFolder "\Inbox" and name
            // "Projects" give "\Inbox/Projects", which the next steps turn into "Inbox/Projects".
            if(itemBase is Folder)
            {
                strIncludeFolders = itemBase.MapiFolder + "/" + itemBase.Name;
            }

            // Leading slashes and backslashes are removed one at a time until none remain, and any
            // remaining backslashes become forward slashes.
            while (strIncludeFolders.Length > 0 && (strIncludeFolders[0] == '\\' || strIncludeFolders[0] == '/'))
                strIncludeFolders = strIncludeFolders.Remove(0, 1);
            // n1558: Replace all "\\" by "/" = SN-25976
            strIncludeFolders = strIncludeFolders.Replace('\\', '/');

            // SourceRootFolder is sent only when the pattern gave an original folder and the build
            // major is not 847.
            if(!string.IsNullOrEmpty(strOriginalFolder) && m_buildNumber.iBuildMajor != 847)
            {
                cmd.Parameters.Add("SourceRootFolder", strOriginalFolder);
            }

            // Public folder restores keep only the last path segment, so "Team/Shared/Docs"
            // becomes "Docs".
            if(bPublicFolderRecovery)
            {
                string[] arrFolderParts = strIncludeFolders.Split(new char[] { '/', '\\'});
                strIncludeFolders = arrFolderParts[arrFolderParts.Length - 1];
            }

            // No IncludeFolders filter for an empty path, for the root MAPI folder or for a
            // whole-mailbox item.
            if (!string.IsNullOrEmpty(strIncludeFolders) && !itemBase.IsRootMapiFolder() && itemBase.Type != EType.M_MAILBOX)
            {
                cmd.Parameters.Add("IncludeFolders", strIncludeFolders);
            }

            if(!string.IsNullOrEmpty(strTargetFolder))
            {
                cmd.Parameters.Add("TargetRootFolder", strTargetFolder);
            }

            if(m_buildNumber.iProductMajor == 15
            && m_buildNumber.iBuildMajor == 620)
            {
                // n1309: Restore fails after MS update for MS Exch 2013 CU1
                // 2 - FolderHierarchy
                // 3 - ItemAndFolderHiearchy
                // n1492: Fix MDI exception for f7b.857.RC1
                cmd.Parameters.Add("SkipMerging", 3);
            }

            cmd.Parameters.Add("Confirm", false);

            // The branches below only choose the log message; they do not change the command.
            if(itemBase.Type != EType.M_MAILBOX
                && itemBase.Type != EType.M_RECOVERY_MAILBOX)
            {
                if (pTargetMailbox != null && pTargetMailbox != mailbox)
                {
                    SbcEsTrace.WriteExInfo("Invoke the PS >New-MailboxRestoreRequest for orginal  mailbox '{0}' -> target '{1}', {2} [{3}] within request [{4}]. SourceRootFolder: [{5}] -> TargetRootFolder: [{6}]",
                                                 mailbox.Name, pTargetMailbox.Name,
                                                 itemBase.GetDescription(), strIncludeFolders, strName,
                                                 strOriginalFolder, strTargetFolder);
                }
                else
                {
                    SbcEsTrace.WriteExInfo("Invoke the PS >New-MailboxRestoreRequest for mailbox '{0}', {1} [{2}] within request [{3}]. SourceRootFolder: [{4}] -> TargetRootFolder: [{5}]",
                                                 mailbox.Name,
                                                 itemBase.GetDescription(), strIncludeFolders, strName,
                                                 strOriginalFolder, strTargetFolder);
                }
            }
            else if(pTargetMailbox != null && pTargetMailbox != mailbox)
            {
                SbcEsTrace.WriteExInfo("Invoke the PS >New-MailboxRestoreRequest for original mailbox '{0}' -> target '{1}' within request [{2}]. SourceRootFolder: [{3}] -> TargetRootFolder: [{4}]",
                                            mailbox.Name, pTargetMailbox.Name, strName,
                                            strOriginalFolder, strTargetFolder);
            }
            else if(!string.IsNullOrEmpty(strOriginalFolder) && !string.IsNullOrEmpty(strTargetFolder))
            {
                SbcEsTrace.WriteExInfo("Invoke the PS >New-MailboxRestoreRequest for mailbox '{0}' within request [{1}]. SourceRootFolder: [{2}] -> TargetRootFolder: [{3}]",
                                           mailbox.Name, strName,
                                           strOriginalFolder, strTargetFolder);
            }
            else
            {
                SbcEsTrace.WriteExInfo("Invoke the PS >New-MailboxRestoreRequest for mailbox '{0}' within request [{1}]. SourceStoreMailbox: [{2}] -> TargetMailbox: [{3}]",
                                          mailbox.Name, strName,
                                          sMailboxId, mailbox.LegacyExchangeDN);
            }
            
            return cmd;
        }


        // Restore to original mailbox
        private void NewRestoreRequestInner(ItemBase itemBase,
                                            ItemCollection archieves, ItemCollection mailboxes, ItemCollection publicfolders,
                                            string strRDBId, string strBatchName, string strPatternExp)
        {
            // Restores a single item or mailbox: works out the owning mailbox, finds it among
            // regular, public folder or archive mailboxes, then builds and runs the request. If no
            // mailbox is found, nothing runs and no error is raised.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            bool bPublicFolderRecovery = false;
            bool bArchiveRecovery = false;

            string sMailboxName = string.Empty;
            string sMailboxId = string.Empty;

            Command cmd = null;
            Mailbox pMailbox = null;

            // A Mailbox item is its own owner; any other item takes the name and Id from its
            // Parent.
            if(itemBase is Mailbox)
            {
                sMailboxName = itemBase.Name;
                sMailboxId = itemBase.Id;
            }
            else
            {
                sMailboxName = itemBase.Parent.Name;
                sMailboxId = itemBase.Parent.Id;
            }

            // "Restore-Mailbox without a priori recovery" situation:
            // use ADGuid instead of MbGuid to search the mailbox in recovery storage group
            if(itemBase is RecoveryMailbox)
                pMailbox = FindMaibox(sMailboxName, ((RecoveryMailbox)itemBase).OwnerADGuid,
                                               archieves,
                                               mailboxes,
                                               publicfolders,
                                               out bArchiveRecovery,
                                               out bPublicFolderRecovery);
            // Restore-Mailbox with a priori recovery situation
            else
                pMailbox = FindMaibox(sMailboxName, sMailboxId,
                                               archieves,
                                               mailboxes,
                                               publicfolders,
                                               out bArchiveRecovery,
                                               out bPublicFolderRecovery);

            if(pMailbox != null)
            {
                // A match whose Id differs from the requested Id, while the archives contain the
                // requested Id, is treated as an archive restore.
                if(sMailboxId.Equals(pMailbox.Id) == false
                    && archieves.FindById(sMailboxId) != null)
                {
                    bArchiveRecovery = true;
                }

                cmd = PrepareNewRestoreRequestCommand(itemBase, sMailboxName, sMailboxId, strRDBId, strBatchName, pMailbox,
                                                       strPatternExp,
                                                       bArchiveRecovery, bPublicFolderRecovery);
            }

            if(cmd != null)
                ExecuteCommand(cmd);
        }

        //
        // Restore to original mailbox
        private void NewRestoreRequestInner(string sBatchName, string sSourceId, string sTargetId, string sRdbId)
        {
            // Whole-database variant: the source is the store mailbox Id in the recovery database
            // and the target is the owner's AD Guid; no folder filters are added.
            Command cmd = new Command("New-MailboxRestoreRequest");

            string strRId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string strName = "ZalteTra_" + strRId;

            cmd.Parameters.Add("Name", strName);
            cmd.Parameters.Add("SourceStoreMailbox", sSourceId);
            cmd.Parameters.Add("SourceDatabase", sRdbId);
            cmd.Parameters.Add("TargetMailbox", sTargetId);
            cmd.Parameters.Add("BadItemLimit", 50);
            cmd.Parameters.Add("BatchName", sBatchName);

            // Command set
            ExecuteCommand(cmd);
        }

        //
        // Restore to original mailbox
        public void NewRestoreRequest(ItemBase itemBase, string strBatchName = "", string strPatternExp = "")
        {
            // Starts restore requests for a whole database or a single item. For a database, one
            // request is created per recovery-store mailbox whose owner AD Guid is a current
            // mailbox; failures per mailbox are only logged. Errors mentioning a failed source
            // connection become ConnectMailboxException, others RestoreOperationException.
            try
            {
                // Dictionary.Add in GetMailboxesEx throws on a repeated Guid, which would abort
                // the whole restore here.
                Dictionary<string, string> mailboxesExMap = GetMailboxesEx();
                Database RecoveryDatabase = null;
                Database dbOriginal = null;

                if (itemBase == null) { throw new ArgumentException("Null-reference imap object specified", "imapBase"); }

                // A database item is looked up by its own name; any other item by the name of the
                // database it belongs to.
                if (itemBase.Type == EType.D_MAILBOX_DATABASE)
                {
                    getDBsForRestore(itemBase.Name, out dbOriginal, out RecoveryDatabase);
                }
                else
                {
                    getDBsForRestore(itemBase.Database, out dbOriginal, out RecoveryDatabase);
                }

                ItemCollection archieves = dbOriginal.GetArchiveMailboxes();
                ItemCollection mailboxes = dbOriginal.GetMailboxes();
                if (mailboxes == null) { throw new ArgumentException("Null-reference imap object specified", "mailboxes"); }

                // Restore all
                if (itemBase.Type == EType.D_MAILBOX_DATABASE)
                {
                    SbcEsTrace.WriteExInfo("Invoke the PS >New-MailboxRestoreRequest for database '{0}'. Recovery database '{1}'",
                                                   itemBase.Name, RecoveryDatabase.Name);
                    ItemCollection recoveryStorageMailboxes = GetMailboxStatistic(RecoveryDatabase);
                    foreach (ItemBase recoveryStorageMailboxItem in recoveryStorageMailboxes)
                    {
                        try
                        {
                            RecoveryMailbox recoveryStorageMailbox = (RecoveryMailbox)recoveryStorageMailboxItem;
                            // Only recovery mailboxes whose owner exists as a mailbox in the map
                            // are restored; the others are skipped without a message.
                            if (mailboxesExMap.ContainsKey(recoveryStorageMailbox.OwnerADGuid))
                                NewRestoreRequestInner(strBatchName, recoveryStorageMailbox.Id,
                                                               recoveryStorageMailbox.OwnerADGuid,
                                                               RecoveryDatabase.Id);
                        }
                        catch (Exception e)
                        {
                            SbcEsTrace.WriteWarning("Failed for item \"{0}\". Message: {1}",
                                                         recoveryStorageMailboxItem.Name, e.Message);
                        }
                    }
                }
                else
                {
                    NewRestoreRequestInner(itemBase,
                                       archieves,
                                       mailboxes, dbOriginal.GetPublicFolders(),
                                       RecoveryDatabase.Id, strBatchName, strPatternExp);
                }

            }
            catch (Exception e)
            {
                string strMessage = string.Format("ExchangeManagementShell::NewRestoreRequest: Failed for item [{0}]. {1}", itemBase.Name, e.Message);
                if (e.Message.Contains("Couldn't connect to the source mailbox"))
                {
                    throw new ConnectMailboxException(strMessage);
                }
                else
                {
                    throw new RestoreOperationException(strMessage);
                }
            }
        }

        //
        // Get Mailbox Statistics
        public void GetMailboxStatistics(string strMailboxId, string strDatabaseId)
        {
            // Runs Get-MailboxStatistics for one store mailbox only to raise an exception on
            // errors; its output is discarded.
            try
            {
                RequestCollection requests = new RequestCollection();
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

                Command cmd = new Command("Get-MailboxStatistics");
                cmd.Parameters.Add("StoreMailboxIdentity", strMailboxId);
                cmd.Parameters.Add("Database", strDatabaseId);
                pipeLine.Commands.Add(cmd);

                TraceCommand(cmd);

                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ExchangeManagementShell::GetMailboxStatistics: {0}", e.Message));
            }
        }

        //
        // Get Mailbox Statistic
        public ItemCollection GetMailboxStatistic(Database dbRecovery)
        {
            // Lists the mailboxes stored in a database as RecoveryMailbox objects built from
            // MailboxGuid, DisplayName and OwnerADGuid. A row lacking any of these properties
            // throws PSArgumentException, which is then rewrapped.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
            ItemCollection mailboxes = new ItemCollection();

            try
            {
                Command cmd = new Command("Get-MailboxStatistics");
                cmd.Parameters.Add("Database", dbRecovery.Name);
                pipeLine.Commands.Add(cmd);
                Collection<PSObject> results = pipeLine.Invoke();

                for (int i = 0; i < results.Count; i++)
                {
                    string strMbGuid = string.Empty;
                    // Properties[...] is null when the property does not exist on the object; a
                    // property that exists with a null Value still reaches ToString and throws.
                    if (results[i].Properties["MailboxGuid"] != null)
                    {
                        strMbGuid = results[i].Properties["MailboxGuid"].Value.ToString();
                    }
                    else { throw new System.Management.Automation.PSArgumentException("Failed to get property", "MailboxGuid"); }

                    string strDisplayName = string.Empty;
                    if (results[i].Properties["DisplayName"] != null)
                    {
                        strDisplayName = results[i].Properties["DisplayName"].Value.ToString();
                    }
                    else { throw new System.Management.Automation.PSArgumentException("Failed to get property", "DisplayName"); }

                    string strADGuid = string.Empty;
                    if (results[i].Properties["OwnerADGuid"] != null)
                    {
                        strADGuid = results[i].Properties["OwnerADGuid"].Value.ToString();
                    }
                    else { throw new System.Management.Automation.PSArgumentException("Failed to get property", "OwnerADGuid"); }

                    mailboxes.Add(new RecoveryMailbox(strMbGuid, strDisplayName, strADGuid));
                }
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::GetMailboxStatistic: " + e.Message);
            }

            return mailboxes;
        }

        // Get-MailboxRestoreRequest
        public RequestCollection GetRestoreRequests(string strBatchName = "")
        {
            // Lists restore requests in one batch; the default empty string is still passed as
            // -BatchName.
            try
            {
                RequestCollection requests = new RequestCollection();
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

                Command cmd = new Command("Get-MailboxRestoreRequest");
                cmd.Parameters.Add("BatchName", strBatchName);
                pipeLine.Commands.Add(cmd);
                TraceCommand(cmd);

                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                for (int i = 0; i < results.Count; i++)
                {
                    PSObject result = results[i];
                    // RequestGuid and Status are cast straight from the cmdlet output, so a row
                    // missing either throws and the whole listing fails.
                    string strRequestGuid = ((System.Guid)GetPSObjectProperty(result, "RequestGuid")).ToString();
                    string strName = (string)GetPSObjectProperty(result, "Name");
                    Request.Status enStatus = (Request.Status)GetPSObjectProperty(result, "Status");
                    requests.Add(new Request(strRequestGuid, strName, enStatus));
                }

                return requests;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ExchangeManagementShell::GetRestoreRequests: {0}", e.Message));
            }
        }

        //
        // Resume-MailboxRestoreRequest
        public void ResumeRestoreRequest(Request request)
        {
            try
            {
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

                Command cmd = new Command("Resume-MailboxRestoreRequest");
                // Resumes the request addressed by its Id; Confirm false avoids the prompt.
                cmd.Parameters.Add("Identity", request.Id);
                cmd.Parameters.Add("Confirm", false);
                pipeLine.Commands.Add(cmd);
                TraceCommand(cmd);

                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ExchangeManagementShell::ResumeRestoreRequest: {0}", e.Message));
            }
        }

        //
        // Remove-MailboxRestoreRequest
        public void RemoveRestoreRequest(Request request)
        {
            try
            {
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

                // Get by Name is piped into Remove, so every request with that name is removed,
                // not only the one passed in.
                Command cmdGet = new Command("Get-MailboxRestoreRequest");
                cmdGet.Parameters.Add("Name", request.Name);
                pipeLine.Commands.Add(cmdGet);

                Command cmdRemove = new Command("Remove-MailboxRestoreRequest");
                cmdRemove.Parameters.Add("Confirm", false);
                pipeLine.Commands.Add(cmdRemove);

                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ExchangeManagementShell::RemoveRestoreRequests: {0}", e.Message));
            }
        }

        //
        // Restore Email to mailbox
        public void RestoreEmails(Email[] mails)
        {
            // Restores individual messages by subject and folder from recovery databases. A
            // message without a recovery database is skipped with a message on standard error,
            // while a missing original database aborts the whole batch.
            try
            {
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

                if (mails == null) { throw new ArgumentException("Null-reference emial object specified", "mails"); }

                ExchangeServer exchangeServer = ServerManager.GetServer();
                if (exchangeServer == null) { throw new Exception("Null-reference exchange server object specified"); }

                DatabaseCollection servDatabases = null;
                // The two conditions reduce to exactly Exchange2010; for every other version the
                // null check below throws.
                if (m_enExchangeVer != ExchangeServer.Version.Exchange2007_SP1
                    && m_enExchangeVer == ExchangeServer.Version.Exchange2010)
                {
                    servDatabases = ((exchangeServer as ExchangeServer10).GetDatabases() as DatabaseCollection);
                }
                if (servDatabases == null) throw new Exception("Null-reference databases object specified");

                foreach (Email mail in mails)
                {
                    Database recoveryDatabase = servDatabases.FindRecoveryForDatabase(mail.Database);

                    Database originalDatabase = servDatabases.FindByName(mail.Database) as Database;
                    if (originalDatabase == null) { throw new Exception("Null-reference original databases object"); }

                    ItemCollection sourceMailboxes = originalDatabase.GetMailboxes();

                    if (recoveryDatabase == null)
                    {
                        Console.Error.WriteLine("Failed to get recovery database '{0}' for mail {1}", mail.Database, mail.Name);
                        continue;
                    }

                    if (!recoveryDatabase.Mounted)
                    {
                        if (!recoveryDatabase.AllowFileRestore)
                        {
                            recoveryDatabase.AllowFileRestore = true;
                            SetMailboxDatabase(recoveryDatabase);
                        }
                        MountDatabase(recoveryDatabase);
                    }

                    Mailbox sourceMailbox = (Mailbox)sourceMailboxes.FindByName(mail.Parent.Name);
                    string strParentLegacyDN = string.Empty;
                    // The target is the owning mailbox's legacy DN when that mailbox is attached
                    // to the original database, otherwise the parent's name.
                    if (sourceMailbox != null)
                    {
                        strParentLegacyDN = sourceMailbox.LegacyExchangeDN;
                    }
                    else
                    {
                        if(mail.Parent != null)
                        {
                            strParentLegacyDN = mail.Parent.Name;
                        }
                        else
                        {
                            Console.Error.WriteLine("Error: Post-office item [{0}] couldn't be restored", mail.Name);
                            continue;
                        }
                    }
                    Command cmd = new Command("Restore-Mailbox");
                    cmd.Parameters.Add("Identity", strParentLegacyDN);
                    // The message is selected by subject keywords and its folder, narrowed by a
                    // one-second window on the received time when that time is set.
                    cmd.Parameters.Add("SubjectKeywords", mail.Subject);
                    cmd.Parameters.Add("IncludeFolders", mail.Path);

                    if (mail.Received != DateTime.MinValue)
                    {
                        cmd.Parameters.Add("StartDate", string.Format("{0:yyyy/MM/dd HH:mm:ss}", mail.Received));
                        cmd.Parameters.Add("EndDate", string.Format("{0:yyyy/MM/dd HH:mm:ss}", mail.Received.AddSeconds(1.0)));
                    }
                    cmd.Parameters.Add("Confirm", false);
                    if (exchangeServer.GetVersion() == ExchangeServer.Version.Exchange2010)
                    {
                        cmd.Parameters.Add("RecoveryDatabase", recoveryDatabase.Id);
                    }
                    else
                    {
                        cmd.Parameters.Add("RSGDatabase", recoveryDatabase.Id);
                    }

                    ExecuteCommand(cmd);
                }

            }
            catch (Exception e)
            {
                throw new RestoreOperationException("ExchangeManagementShell::RestoreEmails: " + e.Message);
            }
        }



        // ==================================================================================================
        // STORAGE GROUP   (~~~~~ ONLY EXCHSNGE 2007 ~~~~~)
        //
        // NEW Storage Group
        public void NewStorageGroup(StorageGroup pStorageGroup)
        {
            // Creates a storage group on the local server with its logs under the native log path.
            // On product major 8 it grants SYSTEM GenericAll on the information store container
            // before creation and on the new group afterwards.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                if (pStorageGroup == null) { throw new ArgumentNullException("storage group"); }

                // Management.Automation.RemoteException {"Access to the path 'L:\Microsoft\Exchange Server\Mailbox\Recovery Storage GroupXXXX' is denied.\r\n    + CategoryInfo          : OpenError: (:) [], IOException\r\n
                // n1383: Additional access rights for S\System before creating Storage Group
                if (m_buildNumber.iProductMajor == 8)
                {
                    ADUser systemUser = new ADUser(m_strNTSystemUser, m_strNTSystemUser);
                    // The container DN is built from the server's DN, so a server DN "CN=EX1,..."
                    // gives "CN=InformationStore,CN=EX1,...".
                    string configDN = "CN=InformationStore," + ServerManager.GetServer().DistinguishedName;
                    systemUser.AddAclRuleForObject(configDN,
                                                ActiveDirectoryRights.GenericAll,
                                                AccessControlType.Allow);
                }

                Command cmd = new Command("New-StorageGroup");

                cmd.Parameters.Add("Name", pStorageGroup.Name);
                if (pStorageGroup.Recovery) { cmd.Parameters.Add("Recovery"); }
                cmd.Parameters.Add("Server", ServerManager.GetServer().Name);

                string strLogPath = string.Empty;
                strLogPath = GetDbLogPath();

                if (!string.IsNullOrEmpty(strLogPath))
                {
                    if (!Directory.Exists(strLogPath)) { Directory.CreateDirectory(strLogPath); }
                    cmd.Parameters.Add("LogFolderPath", strLogPath);
                }

                pipeLine.Commands.Add(cmd);
                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                // The group object is updated only when exactly one result returns; the grant
                // below uses its DistinguishedName, which otherwise keeps the caller's value.
                if ((results.Count > 0) && (results.Count <= 1))
                {
                    PSObject result = results[0];
                    string strId = string.Empty;
                    strId = ((Guid)GetPSObjectProperty(result, "Guid")).ToString();
                    string strName = string.Empty;
                    strName = (string)GetPSObjectProperty(result, "Name");
                    string strDistinguishedName = string.Empty;
                    strDistinguishedName = (string)GetPSObjectProperty(result, "DistinguishedName");
                    bool bRecovery = false;
                    bRecovery = (bool)GetPSObjectProperty(result, "Recovery");

                    strLogPath = string.Empty;
                    strLogPath = GetPSObjectProperty(result, "LogFolderPath").ToString();

                    pStorageGroup.Id = strId;
                    pStorageGroup.Name = strName;
                    pStorageGroup.Recovery = bRecovery;
                    pStorageGroup.DistinguishedName = strDistinguishedName;
                    pStorageGroup.LogFolderPath = strLogPath;
                }

                if (m_buildNumber.iProductMajor == 8)
                {
                    ADUser systemUser = new ADUser(m_strNTSystemUser, m_strNTSystemUser);
                    systemUser.AddAclRuleForObject(pStorageGroup.DistinguishedName,
                                                ActiveDirectoryRights.GenericAll,
                                                AccessControlType.Allow);
                }
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::NewStorageGroup: " + e.Message);
            }
        }

        //
        // Get Storage Groups
        public ItemCollection GetStorageGroups()
        {
            // A null parent means no Server filter, so storage groups from every server in scope
            // are listed.
            return GetStorageGroups(null);
        }

        // Get Storage Groups
        public ItemCollection GetStorageGroups(ItemBase parent)
        {
            // Lists storage groups, filtered by the parent's Id when it has one, otherwise by its
            // name. On any failure the error is written to standard error and null is returned
            // instead of throwing.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            ItemCollection storageGroups = new ItemCollection();

            try
            {
                Command cmd = new Command("Get-StorageGroup");
                if (parent != null)
                {
                    if (string.IsNullOrEmpty(parent.Id)) { cmd.Parameters.Add("Server", parent.Name); }
                    else { cmd.Parameters.Add("Server", parent.Id); }
                }
                pipeLine.Commands.Add(cmd);

                TraceCommand(cmd);

                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                for (int i = 0; i < results.Count; i++)
                {
                    PSObject result = results[i];

                    bool bCircularLogging = false;
                    bCircularLogging = (bool)GetPSObjectProperty(result, "CircularLoggingEnabled");
                    string strDistinguishedName = string.Empty;
                    strDistinguishedName = (string)GetPSObjectProperty(result, "DistinguishedName");
                    string strLogFolderPath = string.Empty;
                    strLogFolderPath = GetPSObjectProperty(result, "LogFolderPath").ToString();
                    string strId = string.Empty;
                    strId = ((Guid)GetPSObjectProperty(result, "Guid")).ToString();
                    string strName = (string)GetPSObjectProperty(result, "Name");
                    bool bRecovery = false;
                    bRecovery = (bool)GetPSObjectProperty(result, "Recovery");

                    StorageGroup storageGroup = new StorageGroup(strName, strId, bRecovery);
                    if (parent != null) { storageGroup.Parent = parent; }
                    storageGroup.CircularLogging = bCircularLogging;
                    storageGroup.DistinguishedName = strDistinguishedName;
                    storageGroup.LogFolderPath = strLogFolderPath;

                    storageGroups.Add(storageGroup);
                }
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("ExchangeManagementShell::GetMailboxDatabase: " + e.Message);
                storageGroups = null;
            }

            pipeLine.Commands.Clear();

            return storageGroups;
        }

        //
        // Remove Storage Group
        public void RemoveStorageGroup(StorageGroup pStorageGroup)
        {
            // Removes every database in the group first (each one dismounted and removed), then
            // the group by name; the first failure stops the rest.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                if (pStorageGroup == null) { throw new ArgumentNullException("storage group"); }

                foreach (Database database in pStorageGroup.Databases) { RemoveMailboxDatabase(database); }

                Command cmd = new Command("Remove-StorageGroup");

                cmd.Parameters.Add("Identity", pStorageGroup.Name);
                cmd.Parameters.Add("Confirm", false);
                pipeLine.Commands.Add(cmd);
                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::RemoveStorageGroup: " + e.Message);
            }
        }



        // ==============================================================================
        // MAILBOX DATABASE
        //
        // Get Mailbox Databases
        public ItemCollection GetMailboxDatabases()
        {
            // A null parent means no filter, so databases from every server in scope are listed.
            return GetMailboxDatabases(null);
        }

        // Get Mailbox Databases
        public ItemCollection GetMailboxDatabases(ItemBase parent)
        {
            // Lists mailbox databases with -Status so Mounted is filled. The filter keyword is
            // StorageGroup for major 8 and Server for 14 and above; any other major value throws
            // before a cmdlet runs.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
            DatabaseCollection databases = new DatabaseCollection();

            try
            {
                Command cmd = new Command("Get-MailboxDatabase");
                string strKeyWord = "Unknown";

                if (m_buildNumber.iProductMajor == 8)
                {
                    strKeyWord = "StorageGroup";
                }
                else if (m_buildNumber.iProductMajor >= 14)
                {
                    strKeyWord = "Server";
                }
                else
                {
                    throw new Exception("Unknown or unsupported MS Exchange Server version.");
                }

                if (parent != null)
                {
                    // The parent's Id is used when set, otherwise its Path.
                    if (string.IsNullOrEmpty(parent.Id)) { cmd.Parameters.Add(strKeyWord, parent.Path); }
                    else { cmd.Parameters.Add(strKeyWord, parent.Id); }
                }

                cmd.Parameters.Add("Status");
                pipeLine.Commands.Add(cmd);

                TraceCommand(cmd);

                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                for (int i = 0; i < results.Count; i++)
                {
                    PSObject result = results[i];

                    bool bCircularLogging = false;
                    if (GetPSObjectProperty(result, "CircularLoggingEnabled") != null)
                    {
                        bCircularLogging = (bool)GetPSObjectProperty(result, "CircularLoggingEnabled");
                    }
                    string strId = string.Empty;
                    strId = ((Guid)GetPSObjectProperty(result, "Guid")).ToString();

                    string strName = string.Empty;
                    strName = (string)GetPSObjectProperty(result, "Name");
                    string strDistinguishedName = string.Empty;
                    strDistinguishedName = (string)GetPSObjectProperty(result, "DistinguishedName");
                    bool bRecovery = false;
                    bRecovery = (bool)GetPSObjectProperty(result, "Recovery");
                    bool bMounted = false;
                    if (GetPSObjectProperty(result, "Mounted") != null)
                    {
                        bMounted = (bool)GetPSObjectProperty(result, "Mounted");
                    }
                    bool bAllowFileRestore = false;
                    bAllowFileRestore = (bool)GetPSObjectProperty(result, "AllowFileRestore");
                    string strOriginalDatabase = string.Empty;
                    if (GetPSObjectProperty(result, "OriginalDatabase") != null)
                    {
                        strOriginalDatabase = GetPSObjectProperty(result, "OriginalDatabase").ToString();
                    }
                    string strLogPath = string.Empty;
                    if (GetPSObjectProperty(result, "LogFolderPath") != null)
                    {
                        strLogPath = GetPSObjectProperty(result, "LogFolderPath").ToString();
                    }

                    string strEdbPath = string.Empty;
                    strEdbPath = GetPSObjectProperty(result, "EdbFilePath").ToString();
                    string strServerName = string.Empty;
                    if (GetPSObjectProperty(result, "Server") != null)
                    {
                        strServerName = GetPSObjectProperty(result, "Server").ToString();
                    }
                    // Names are stored as "Server/Name", so database Mail01 on EX1 becomes
                    // "EX1/Mail01", and one without a Server value becomes "/Mail01".
                    strName = string.Format("{0}/{1}", strServerName, strName);  //Add server to save name for verify

                    Database database = new Database(strName, strId, bRecovery);
                    database.CircularLogging = bCircularLogging;
                    database.Type = EType.D_MAILBOX_DATABASE;
                    database.DistinguishedName = strDistinguishedName;

                    database.Mounted = bMounted;
                    database.AllowFileRestore = bAllowFileRestore;
                    database.OriginalDatabase = strOriginalDatabase;
                    database.LogFolderPath = strLogPath;
                    database.EdbFilePath = strEdbPath;

                    if (parent != null) { database.Parent = parent; }

                    databases.Add(database);
                }

            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::GetMailboxDatabases: " + e.Message);
            }

            return databases;
        }

        // Get Mailbox Database Status
        public ItemCollection GetMailboxDatabaseStatus(bool bRecoveryFlag)
        {
            // Returns the copy status of every database whose Recovery flag equals bRecoveryFlag.
            // Get-MailboxDatabase output is filtered by where-object and piped into
            // Get-MailboxDatabaseCopyStatus.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            DatabaseCollection databases = new DatabaseCollection();

            try
            {
                pipeLine.Commands.Add(new Command("Get-MailboxDatabase"));
                Command cmdWhere = new Command("where-object");
                // The bool formats as True or False, so true yields the filter "$_.Recovery -eq
                // $True".
                ScriptBlock filter = ScriptBlock.Create(string.Format("$_.Recovery -eq ${0}", bRecoveryFlag));
                cmdWhere.Parameters.Add("FilterScript", filter);
                pipeLine.Commands.Add(cmdWhere);
                pipeLine.Commands.Add(new Command("Get-MailboxDatabaseCopyStatus"));

                Collection<PSObject> results = pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);

                for (int i = 0; i < results.Count; i++)
                {
                    PSObject result = results[i];
                    string strName = string.Empty;
                    strName = (string)GetPSObjectProperty(result, "Name");

                    CopyStatus enStatus = CopyStatus.Unknown;
                    enStatus = (CopyStatus)GetPSObjectProperty(result, "Status");

                    // Copy-status names like "Mail01\EX1" are turned into "EX1/Mail01" to match
                    // the naming in GetMailboxDatabases; a name with no separator stays as it is.
                    string[] strParsedName = strName.Split(new char[] { '\\', '/'});
                    if (strParsedName.Length > 1)
                    {
                        strName = string.Format("{0}/{1}", strParsedName[1], strParsedName[0]);
                    }

                    SbcEsTrace.WriteTrace("Database: {0}; Status: {1};", strName, enStatus);

                    Database database = new Database(strName, enStatus);
                    database.Recovery = bRecoveryFlag;

                    databases.Add(database);
                }
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::GetMailboxDatabaseStatus: " + e.Message);
            }

            return databases;
        }

        //
        // Get Public Folder Database
        public ItemCollection GetPublicFolderDatabase()
        {
            return GetPublicFolderDatabase(null);
        }

        // Get Public Folder Database
        // Get-PublicFolderDatabase [-GetBackupTime]
        //
        public ItemCollection GetPublicFolderDatabase(ItemBase parent)
        {
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
            DatabaseCollection databases = new DatabaseCollection();

            try
            {
                Command cmd = new Command("Get-PublicFolderDatabase");
                string strKeyWord = "Unknown";

                // Relies on m_enExchangeVer and the enum's ordering: 2013 and later, and anything
                // ordered below 2007 SP1, get an empty list. 2010 filters by Server and 2007 by
                // StorageGroup.
                if (m_enExchangeVer >= ExchangeServer.Version.Exchange2013)
                {
                    // Not supported from Exchange 2013
                    return databases;
                }

                if (m_enExchangeVer >= ExchangeServer.Version.Exchange2010)
                {
                    strKeyWord = "Server";
                }
                else if (m_enExchangeVer >= ExchangeServer.Version.Exchange2007_SP1)
                {
                    strKeyWord = "StorageGroup";
                }
                else
                {
                    // Support format of MS Exch 8 and higher
                    return databases;
                }

                if (parent != null)
                {
                    if (string.IsNullOrEmpty(parent.Id)) { cmd.Parameters.Add(strKeyWord, parent.Path); }
                    else { cmd.Parameters.Add(strKeyWord, parent.Id); }
                }

                cmd.Parameters.Add("Status");
                pipeLine.Commands.Add(cmd);

                TraceCommand(cmd);

                // The error stream is not checked here, so only exceptions thrown by Invoke or by
                // reading the rows reach the catch.
                Collection<PSObject> results = pipeLine.Invoke();

                for (int i = 0; i < results.Count; i++)
                {
                    PSObject result = results[i];
                    string strId = string.Empty;
                    strId = ((Guid)GetPSObjectProperty(result, "Guid")).ToString();
                    string strName = (string)GetPSObjectProperty(result, "Name");
                    string strDistinguishedName = string.Empty;
                    strDistinguishedName = (string)GetPSObjectProperty(result, "DistinguishedName");
                    bool bMounted = false;
                    if (GetPSObjectProperty(result, "Mounted") != null)
                    {
                        bMounted = (bool)GetPSObjectProperty(result, "Mounted");
                    }
                    bool bAllowFileRestore = false;
                    bAllowFileRestore = (bool)GetPSObjectProperty(result, "AllowFileRestore");
                    string strLogPath = string.Empty;
                    if (GetPSObjectProperty(result, "LogFolderPath") != null)
                    {
                        strLogPath = GetPSObjectProperty(result, "LogFolderPath").ToString();
                    }
                    string strEdbPath = string.Empty;
                    strEdbPath = GetPSObjectProperty(result, "EdbFilePath").ToString();

                    string strOriginalDatabase = string.Empty;
                    bool bRecovery = false;
                    

                    // Recovery and OriginalDatabase are not read from the result; every public
                    // folder database is recorded as non-recovery with an empty original database.
                    Database database = new Database(strName, strId, false);
                    database.Type = EType.D_PUBLIC_FOLDER;
                    database.DistinguishedName = strDistinguishedName;
                    database.Recovery = bRecovery;
                    database.Mounted = bMounted;
                    database.AllowFileRestore = bAllowFileRestore;
                    database.OriginalDatabase = strOriginalDatabase;
                    database.LogFolderPath = strLogPath;
                    database.EdbFilePath = strEdbPath;
                    databases.Add(database);
                }

            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::GetPublicFolderDatabase: " + e.Message);
            }

            return databases;
        }

        // Get Archieve Mailboxes
        public ItemCollection GetArchiveMailboxes(ItemBase parent = null)
        {
            // Returns only the archive mailboxes found in the parent database's statistics. parent
            // must be non-null because its Id is read; on any failure the error goes to standard
            // error and null is returned.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
            ItemCollection archieves = new ItemCollection();

            try
            {
                Command cmd = new Command("Get-MailboxStatistics");
                cmd.Parameters.Add("Database", parent.Id);
                pipeLine.Commands.Add(cmd);

                Collection<PSObject> results = pipeLine.Invoke();

                foreach (PSObject result in results)
                {
                    string strLegacyDN = string.Empty;
                    strLegacyDN = GetPSObjectProperty(result, "LegacyDN").ToString();
                    string strMbGuid = ((Guid)GetPSObjectProperty(result, "MailboxGuid")).ToString();
                    string strDisplayName = string.Empty;
                    strDisplayName = GetPSObjectProperty(result, "DisplayName").ToString();
                    bool bArchiveMailbox = false;
                    if(GetPSObjectProperty(result, "IsArchiveMailbox") != null)
                    {
                        bArchiveMailbox = (bool)GetPSObjectProperty(result, "IsArchiveMailbox");
                    }

                    Mailbox mailbox = new Mailbox(strMbGuid, strDisplayName);
                    mailbox.LegacyExchangeDN = strLegacyDN;
                    mailbox.Archive = bArchiveMailbox;
                    mailbox.Parent = parent;

                    // Every row is turned into a Mailbox, but only those flagged IsArchiveMailbox
                    // are kept.
                    if (bArchiveMailbox) { archieves.Add(mailbox); }
                }

            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("ExchangeManagementShell::GetArchiveMailboxes: " + e.Message);
                archieves = null;
            }

            return archieves;
        }

        // Get-Mailbox get mailboxes
        private Collection<PSObject> InvokeGettingMailboxCommand(ItemBase parent, bool bPublicFolder)
        {
            // Runs Get-Mailbox with ResultSize Unlimited so results are not cut off at the default
            // limit, optionally limited to one database and, on major 15, to public folder
            // mailboxes. Error records are not checked here.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            Command cmd = new Command("Get-Mailbox");
            if (parent != null)
            {
                cmd.Parameters.Add("Database", parent.Id);
            }
            if(m_buildNumber.iProductMajor >= 14
                && parent == null)
            {
                //
                // Exchange 2010 SP1:
                // Starting in Exchange 2010 Service Pack 1 (SP1), the IgnoreDefaultScope switch is
                // required when the Database or Server parameters are not used.
                //
                cmd.Parameters.Add("IgnoreDefaultScope", true);
            }
            if (bPublicFolder
                && m_buildNumber.iProductMajor >= 15)
            {
                cmd.Parameters.Add("PublicFolder", true);
            }
            cmd.Parameters.Add("ResultSize", "Unlimited");
            pipeLine.Commands.Add(cmd);

            TraceCommand(cmd);

            return pipeLine.Invoke();
        }
        
        // Get Mailboxes Ex has ADGuid as id 
        private Dictionary<string,string> GetMailboxesEx()
        {
            // Maps each mailbox's AD Guid to its Name over every mailbox in scope;
            // NewRestoreRequest uses it to check whether a recovery mailbox's owner still exists.
            Dictionary<string, string> allMailboxes = new Dictionary<string,string>();

            Collection<PSObject> results = InvokeGettingMailboxCommand(null, false);
            
            foreach (PSObject result in results)
            {
                string strMailboxName = GetPSObjectProperty(result, "Name").ToString();
                string strADGuid = GetPSObjectProperty(result, "Guid").ToString();

                // Adding the value with ADGuid as a key
                allMailboxes.Add(strADGuid, strMailboxName);
            }
            return allMailboxes;
        }

        // Get Mailboxes
        public ItemCollection GetMailboxes(ItemBase parent = null, bool bPublicFolder = false)
        {
            // Builds Mailbox objects from Get-Mailbox. It skips hidden and service mailboxes and,
            // for public folder mailboxes, also loads their folder tree. On any failure it writes
            // to standard error and returns null for the whole list.
            ItemCollection mailboxes = new MailboxCollection();

            try
            {
                Collection<PSObject> results = InvokeGettingMailboxCommand(parent, bPublicFolder);
                
                for (int i = 0; i < results.Count; i++)
                {
                    string strLegacyDN = string.Empty;
                    string strPrimarySmtpAddress = string.Empty;
                    string strSamAccountName = string.Empty;
                    string strName = string.Empty;
                    string strGuid = string.Empty;
                    DateTime? dtCreated = null;
                    DateTime? dtChanged = null;

                    if (results[i].Properties["LegacyExchangeDN"] != null)
                    {
                        strLegacyDN = results[i].Properties["LegacyExchangeDN"].Value.ToString();
                    }

                    if (results[i].Properties["PrimarySmtpAddress"] != null)
                    {
                        strPrimarySmtpAddress = results[i].Properties["PrimarySmtpAddress"].Value.ToString();

                        // Invisible ExchSbcMod mailbox                      
                        if (string.IsNullOrEmpty(strPrimarySmtpAddress)
                            || strPrimarySmtpAddress.Contains(ExchangeServerManager.GetConfiguration().SAMAccount)
                            || (strPrimarySmtpAddress.Contains("DiscoverySearchMailbox")))
                        {
                            // skip this mailbox
                            continue;
                        }
                    }

                    if (results[i].Properties["SamAccountName"] != null)
                    { strSamAccountName = results[i].Properties["SamAccountName"].Value.ToString(); }
                    
                    if (results[i].Properties["WhenCreated"] != null)
                    { dtCreated = (DateTime)results[i].Properties["WhenCreated"].Value; }

                    if (results[i].Properties["WhenChanged"] != null)
                    { dtChanged = (DateTime)results[i].Properties["WhenChanged"].Value; }

                    if (results[i].Properties["Guid"] != null)
                    { strGuid = results[i].Properties["Guid"].Value.ToString(); }

                    if (results[i].Properties["Name"] != null)
                    { strName = results[i].Properties["Name"].Value.ToString(); }

                    Mailbox mailbox = new Mailbox(strSamAccountName, strGuid);
                    mailbox.LegacyExchangeDN = strLegacyDN;
                    mailbox.SmtpAddress = strPrimarySmtpAddress;
                    // .Value on an empty DateTime? throws, so a row without WhenCreated or
                    // WhenChanged makes the whole call return null.
                    mailbox.Created = dtCreated.Value;
                    mailbox.Changed = dtChanged.Value;
                    mailbox.DisplayName = strName;
                    mailbox.PublicFolder = bPublicFolder;
                    if (parent != null) { mailbox.Parent = parent; }

                    mailboxes.Add(mailbox);

                    // Public folders
                    if(bPublicFolder)
                    {
                        mailbox.SubFolders = GetPublicFolders(mailbox);
                    }
                }
            }

            catch (Exception e)
            {
                System.Console.Error.WriteLine("ExchangeManagementShell::GetMailboxes: " + e.Message);
                mailboxes = null;
            }

            return mailboxes;
        }

        //
        // Get Mailbox Permission
        public MailboxPermissionCollection GetMailboxPermission(Mailbox mailbox)
        {
            // Reads each permission entry for a mailbox. AccessRights and Deny are first cast
            // directly and, when the value has a different shape, parsed from its text form. Any
            // other failure writes to standard error and returns null.
            MailboxPermissionCollection mailboxPermissions = new MailboxPermissionCollection();
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                Command cmd = new Command("Get-MailboxPermission");
                cmd.Parameters.Add("Identity", mailbox.Name);
                pipeLine.Commands.Add(cmd);

                Collection<PSObject> results = pipeLine.Invoke();

                foreach (PSObject result in results)
                {
                    MailboxRights[] rights = null;
                    string user = string.Empty;
                    string identity = string.Empty;
                    bool bDeny = false;

                    try
                    {
                        rights = (MailboxRights[])result.Properties["AccessRights"].Value;
                    }
                    catch (Exception)
                    {
                        rights = FetchMailboxRights(result);
                    }

                    try
                    {
                        bDeny = ((SwitchParameter)result.Properties["Deny"].Value).ToBool();
                    }
                    catch (Exception)
                    {
                        bDeny = FetchDeny(result);
                    }

                    user = GetPSObjectProperty(result, "User").ToString();
                    identity = GetPSObjectProperty(result, "Identity").ToString();

                    MailboxPermission mailboxPermission = new MailboxPermission(rights, bDeny, user, identity);

                    mailboxPermissions.Add(mailboxPermission);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ExchangeManagementShell::GetMailboxPermission: " + e.Message);
                mailboxPermissions = null;
            }

            return mailboxPermissions;
        }

        //
        // Add Mailbox Permission
        public void AddMailboxPermission(ADUser user, Mailbox mailbox, MailboxRights accessRights)
        {
            // With a null mailbox, Get-Mailbox is piped into Add-MailboxPermission, so the user
            // gets the rights on every mailbox that Get-Mailbox returns; otherwise only the
            // mailbox with the given SMTP address is changed. The rights enum is passed as its
            // integer value.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                Command cmd = null;

                if (mailbox == null)
                {
                    cmd = new Command("Get-Mailbox");
                    pipeLine.Commands.Add(cmd);

                    cmd = new Command("Add-MailboxPermission");
                    cmd.Parameters.Add("User", user.GetDomainName());
                    cmd.Parameters.Add("AccessRights", (int)accessRights);
                    pipeLine.Commands.Add(cmd);

                    TraceCommand(cmd);
                }
                else
                {
                    cmd = new Command("Add-MailboxPermission");
                    cmd.Parameters.Add("User", user.GetDomainName());
                    cmd.Parameters.Add("Identity", mailbox.SmtpAddress);
                    cmd.Parameters.Add("AccessRights", (int)accessRights);
                    pipeLine.Commands.Add(cmd);

                    TraceCommand(cmd);
                }

                // The error stream is not read here, so only terminating errors from Invoke reach
                // the catch.
                pipeLine.Invoke();

            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::AddMailboxPermission " + e.Message);
            }
        }

        //
        // Remove Mailbox Permission
        public void RemoveMailboxPermission(string strUser, Mailbox mailbox, MailboxRights accessRights)
        {
            // Removes the given rights for a user from the mailbox with the given SMTP address;
            // like AddMailboxPermission, it does not read the error stream.
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                Command cmd = new Command("Remove-MailboxPermission");
                cmd.Parameters.Add("User", strUser);
                cmd.Parameters.Add("Identity", mailbox.SmtpAddress);
                cmd.Parameters.Add("AccessRights", (int)accessRights);
                cmd.Parameters.Add("Confirm", false);
                pipeLine.Commands.Add(cmd);

                pipeLine.Invoke();
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::RemoveMailboxPermission " + e.Message);
            }
        }
        
        //
        // New Mailbox
        public void NewMailbox(Mailbox mailbox)
        {
            Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

            try
            {
                PipelineReader<object> pipeLineError = null;

                if (mailbox == null) { throw new ArgumentNullException("mailbox"); }

                string strDatabaseId = mailbox.Database;

                ExchangeServer exchangeServer = ServerManager.GetServer();
                string strName = mailbox.Name;
                string strAlias = mailbox.Name;
                string strUPN = string.Format("{0}@{1}", strName, exchangeServer.Domain);
                string strOUPath = string.Format("{0}/Users", exchangeServer.Domain);


                char[] temp = "<DEFAULT_MAILBOX_PASSWORD>".ToCharArray();
                SecureString pass = new SecureString();
                foreach (char c in temp)
                {
                    pass.AppendChar(c);
                }

                Command cmd = new Command("New-Mailbox");
                cmd.Parameters.Add("Name", strName);
                cmd.Parameters.Add("Alias", strAlias);
                cmd.Parameters.Add("Database", strDatabaseId);
                cmd.Parameters.Add("UserPrincipalName", strUPN);
                cmd.Parameters.Add("OrganizationalUnit", strOUPath);
                cmd.Parameters.Add("FirstName", strName);
                cmd.Parameters.Add("DisplayName", strName);
                cmd.Parameters.Add("Password", pass);
                cmd.Parameters.Add("ResetPasswordOnNextLogon", false);

                pipeLine.Commands.Add(cmd);
                pipeLine.Invoke();

                // All error records are joined into one message with newlines replaced by spaces,
                // so a multi-line cmdlet error becomes a single line.
                pipeLineError = pipeLine.Error;
                if (pipeLineError.Count > 0)
                {
                    Collection<object> errors = pipeLineError.ReadToEnd();
                    string strErrMessage = string.Empty;
                    foreach (object o in errors) { strErrMessage += o.ToString(); }
                    strErrMessage = strErrMessage.Replace('\n', ' ');
                    throw new System.Exception(strErrMessage);
                }
            }
            catch (Exception e)
            {
                throw new System.Exception("ExchangeManagementShell::NewMailbox: " + e.Message);
            }
        }

        //
        // Enable Mailbox
        public void EnableMailbox(Mailbox mailbox)
        {
            // Enables a mailbox for an existing user by name in the mailbox's database, raising on
            // any error record.
            try
            {
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

                string strDatabaseId = mailbox.Database;
                if (mailbox == null) { throw new ArgumentNullException("mailbox"); }

                Command cmd = new Command("Enable-Mailbox");
                cmd.Parameters.Add("Identity", mailbox.Name);
                cmd.Parameters.Add("Database", mailbox.Database);
                TraceCommand(cmd);

                pipeLine.Commands.Add(cmd);
                pipeLine.Invoke();
                ThrowExceptionIfOccurred(pipeLine);
            }
            catch (Exception e)
            {
                throw new System.Exception("ExchangeManagementShell::EnableMailbox: " + e.Message);
            }
        }

        //
        // Connect Mailbox
        public void ConnectMailbox(Mailbox mailbox)
        {
            // Reattaches a disconnected mailbox to its database. It does nothing when a mailbox
            // with that name is already attached, and it mounts the database first when needed.
            // The database is reloaded afterwards so later lookups see the new mailbox.
            try
            {
                Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
                PipelineReader<object> pipeLineError = null;

                if (mailbox == null) { throw new ArgumentException("Null-reference mailbox object specified", "mailbox"); }

                ExchangeServer exchangeServer = ServerManager.GetServer();
                if (exchangeServer == null) { throw new Exception("Null-reference exchange server object specified"); }

                DatabaseCollection servDatabases = exchangeServer.GetDatabases() as DatabaseCollection;

                if (servDatabases == null) throw new Exception("Null-reference databases object specified");

                Database database = null;
                // 2007 finds the database through its storage group; versions ordered at or above
                // 2010 search the server's list directly; any other version leaves it null and the
                // check below throws.
                if (m_enExchangeVer == ExchangeServer.Version.Exchange2007_SP1)
                {
                    StorageGroup storageGroup = ((exchangeServer as ExchangeServer07).GetStorageGroups().FindByName(mailbox.StorageGroup) as StorageGroup);
                    if (storageGroup == null) { throw new ArgumentException("Null-reference storage group object specified", mailbox.StorageGroup); }
                    database = (Database)storageGroup.Databases.FindByName(mailbox.Database);
                }
                else
                if (m_enExchangeVer >= ExchangeServer.Version.Exchange2010)
                {
                    database = (Database)servDatabases.FindByName(mailbox.Database);
                }

                if (database == null) { throw new ArgumentException("Null-reference database object specified", mailbox.Database); }

                // In case of exchange 2013 the command finishes with error.
                // WARNING: Potential failure: The operation couldn't be performed because the object couldn't be found on the domain controller.
                // Maybe it is because "This task doesn't support server-scoped recipients in the Identity param...". Ignore it!
                if (database.GetMailboxes().FindByName(mailbox.Name) != null)
                {
                    return;
                }

                if (!database.Mounted) { MountDatabase(database); }

                Command cmd = new Command("Connect-Mailbox");
                // The disconnected mailbox is addressed by Id, and the same name is used for both
                // the AD user and the alias.
                cmd.Parameters.Add("Identity", mailbox.Id);
                cmd.Parameters.Add("Database", database.Id);
                cmd.Parameters.Add("User", mailbox.Name);
                cmd.Parameters.Add("Alias", mailbox.Name);
                cmd.Parameters.Add("Confirm", false);

                pipeLine.Commands.Add(cmd);
                pipeLine.Invoke();

                pipeLineError = pipeLine.Error;
                if (pipeLineError.Count > 0)
                {
                    Collection<object> errors = pipeLineError.ReadToEnd();
                    string strErrMessage = string.Empty;
                    foreach (object o in errors) { strErrMessage += o.ToString(); }
                    throw new System.Exception(strErrMessage);
                }

                database.Refresh();
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ExchangeManagementShell::ConnectMailbox: Failed for mailbox [{0}]. {1}",
                                                  mailbox.Name, e.Message));
            }
        }

        // For CUst
        public void EnableMailbox(string strMailbox)
        {
            // For major 14 and above, returns early when Get-Mailbox already finds the identity;
            // otherwise it enables the mailbox in the first non-recovery database.
            try
            {
                if (m_buildNumber.iProductMajor >= 14)
                {
                    Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();
                    Command cmdGetMb = new Command("Get-Mailbox");
                    cmdGetMb.Parameters.Add("Identity", strMailbox);
                    cmdGetMb.Parameters.Add("ResultSize", "Unlimited");
                    pipeLine.Commands.Add(cmdGetMb);

                    // Mail box is already connected
                    if (pipeLine.Invoke().Count > 0) { return; }

                    DatabaseCollection databases = (DatabaseCollection)GetMailboxDatabases();
                    Database db = null;
                    // The loop stops at the first non-recovery database; if every database is a
                    // recovery database, db is left at the last one, and an empty list leaves it
                    // null.
                    foreach (ItemBase item in databases)
                    {
                        db = (Database)item;
                        if (!db.Recovery) { break; }
                    }

                    // db.Name already has the "Server/Name" form from GetMailboxDatabases, so
                    // server EX1, database Mail01 and user jdoe give "\EX1\EX1/Mail01\jdoe".
                    Mailbox mailbox = new Mailbox(string.Format("\\{0}\\{1}\\{2}", this.m_strServerName, db.Name, strMailbox));

                    EnableMailbox(mailbox);
                }
                else
                {
                    throw new Exception("The method is not implemented for current Exchange version (less then 14)");
                }

            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::EnableMailbox: " + e.Message);
            }
        }


        /// <summary>
        /// Installs a Windows feature through a separate runspace with the ServerManager module. It
        /// returns true only when it installed the feature; it returns false on major 8 or below or
        /// when the feature is already installed, and it throws when the feature is not found. The
        /// runspace is closed in finally on every path.
        /// </summary>
        public bool InstallFeature(string strFeature)
        {
            Runspace runspace = null;
            try
            {
                if(m_buildNumber.iProductMajor <= 8)
                    { return false; }

                // Create the default session state.
                InitialSessionState iss = InitialSessionState.CreateDefault();
                // Import the ServerManager module into the PowerShell runspace.
                iss.ImportPSModule(new string[] { "ServerManager" });
                // Create the PowerShell runspace.
                runspace = RunspaceFactory.CreateRunspace(iss);
                // Open the PowerShell runspace.
                runspace.Open();

                Pipeline pipeLine = runspace.CreatePipeline();
                PipelineReader<object> pipeLineError = null;

                if (strFeature == null) { throw new ArgumentNullException("strFeature"); }

                Command cmd = new Command("Get-WindowsFeature");
                cmd.Parameters.Add("Name", strFeature);
                pipeLine.Commands.Add(cmd);

                Collection<PSObject> results = pipeLine.Invoke();
                pipeLineError = pipeLine.Error;
                if (pipeLineError.Count > 0)
                {
                    Collection<object> errors = pipeLineError.ReadToEnd();
                    string strErrMessage = string.Empty;
                    foreach (object o in errors) { strErrMessage += o.ToString(); }
                    strErrMessage = strErrMessage.Replace('\n', ' ');
                    throw new Exception(strErrMessage);
                }

                bool bFond = false;
                bool bInstalled = false;
                foreach (PSObject result in results)
                {
                    // The first result whose Name equals the feature name (ignoring case) is used;
                    // a result with a null Name is accepted as a match as well.
                    if (result.Properties["Name"].Value != null)
                    {
                        string strName = result.Properties["Name"].Value.ToString();
                        if (string.Compare(strName, strFeature, StringComparison.OrdinalIgnoreCase) != 0) { continue; }
                    }

                    bFond = true;

                    // A null Installed value leaves bInstalled false, so the feature is then
                    // installed.
                    if (result.Properties["Installed"].Value == null) { break; }
                    bInstalled = (bool)result.Properties["Installed"].Value;
                    break;
                }

                if (!bFond) { throw new Exception(string.Format("Feature {0} is not found in the system", strFeature)); }

                if (!bInstalled)
                {
                    Pipeline pipeLineInstall = runspace.CreatePipeline();
                    cmd = new Command("Add-WindowsFeature");
                    cmd.Parameters.Add("Name", strFeature);
                    pipeLineInstall.Commands.Add(cmd);

                    pipeLineInstall.Invoke();

                    pipeLineError = pipeLineInstall.Error;
                    if (pipeLineError.Count > 0)
                    {
                        Collection<object> errors = pipeLineError.ReadToEnd();
                        string strErrMessage = string.Empty;
                        foreach (object o in errors) { strErrMessage += o.ToString(); }
                        strErrMessage = strErrMessage.Replace('\n', ' ');
                        throw new System.Exception(strErrMessage);
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::InstallFeature: " + e.Message);
            }
            finally
            {
                if (runspace != null) { runspace.Close(); }
            }

            return false;
        }


        // ==============================================================================
        // INTERNAL FUNCTIONS
        protected ItemCollection GetPublicFolders(Mailbox mailbox)
        {
            // Walks a public folder mailbox's folder tree with a stack of paths. Each pass lists
            // the children of one path (the root on the first pass), adds them under the matching
            // parent folder and pushes their paths. Any failure writes to standard error and
            // returns null.
            ItemCollection publicFolders = new ItemCollection();

            try
            {
                Stack<string> nextLevelFolders = new Stack<string>();
                ItemCollection currentFolders = null;

                do
                {
                    Pipeline pipeLine = m_ExchangeRunSpace.CreatePipeline();

                    Command cmd = new Command("Get-PublicFolder");

                    cmd.Parameters.Add("Mailbox", mailbox.Name);
                    cmd.Parameters.Add("GetChildren", true);
                    cmd.Parameters.Add("ResidentFolders", true);

                    if (nextLevelFolders.Count > 0)
                    {
                        string curPath = nextLevelFolders.Pop();
                        cmd.Parameters.Add("Identity", curPath);
                        // The parent folder object is found again by its full path, so the path
                        // pushed earlier must match what FindByFullPath expects.
                        currentFolders = ((Folder)publicFolders.FindByFullPath(curPath)).SubFolders;
                    }
                    else
                    {
                        currentFolders = publicFolders;
                    }

                    pipeLine.Commands.Add(cmd);

                    Collection<PSObject> results = pipeLine.Invoke();

                    for (int i = 0; i < results.Count; i++)
                    {
                        string strParentPath = GetPSObjectProperty(results[i], "ParentPath").ToString();
                        string strName = GetPSObjectProperty(results[i], "Name").ToString();
                        // Path.Combine("\\", "Team") gives "\Team", which becomes the Identity for
                        // the next pass over that folder's children.
                        string strPath = Path.Combine(strParentPath, strName);

                        nextLevelFolders.Push(strPath);

                        // Children of the root are stored with an empty parent path instead of
                        // "\".
                        if (strParentPath.Equals("\\"))
                        {
                            strParentPath = string.Empty;
                        }

                        currentFolders.Add(new Folder(strName, strParentPath, null));
                    }
                }
                while (nextLevelFolders.Count > 0);

            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ExchangeManagementShell::GetPublicFolders: " + e.Message);
                publicFolders = null;
            }

            return publicFolders;
        }

        // Get value
        protected object GetPSObjectProperty(PSObject psObject, string strProperty)
        {
            // Returns the property value, or null when the object, the property or its value is
            // missing, logging which case it was. Callers that cast or call ToString on the result
            // throw on that null.
            if (psObject == null)
            {
                SbcEsTrace.WriteTrace("ExchangeManagementShell::GetPSObjectProperty: object of the PSObject type has null-reference. Property [{0}]", strProperty);
                return null;
            }

            if (psObject.Properties[strProperty] == null)
            {
                SbcEsTrace.WriteTrace("ExchangeManagementShell::GetPSObjectProperty: Property [{0}] is not found in the PSObject", strProperty);
                return null;
            }

            if (psObject.Properties[strProperty].Value == null)
            {
                SbcEsTrace.WriteTrace("ExchangeManagementShell::GetPSObjectProperty: Property [{0}] hasn't value", strProperty);
                return null;
            }
            return psObject.Properties[strProperty].Value;
        }


        // Fetching
        protected MailboxRights[] FetchMailboxRights(PSObject result)
        {
            // Recovers rights from the text form of AccessRights by substring matching on seven
            // names, in a fixed order; "FullAccess, ReadPermission" yields [FullAccess,
            // ReadPermission]. Any other right is dropped, and a missing property returns null.
            MailboxRights[] rights = null;

            if (result.Properties["AccessRights"] != null)
            {
                string strAccessRights = ((PSObject)result.Properties["AccessRights"].Value).ToString();

                Collection<MailboxRights> convert = new Collection<MailboxRights>();

                if (strAccessRights.Contains("FullAccess")) { convert.Add(MailboxRights.FullAccess); }
                if (strAccessRights.Contains("SendAs")) { convert.Add(MailboxRights.SendAs); };
                if (strAccessRights.Contains("ExternalAccount")) { convert.Add(MailboxRights.ExternalAccount); }

                if (strAccessRights.Contains("DeleteItem")) { convert.Add(MailboxRights.DeleteItem); }
                if (strAccessRights.Contains("ReadPermission")) { convert.Add(MailboxRights.ReadPermission); }
                if (strAccessRights.Contains("ChangePermission")) { convert.Add(MailboxRights.ChangePermission); }
                if (strAccessRights.Contains("ChangeOwner")) { convert.Add(MailboxRights.ChangeOwner); }

                rights = new MailboxRights[convert.Count];
                int i = 0;
                foreach (MailboxRights right in convert) { rights[i++] = right; }
            }
            return rights;
        }

        /// <summary>
        /// Reads the relocation pattern for one mailbox. Entries are separated by commas and a
        /// source and destination by "==::==". The last matching entry sets the original folder,
        /// the target folder and an optional target mailbox. The full mailbox list is fetched
        /// first, on every call.
        /// </summary>
        protected void ParseRelocationPattern(string strPatternExp, string strMailboxName,
                                              out string strOriginalFolder, out Mailbox pTargetMailbox, out string strTargetFolder)
        {
            ItemCollection mailboxes = GetMailboxes();

            pTargetMailbox = null;
            strOriginalFolder = string.Empty;
            strTargetFolder = string.Empty;

            try
            {
                // Split all pairs <original folder, destination folder>
                foreach (string strPair in strPatternExp.Split(new char[] { ',' }))
                {
                    // Split original folder and destination folder
                    // Example 1: Split
                    // For exchange2010 case strPair has format "SourceFolder==::=="+ targetFolderSubStr + TargetFile.User;
                    // targetFolderSubStr = "==::==/" || "/" || ""
                    string[] arrSourceDestFolder = strPair.Split(new string[] {"==::=="}, StringSplitOptions.None);

                    // A source matches when it contains the mailbox name; an entry with no
                    // "==::==" has no destination and is ignored, so an empty pattern leaves every
                    // output empty.
                    for (int i = 0; i < arrSourceDestFolder.Length; i += 2)
                    {
                        if ((i + 1) < arrSourceDestFolder.Length && arrSourceDestFolder[i].Contains(strMailboxName))
                        {
                            // Parse original folder
                            // Remove leading user and slashes
                            string[] arrFolderParts = arrSourceDestFolder[i].Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                            // The last source segment becomes the original folder unless it is the
                            // mailbox name or "*"; it is URL-decoded ("My%20Folder" becomes "My
                            // Folder") and has "#" removed. With "db/jdoe/Inbox" and mailbox
                            // "jdoe", the result is "Inbox".
                            if (!strMailboxName.Equals(arrFolderParts[arrFolderParts.Length - 1], StringComparison.CurrentCultureIgnoreCase)
                                    && arrFolderParts[arrFolderParts.Length - 1] != "*")
                            {
                                // URL decode because we use URL encoding in BSC URI creatiing
                                strOriginalFolder = HttpUtility.UrlDecode(arrFolderParts[arrFolderParts.Length - 1]);
                                strOriginalFolder = strOriginalFolder.Replace("#", string.Empty);
                            }

                            // Parse destination folder
                            string[] arrTargetPathParts = arrSourceDestFolder[i + 1].Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                            // The last destination segment is the target folder: "/alice/Restored"
                            // gives "Restored".
                            strTargetFolder = arrTargetPathParts[arrTargetPathParts.Length - 1];

                            // With more than one destination segment, the first segment whose part
                            // before "=" names an existing mailbox becomes the target; in
                            // "/alice/Restored", "alice" is checked first.
                            if (arrTargetPathParts.Length > 1)
                            {
                                foreach (string strItem in arrTargetPathParts)
                                {
                                    string strId = strItem.Split(new char[] { '=' })[0];
                                    ItemBase foundMailbox = mailboxes.FindByName(strId);
                                    if(foundMailbox != null)
                                    {
                                        pTargetMailbox = (Mailbox)foundMailbox;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("ExchangeManagementShell::ParseRelocationPattern: " + e.Message);
            }
        }

        /// <summary>
        /// Fallback for Deny: true when the text form of the value contains "True", and false when
        /// the property is missing.
        /// </summary>
        protected bool FetchDeny(PSObject result)
        {
            bool bResult = false;
            if (result.Properties["Deny"] != null)
            {
                bResult = ((PSObject)result.Properties["Deny"].Value).ToString().Contains("True");
            }
            return bResult;
        }

        // Throw Exception If Occurred
        protected void ThrowExceptionIfOccurred(Pipeline pipeLine)
        {
            // Turns pending error records into one exception. Read takes a single item from the
            // error stream; when it is not a Collection of ErrorRecord the cast fails and that
            // item's text alone becomes the message.
            PipelineReader<object> pipeLineError = pipeLine.Error;
            Collection<ErrorRecord> errors = null;
            object objTextErrors = null;

            if (pipeLineError.Count > 0)
            {
                objTextErrors = pipeLineError.Read();
                try
                {
                    errors = (Collection<ErrorRecord>)objTextErrors;
                }
                catch (Exception)
                {
                    throw new System.Exception(objTextErrors.ToString());
                }

                string strErrMessage = string.Empty;
                // When the cast succeeds, the text of every record in the collection is joined
                // without separators.
                foreach (ErrorRecord errorRecord in errors)
                {
                    strErrMessage += errorRecord.ToString();
                }

                throw new System.Exception(strErrMessage);
            }
        }

        // Trace Powershell Command
        protected void TraceCommand(Command pCommand)
        {
            // Writes the cmdlet name and each parameter's name and value to the trace; a switch
            // shows an empty value, and a parameter that fails to format is logged by its
            // exception message and skipped.
            if (pCommand == null) { throw new Exception("Null-reference 'command' object specified"); }

            // PowerShell part of command
            SbcEsTrace.WriteTrace(string.Format("Power Shell command: {0}", pCommand.CommandText));

            // Parameters
            CommandParameterCollection pParameters = pCommand.Parameters;

            for (int i = 0; i < pParameters.Count; i++)
            {
                try
                {
                    CommandParameter pCmdParam = pParameters[i];
                    SbcEsTrace.WriteTrace(string.Format("Parameter: Name [{0}]; \t\t Value [{1}]", pCmdParam.Name, pCmdParam.Value));
                }
                catch (Exception e)
                {
                    SbcEsTrace.WriteTrace(e.Message);
                }
            }
        }

        // Trace All PS Properties 
        protected void TraceProperties(PSObject psObj)
        {
            // Dumps every property name and value of an object to the trace; a property whose
            // getter throws is logged by its exception message and the dump continues.
            if (psObj == null) { throw new Exception("Null-reference 'PSObject' object specified"); }

            SbcEsTrace.WriteTrace("=========== BEGIN PROPERTIES DUMP");
            foreach (PSPropertyInfo psPropertyInfo in psObj.Properties)
            {
                try
                {
                    SbcEsTrace.WriteTrace(string.Format("Property: Name [{0}]; \t\t Value [{1}]", psPropertyInfo.Name, psPropertyInfo.Value));
                }
                catch (Exception e)
                {
                    SbcEsTrace.WriteTrace(e.Message);
                }
            }
            SbcEsTrace.WriteTrace("=========== END PROPERTIES DUMP");
        }
    }
}
