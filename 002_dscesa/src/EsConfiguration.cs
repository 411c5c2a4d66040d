/*
 * Two implementations of IEsConfiguration hold the account, domain, password, server URL and WinRM
 * values read elsewhere. The default one fills itself from the Windows identity running the
 * process, and the manual one starts empty and is filled property by property in
 * ExchangeServerManager.HandleConfigurations.
 */
using System;
using System.Security.Principal;

namespace ZalteTra
{
    class EsDefaultConfiguration : IEsConfiguration
    {
        public string User { get; set; }
        public string Domain { get; set; }
        public string SAMAccount { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }
        public string WinRM { get; set; }

        EwsCommandLine _CmdLine = null;

        public EsDefaultConfiguration()
        {
            GetSettingsFromCurrent();
        }

        private void GetSettingsFromCurrent()
        {
            WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            string[] strArray = wp.Identity.Name.Split('\\');
            if (strArray.Length == 2)
            {
                Domain = strArray[0];
                User = strArray[1];
            }
            else
            {
                throw new ArgumentException("Current user name '" + wp.Identity.Name + "' has invalid format");
            }

            // SAMAccount gets the bare user part, without the domain.
            SAMAccount = User;
        }
    }

    class EsManualConfiguration : IEsConfiguration
    {
        public string User { get; set; }
        public string Domain { get; set; }
        public string SAMAccount { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }
        public string WinRM { get; set; }

        public EsManualConfiguration()
        {
        }
    }
}
