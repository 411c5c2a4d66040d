using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IO = System.IO;

namespace ZalteTra
{
 
    /**
        Checks that the process user has the permissions required for Exchange backup/restore
    */
    public class UserPermissionCheck : Operation
    {
        /**
            Constructor
        */
        public UserPermissionCheck()
            : base(null)
        {
        }
        /// <summary>
        /// Builds an ADUser from the current Windows identity, using the whole name as the item
        /// name and its last segment as the account key. It throws InvalidOperationException first
        /// when no directory record was found, and then when neither the Organization Management
        /// flag nor the Domain Admins flag is set.
        /// </summary>
        public override void Execute()
        {
            // Split always returns at least one element, even for a name with no separator, so the
            // last element always exists; for "CORP\backup" it is "backup".
            string[] pathParts = System.Security.Principal.WindowsIdentity.GetCurrent().Name.Split(new[] { '/', '\\' });
            // is the current process user valid
            ADUser adUser = new ADUser(System.Security.Principal.WindowsIdentity.GetCurrent().Name, pathParts[pathParts.Length - 1]);
            // Validate only reports what the constructor's lookup stored. It is false when neither
            // the sAMAccountName search nor the displayName fallback found a user.
            if (!adUser.Validate())
            {
                throw new System.InvalidOperationException
                    ("The running process user name is either invalidate or not found in the Active Directory");
            }

            // check if the user is valid for the operation
            if (!adUser.IsBelongToGroup(ADUser.Members.Organization_Management) &&
                !adUser.IsBelongToGroup(ADUser.Members.Domain_Admins))
            {
                // Relies on flags taken from the memberOf values read during construction, so a
                // user found in the directory but listed in none of the matched groups fails here
                // even though Validate succeeded.
                throw new System.InvalidOperationException
                    ("The TELBEBEX sesam service user does not have the required permissions for Exchange backup/restore. " +
                    "Please make sure the user is a member of the \"Organization Management\" group or \"Domain Admins\" group.");
            }
        }
    }

    /**
        This class is describe capability of active directory user
    */
    public class ADUser : ItemBase
    {
        /// <summary>
        /// Flag values with one bit each, so several memberships can be OR-ed into one value, and
        /// Unknown (0) means none. Create tests its nMembers argument against these bits. The
        /// lookup only ever sets Exchange_Organization_Administrators, Organization_Management and
        /// Domain_Admins.
        /// </summary>
        public enum Members
        {
            Unknown = 0,
            Administrators = 0x0001,
            DnsAdmins = 0x0002,
            DnsUsers = 0x0004,
            Domain_Admins = 0x0008,
            Domain_Users = 0x0010,
            Organization_Management = 0x0020,
            Exchange_Organization_Administrators = 0x0040,
        }

        /// <summary>
        /// Bit set of the memberships found by Initialize. It stays 0 when the user is not found,
        /// so IsBelongToGroup then returns false for every flag.
        /// </summary>
        protected ADUser.Members m_groups = 0;
        /// <summary>
        /// Set to true only at the end of a successful Initialize lookup; Validate returns it.
        /// </summary>
        protected bool m_bValid = false;
        /// <summary>
        /// Domain name read from the shared configuration in the constructor; every domain bind in
        /// this class uses it.
        /// </summary>
        protected string m_strDomain = string.Empty;
        /// <summary>
        /// Distinguished name of the user, filled only by Create after the account is written.
        /// AddToMember adds this value to a group's member attribute, so it stays empty unless
        /// Create has run first.
        /// </summary>
        protected string m_strUserDn = string.Empty;
        /// <summary>
        /// Account name used as the search key in Initialize and as samAccountName when Create
        /// writes a new account.
        /// </summary>
        protected string m_strSAM = string.Empty;

        /// <summary>
        /// strUser goes to the base item as its name, and strSAM is the lookup key. The directory
        /// query runs inside the constructor, so each new ADUser costs a domain bind and up to two
        /// searches, and a missing user is reported only through Validate.
        /// </summary>
        public ADUser(string strUser, string strSAM)
            : base(EType.AD_USER, strUser)
        {
            this.m_strDomain = ExchangeServerManager.GetConfiguration().Domain;
            this.m_strSAM = strSAM;

            // Must come after the domain and SAM assignments above, because Initialize reads both.
            Initialize();
        }

        /// <summary>
        /// Creates the account under the first object whose CN is Users, as a user child named
        /// "CN=" plus the item name. It commits samAccountName, displayName and the password one
        /// step at a time, works out the distinguished name, joins the groups whose bits are set in
        /// nMembers, and finally sets userAccountControl. When no Users container is found it
        /// returns without creating anything or throwing.
        /// </summary>
        public void Create(string strPassword, int nMembers)
        {
            SbcEsTrace.WriteTrace("Connecting to LDAP server: {0}", m_strDomain);

            System.DirectoryServices.ActiveDirectory.DirectoryContext context = new System.DirectoryServices.ActiveDirectory.DirectoryContext(
                System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, m_strDomain);
            using (System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context))
            {
                using (System.DirectoryServices.DirectoryEntry de = domain.GetDirectoryEntry())
                {
                    using (System.DirectoryServices.DirectorySearcher ds = new System.DirectoryServices.DirectorySearcher(de))
                    {
                        // Set the DirectorySearcher filters
                        ds.PageSize = 1000;
                        ds.CacheResults = false;
                        // FindOne takes only the first object with CN=Users anywhere under the
                        // domain root, and the new account is created inside that object.
                        ds.Filter = "(CN=Users)";
                        SbcEsTrace.WriteTrace("Set filter for searching: {0}", ds.Filter);

                        // Search for all objects
                        System.DirectoryServices.SearchResult rs = ds.FindOne();
                        if (rs == null)
                        {
                            // Nothing has been written yet, so returning here leaves the directory
                            // unchanged and gives the caller no error.
                            return;
                        }

                        // Get the Users container
                        System.DirectoryServices.DirectoryEntry deUsers = rs.GetDirectoryEntry();
                        
                        // Add the user to the container
                        System.DirectoryServices.DirectoryEntry deBox = deUsers.Children.Add("CN=" + this.m_strName, "user");
                        SbcEsTrace.WriteTrace("Adding attributes to user to be created ...");

                        SbcEsTrace.WriteTrace("Set attribute [samAccountName]: {0}", m_strSAM);
                        deBox.Properties["samAccountName"].Value = m_strSAM;
                        // This first commit writes the new object to the directory, so the later
                        // attribute, password and group steps all act on an account that already
                        // exists.
                        deBox.CommitChanges();

                        SbcEsTrace.WriteTrace("Set attribute [displayName]: {0}", m_strName);
                        deBox.Properties["displayName"].Value = m_strName;
                        deBox.CommitChanges();

                        // The password is set through the entry's native SetPassword method with
                        // strPassword as given, and it is committed separately just below.
                        deBox.Invoke("SetPassword", new object[] { strPassword });
                        deBox.CommitChanges();

                        
                        SbcEsTrace.WriteTrace("User is created in AD: {0}", deBox.Name);

                        string strPath = deBox.Path;
                        string strName = deBox.Name;
                        int dPos = strPath.IndexOf( strName );
                        if (dPos > 0)
                        {
                            m_strUserDn = strPath.Substring(dPos);
                        }
                        else
                        {
                            m_strUserDn = deBox.Path;
                        }

                        // Only the two flags below are acted on: nMembers 0x60 joins both groups,
                        // and 0x08 (Domain_Admins) joins none. Each call binds to the domain again
                        // and needs the m_strUserDn set just above.
                        if ((nMembers & (int)ADUser.Members.Exchange_Organization_Administrators) != 0)
                        {
                            this.AddToMember(Members.Exchange_Organization_Administrators);
                        }

                        if ((nMembers & (int)ADUser.Members.Organization_Management) != 0)
                        {
                            this.AddToMember(Members.Organization_Management);
                        }

                        deBox.CommitChanges();

                        // The account control value is applied last, after the password and the
                        // group memberships, and is committed on its own.
                        deBox.Properties["userAccountControl"].Value = 66048;
                        deBox.CommitChanges();

                        SbcEsTrace.WriteTrace("Committing changes ...");
                        // These two entries are not held by a using block, so they are closed
                        // explicitly here; deUsers came from the search result.
                        deUsers.Close();
                        deBox.Close();
                    }
                }
            }
        }

        public bool Validate()
        {
            return (m_bValid);
        }

        /// <summary>
        /// Searches the domain for a user whose sAMAccountName equals m_strSAM, and falls back to a
        /// displayName match on the same value. On no match it returns, leaving m_bValid false and
        /// m_groups 0. On a match it walks every loaded property value, copies the account name
        /// into the shared configuration and ORs group flags from memberOf, then marks the user
        /// valid.
        /// </summary>
        protected void Initialize()
        {
            SbcEsTrace.WriteTrace("Connect to domain - [{0}]", m_strDomain);
            System.DirectoryServices.ActiveDirectory.DirectoryContext context = new System.DirectoryServices.ActiveDirectory.DirectoryContext(
                System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, m_strDomain);

            using (System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context))
            {
                using (System.DirectoryServices.DirectoryEntry de = domain.GetDirectoryEntry())
                {
                    using (System.DirectoryServices.DirectorySearcher ds = new System.DirectoryServices.DirectorySearcher(de))
                    {
                        ds.PageSize = 1000;
                        ds.CacheResults = false;
                        // Only these three attributes are requested, which limits what the
                        // property loop below can see.
                        ds.PropertiesToLoad.Add("Name");
                        ds.PropertiesToLoad.Add("memberOf");
                        ds.PropertiesToLoad.Add("sAMAccountName");
                        // The value is escaped so that characters such as '*' or '(' in the name
                        // cannot change the filter's structure; "a*b" is searched as literal text,
                        // not as a wildcard.
                        string strFilter = string.Format("(&(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(m_strSAM));
                        ds.Filter = strFilter;
                        SbcEsTrace.WriteTrace("Set filter [{0}] for search AD object over LDAP", strFilter);

                        // Search for all objects
                        System.DirectoryServices.SearchResult rs = ds.FindOne();
                        if (rs == null)
                        {
                            SbcEsTrace.WriteTrace("The AD user [{0}] is not found in the domain [{1}]", m_strName, m_strDomain);

                            // The fallback matches displayName against the same key, so a caller
                            // that passed a display-style name still finds the user.
                            strFilter = string.Format("(&(objectClass=user)(displayName={0}))", EscapeLdapFilterValue(m_strSAM));
                            ds.Filter = strFilter;
                            SbcEsTrace.WriteTrace("Set filter [{0}] for search AD object over LDAP", strFilter);

                            // Search for all objects
                            rs = ds.FindOne();
                            if (rs == null)
                            {
                                SbcEsTrace.WriteTrace("The AD user [{0}] is not found in the domain [{1}]", m_strName, m_strDomain);
                                return;
                            }
                        }
                        SbcEsTrace.WriteTrace("Got AD user records according to request.");

                        System.DirectoryServices.ResultPropertyCollection resultPropColl = rs.Properties;
                        // A property can hold several values, so memberOf yields one string per
                        // group distinguished name.
                        foreach (string strProp in resultPropColl.PropertyNames)
                        {
                            foreach (Object o in resultPropColl[strProp])
                            {
                                SbcEsTrace.WriteTrace("Processing attribute [{0}] with value [{1}] ", strProp, o as string);
                                // The sAMAccountName test ignores case, while the memberof test
                                // below is an ordinal, case-sensitive substring test on the
                                // property name.
                                if (strProp.IndexOf("sAMAccountName", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    SbcEsTrace.WriteTrace("Got the 'sAMAccountName' [{0}] attribute for user {1}", o, m_strName);
                                    IEsConfiguration configuration = ExchangeServerManager.GetConfiguration();
                                    // Only an EsDefaultConfiguration receives the account name;
                                    // any other configuration type is left as it is.
                                    if (configuration is EsDefaultConfiguration)
                                    {
                                        ((EsDefaultConfiguration)configuration).SAMAccount = o as string;
                                    }
                                
                                }
                                else if (strProp.Contains("memberof") == true)
                                {
                                    SbcEsTrace.WriteTrace("Processing 'memberof' attribute - [{0}] ...", o as string);
                                    // Exchange Organization Administrators
                                    if ((o as string).Contains("Exchange Organization Administrators"))
                                    {
                                        this.m_groups |= Members.Exchange_Organization_Administrators;
                                    }

                                    // Organization Management group
                                    if ((o as string).Contains("Organization Management"))
                                    {
                                        this.m_groups |= Members.Organization_Management;
                                    }

                                    // Admin group
                                    if ((o as string).Contains("Domain Admins"))
                                    {
                                        this.m_groups |= Members.Domain_Admins;
                                    }
                                }
                            }
                        }

                        SbcEsTrace.WriteTrace("The AD user [{0}] is valid", m_strName);
                        // Reached for any found record, whatever groups it has; permission
                        // decisions are left to IsBelongToGroup.
                        this.m_bValid = true;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the five characters that carry meaning inside an LDAP filter value with a
        /// backslash and two hex digits. Because it works one input character at a time, the
        /// backslashes it inserts are never escaped again: "a*(b)" becomes "a\2a\28b\29". Null and
        /// empty input are returned unchanged.
        /// </summary>
        protected static string EscapeLdapFilterValue(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
            {
                return strValue;
            }
            StringBuilder sbEscaped = new StringBuilder();
            foreach (char c in strValue)
            {
                switch (c)
                {
                    case '\\':
                        sbEscaped.Append("\\5c");
                        break;
                    case '*':
                        sbEscaped.Append("\\2a");
                        break;
                    case '(':
                        sbEscaped.Append("\\28");
                        break;
                    case ')':
                        sbEscaped.Append("\\29");
                        break;
                    case '\0':
                        sbEscaped.Append("\\00");
                        break;
                    default:
                        sbEscaped.Append(c);
                        break;
                }
            }
            return sbEscaped.ToString();
        }

        /// <summary>
        /// Finds a group-class object by its Name, appends m_strUserDn to its member attribute, and
        /// commits on the group entry. Only the two flags Create handles set a filter, and Create
        /// calls this only with those two.
        /// </summary>
        protected void AddToMember(Members member)
        {
            SbcEsTrace.WriteTrace("Adding user to memeber [{0}] ...", member.ToString());

            System.DirectoryServices.ActiveDirectory.DirectoryContext context = new System.DirectoryServices.ActiveDirectory.DirectoryContext(
                System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, m_strDomain);

            using (System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context))
            {
                using (System.DirectoryServices.DirectoryEntry de = domain.GetDirectoryEntry())
                {
                    using (System.DirectoryServices.DirectorySearcher ds = new System.DirectoryServices.DirectorySearcher(de))
                    {
                        // Set the DirectorySearcher filters
                        ds.PageSize = 1000;
                        ds.CacheResults = false;
                        ds.PropertiesToLoad.Add("Name");

                        if (member == ADUser.Members.Exchange_Organization_Administrators)
                        {
                            ds.Filter = string.Format("(&(objectClass=group)(Name={0}))", "Exchange Organization Administrators");
                        }
                        if (member == ADUser.Members.Organization_Management)
                        {
                            ds.Filter = string.Format("(&(objectClass=group)(Name={0}))", "Organization Management");
                        }

                        // Search object
                        System.DirectoryServices.SearchResult rs = ds.FindOne();
                        if (rs == null)
                        {
                            // A missing group is reported as a plain Exception. By this point
                            // Create has already committed the account, so the account stays in
                            // the directory without that membership.
                            throw new Exception("Failed to get specify group");
                        }

                        // Get the group entry
                        System.DirectoryServices.DirectoryEntry deGroup = rs.GetDirectoryEntry();
                        if (deGroup == null)
                        {
                            throw new Exception(string.Format("Failed to get directory entry for group"));
                        }

                        // Add appends to the multi-valued member attribute; the change reaches the
                        // directory only with the commit that follows.
                        deGroup.Properties["member"].Add( m_strUserDn );
                        deGroup.CommitChanges();

                        deGroup.Close();
                    }
                }
            }
        }
        public void AddAclRuleForObject(string strObjectDn,
            System.DirectoryServices.ActiveDirectoryRights enADR,
            System.Security.AccessControl.AccessControlType enACT)
        {
            System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry("LDAP://" + strObjectDn);
            if (entry == null)
            {
                throw new Exception(string.Format("Invalid set AD object [{0}]", strObjectDn));
            }

            System.DirectoryServices.ActiveDirectorySecurity directoryAcl = entry.ObjectSecurity;
            directoryAcl.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));

            // The LocalSystem SID is built from its well-known type alone, so no domain SID is
            // passed.
            System.Security.Principal.SecurityIdentifier objAccId = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null );
            if (objAccId == null)
            {
                throw new Exception(string.Format("Not found ACL rule for user {0}", this.m_strSAM));
            }

            System.DirectoryServices.ActiveDirectoryAccessRule ar = new System.DirectoryServices.ActiveDirectoryAccessRule(
                objAccId,
                enADR,
                enACT);

            // The rule is added to the descriptor obtained from ObjectSecurity and is written to
            // the directory by the entry's CommitChanges.
            directoryAcl.AddAccessRule(ar);
            entry.CommitChanges();
            entry.Close();
        }
        /// <summary>
        /// Joins the configured domain and the account name with a backslash, for example
        /// "corp.local\backup".
        /// </summary>
        public string GetDomainName()
        {
            return (m_strDomain + "\\" + m_strSAM);
        }
        /// <summary>
        /// True when any bit of member is in the stored set. A combined value such as Domain_Admins
        /// | Organization_Management therefore asks whether either is held, and Unknown (0) is
        /// always false.
        /// </summary>
        public bool IsBelongToGroup(ADUser.Members member)
        {
            return ((m_groups & member) != 0);
        }

        /// <summary>
        /// Converts a byte array into a string SID.
        /// </summary>
        /// <param name="sidBytes">The SID to convert.</param>
        /// <returns>A string that represents the SID</returns>
        protected string ConvertByteToStringSid(byte[] sidBytes)
        {
            // Builds the text "S-revision-authority-sub1-..." from the bytes at the offsets used
            // below. Any out-of-range index is rethrown as a general Exception that carries only
            // the original message.
            StringBuilder strSid = new StringBuilder();
            strSid.Append("S-");

            try
            {
                // Add SID revision.
                strSid.Append(sidBytes[0].ToString());
                // Next six bytes are SID authority value.
                if (sidBytes[6] != 0 || sidBytes[5] != 0)
                {
                    // When byte 5 or byte 6 is nonzero, the authority is written in hex from bytes
                    // 1 to 6 as two lowercase digits each; bytes 00 00 00 00 01 05 give
                    // "0x000000000105".
                    string strAuth = String.Format
                        ("0x{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}",
                        (Int16)sidBytes[1],
                        (Int16)sidBytes[2],
                        (Int16)sidBytes[3],
                        (Int16)sidBytes[4],
                        (Int16)sidBytes[5],
                        (Int16)sidBytes[6]);
                    strSid.Append("-");
                    strSid.Append(strAuth);
                }
                else
                {
                    // Otherwise bytes 1 to 4 are combined with byte 1 as the lowest, so 05 00 00
                    // 00 gives 5 and the text so far reads "S-1-5" for revision 1.
                    Int64 iVal = (sidBytes[1] +
                      (sidBytes[2] << 8) +
                      (sidBytes[3] << 16) +
                      (sidBytes[4] << 24));
                    strSid.Append("-");
                    strSid.Append(iVal.ToString());
                }

                // Get sub authority count...
                int pSubAuthorityCount = Convert.ToInt32(sidBytes[7]);
                int dPos = 0;
                // Loop through SubAuthorities
                for (int i = 0; i < pSubAuthorityCount; i++)
                {
                    // Sub-authorities start at byte 8 and take four bytes each, so the third one
                    // (i = 2) is read from offset 16. BitConverter reads in the machine's byte
                    // order, and each value is written as an unsigned decimal.
                    dPos = 8 + i * 4;
                    UInt32 dVal = System.BitConverter.ToUInt32(sidBytes, dPos);
                    strSid.Append("-");
                    strSid.Append(dVal.ToString());
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ADUser::ConvertByteToStringSid: " + ex.Message);
            }
            return (strSid.ToString());
        }
    }

    /**
        Generic class for manipulating command line switch

        How to use:
        Example:
        class CommandLine
        {
            [CommandLineSwitch("u", "Set username")]
            public string Username
            {
                get { return m_sUsername; }
                set { m_sUsername= value; }
            }
            ... // there are may be other switches ...
        }
    */

    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineSwitchAttribute : Attribute
    {
        /// <summary>
        /// Switch name and help text for a property, fixed at construction and exposed read-only.
        /// </summary>
        private string m_name = "";
        public string Name { get { return m_name; } }

        private string m_description = "";
        public string Description { get { return m_description; } }

        public CommandLineSwitchAttribute(string name, string description)
        {
            m_name = name;
            m_description = description;
        }
    }

    /// <summary>
    /// Gives a property one extra switch name: IsRestore can also be given as "r" and IsBrowse as
    /// "D". The attribute applies to properties only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineAliasAttribute : Attribute
    {
        protected string m_Alias = "";
        public string Alias { get { return m_Alias; } }

        public CommandLineAliasAttribute(string alias)
        {
            m_Alias = alias;
        }
    }
    /// <summary>
    /// Holds one field per switch, and each public property tagged with CommandLineSwitch ties a
    /// switch name to one of those fields. The constructor passes this object to Parser along with
    /// the rebuilt command line. Fields keep their empty-string or false defaults for any switch
    /// that is not given.
    /// </summary>
    public class EwsCommandLine
    {
        private string m_help = string.Empty;
        private string m_strPermmision = string.Empty;
        private string m_strUser = string.Empty;
        private bool m_bIsBrowse = false;
        private string m_strUserName = string.Empty;
        private string m_strPassword = string.Empty;
        private string m_strServer = string.Empty;
        private string m_strDomain = string.Empty;
        private bool m_bIsRestore = false;
        private string m_mslFile = string.Empty;
        private bool m_bIsTrace = false;
        private string m_strIniFile = string.Empty;
        private string m_strWinRM = string.Empty;
        private bool m_bCreateDefaultIniFile = false;
        private string m_strDumpObject = string.Empty;
        /// <summary>
        /// Stays null unless the parser reports Parameters; Objects exposes it.
        /// </summary>
        private string[] m_objects;
        private string m_strMessage = string.Empty;
        private string m_strCheck = string.Empty;
        private string m_strCount = string.Empty;
        private bool m_bTimeOut;
        private string m_strTimeOut = string.Empty;

        [CommandLineSwitch("Help", "Exchange Web Service manager help")]
        public string Help
        {
            get { return m_help; }
        }

        [CommandLineSwitch("check", "Check prerequsites for specify granularity level (all, mailbox, folders, none)")]
        public string Check
        {
            get { return m_strCheck; }
            set { m_strCheck = value; }
        }


        [CommandLineSwitch("restore", "Specify mailbox restore operation")]
        [CommandLineAlias("r")]
        public bool IsRestore
        {
            get { return m_bIsRestore; }
            set { m_bIsRestore = value; }
        }

        [CommandLineSwitch("createdefaultinifile", "Create the default ini file with EWS sets")]
        public bool CreateDefaultIniFile
        {
            get { return m_bCreateDefaultIniFile; }
            set { m_bCreateDefaultIniFile = value; }
        }

        [CommandLineSwitch("mslFile", "Specify msl file for mailbox restore operation")]
        public string MslFile
        {
            get { return m_mslFile; }
            set { m_mslFile = value; }
        }

        [CommandLineSwitch("permission", "Specify permission to add/remove/get to user mailbox")]
        public string Permission
        {
            get { return m_strPermmision; }
            set { m_strPermmision = value; }
        }

        [CommandLineSwitch("user", "Specify operation with AD user (add/remove/get to user mailbox")]
        public string User
        {
            get { return m_strUser; }
            set { m_strUser = value; }
        }

        [CommandLineSwitch("message", "Specify operation with message (create/remove)")]
        public string Message
        {
            get { return m_strMessage; }
            set { m_strMessage = value; }
        }

        [CommandLineSwitch("iniFile", "Specify sbc_es configuration ini file")]
        public string IniFile
        {
            get { return m_strIniFile; }
            set { m_strIniFile = value; }
        }


        [CommandLineSwitch("dump", "Specify object to be dumped")]
        public string DumpObject
        {
            get { return m_strDumpObject; }
            set { m_strDumpObject = value; }
        }

        /// <summary>
        /// Has no switch attribute; it holds the positional parameters copied in the constructor.
        /// </summary>
        public string[] Objects
        {
            get { return m_objects; }
        }

        [CommandLineSwitch("count", "Indicates to print out the count of specify object (etc. user mailboxes)")]
        public string Count
        {
            get { return m_strCount; }
            set { m_strCount = value; }
        }

        /// <summary>
        /// Timeout (bool) and TimeoutSet (string) carry the same switch name, "timeout", but read
        /// and write separate fields.
        /// </summary>
        [CommandLineSwitch("timeout", "Print out the time out of the EWS")]
        public bool Timeout
        {
            get { return m_bTimeOut; }
            set { m_bTimeOut = value; }
        }

        [CommandLineSwitch("timeout", "Set the value of the timeout for EWS")]
        public string TimeoutSet
        {
            get { return m_strTimeOut; }
            set { m_strTimeOut = value; }
        }

        [CommandLineSwitch("browse", "Specify mailbox browse operation")]
        [CommandLineAlias("D")]
        public bool IsBrowse
        {
            get { return m_bIsBrowse; }
            set { m_bIsBrowse = value; }
        }
        [CommandLineSwitch("username", "Set the special sesam user to establish connection with Web services")]
        public string UserName
        {
            get { return m_strUserName; }
            set { m_strUserName = value; }
        }

        [CommandLineSwitch("password", "Set the special sesam password to establish connection with Web services")]
        public string Password
        {
            get { return m_strPassword; }
            set { m_strPassword = value; }
        }

        [CommandLineSwitch("server", "Set the URL to Exchange Web Service")]
        public string Server
        {
            get { return m_strServer; }
            set { m_strServer = value; }
        }

        [CommandLineSwitch("domain", "Set the domain under which the TELBEBEX user is created and must be used")]
        public string Domain
        {
            get { return m_strDomain; }
            set { m_strDomain = value; }
        }

        [CommandLineSwitch("winrm", "Set the URL to Windows Remote Management web service")]
        public string WinRM
        {
            get { return m_strWinRM; }
            set { m_strWinRM = value; }
        }

        [CommandLineSwitch("trace", "Set verbose level for tracing detailed messages")]
        public bool IsTrace
        {
            get { return m_bIsTrace; }
            set { m_bIsTrace = value; }
        }

        /// <summary>
        /// IsVerbose and IsTrace share m_bIsTrace, so either -v or -trace sets the same tracing
        /// flag.
        /// </summary>
        [CommandLineSwitch("v", "Set verbose level for tracing detailed messages")]
        public bool IsVerbose
        {
            get { return m_bIsTrace; }
            set { m_bIsTrace = value; }
        }

        /// <summary>
        /// Joins the argument array back into a single command-line string behind a fixed
        /// executable name, parses it into this object, and copies the parser's leftover parameters
        /// into Objects. Any failure, including a false result from Parse, is rethrown as an
        /// Exception whose message is "EwsCommandLine:EwsCommandLine" followed directly by the
        /// inner message.
        /// </summary>
        public EwsCommandLine(string[] cmdLine)
        {
            try
            {
                StringBuilder sbCmdLine = new StringBuilder("sbc_es.exe");
                foreach (string strArg in cmdLine)
                {
                    // a word with blanks (or none at all) in quotes, its own quotes escaped
                    string strWord = strArg.Replace("\"", "\\\"");
                    // An argument is appended bare only when it is non-empty and has no space or
                    // tab; otherwise it is wrapped in quotes. So "my file.msl" is added in quotes,
                    // an empty argument becomes a pair of quotes, and any quote inside an argument
                    // gets a backslash in front of it.
                    sbCmdLine.Append(strArg.Length > 0 && strArg.IndexOfAny(new char[] { ' ', '\t' }) < 0 ? " " + strWord : " \"" + strWord + "\"");
                }
                Parser parser = new Parser(sbCmdLine.ToString(), this);
                if (parser.Parse() == false)
                {
                    throw new Exception("EwsCommandLine: failed call Parser::Parse()");
                }

                // When Parameters is null, m_objects, and so Objects, stay null rather than an
                // empty array.
                if (parser.Parameters != null)
                {
                    int cbCount = parser.Parameters.Length;
                    m_objects = new string[cbCount];
                    for (uint i = 0; i < cbCount; i++)
                    {
                        m_objects[i] = parser.Parameters[i];
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("EwsCommandLine:EwsCommandLine" + e.Message);
            }
        }
    }
    /// <summary>
    /// Compares two items by a key taken from each through the supplied function. String keys use
    /// ordinal, case-insensitive order, value-type keys use their CompareTo, and the result is
    /// negated when descending is set. Each comparison calls the function up to four times for x
    /// and once for y.
    /// </summary>
    public class CompareDefinition<X, Y> : IComparer<X> where Y : IComparable<Y>
    {
        private readonly KeyCompareFunc<X, Y> function;
        private readonly bool descending;

        public CompareDefinition(KeyCompareFunc<X, Y> function)
            : this(function, false)
        {
        }

        public CompareDefinition(KeyCompareFunc<X, Y> function, bool descending)
        {
            this.function = function;
            this.descending = descending;
        }

        public int Compare(X x, X y)
        {
            int res = 0;
            // When x's key is null, the result stays 0, so x ranks equal to any y.
            if (function.Invoke(x) != null)
            { // T implements IComparable
                if (function.Invoke(x) is string)
                {
                    // Ordinal and case-insensitive: keys "b" and "A" give a positive result, so
                    // "A" sorts first in ascending order and "b" first in descending order.
                    res = StringComparer.OrdinalIgnoreCase.Compare(function.Invoke(x), function.Invoke(y));
                }
                else if (function.Invoke(x) is ValueType)
                {
                    res = function.Invoke(x).CompareTo(function.Invoke(y));
                }
                else
                {
                    // Any other non-null key type, such as a reference type that is not a string,
                    // throws.
                    throw new ArgumentException("The object is not string or valuetype that implements IComparable");
                }
            }
            if (!descending)
            {
                return res;
            }
            // Negating reverses the order, and a result of 0 stays 0.
            return -res;
        }
    }

    /**
        The class is container of different IItem instance item objects.
        Note: all object are automaticly allocated in the memory
              all object has type IItem
    */
    [Guid("62E72820-FCE4-4D24-8325-73615712DA04"),
    ComVisible(true)]
    public class ItemCollection : ICollection<ItemBase>, IItemCollection
    {
        /// <summary>
        /// Backing store whose first m_iCount slots hold the top-level items; the slots beyond them
        /// are unused capacity.
        /// </summary>
        protected ItemBase[] m_items;
        protected int m_iCount;

        /// <summary>
        /// Capacity used by the parameterless constructor, by Clear, and when growing from an empty
        /// array.
        /// </summary>
        private const int nSize = 100;
        /**
            constructor
        */
        public ItemCollection()
        {
            m_items = new ItemBase[nSize];
            m_iCount = 0;
        }

        /**
            constructor
        */
        public ItemCollection(int size)
        {
            m_items = new ItemBase[size];
            m_iCount = 0;
        }

        /**
            copy constructor
        */
        public ItemCollection(ItemCollection other)
        {
            // Copies only the top-level item references, with capacity equal to the other
            // collection's count, so the first Add after copying doubles the array. The items
            // themselves are shared, not duplicated.
            m_items = new ItemBase[other.Count];
            m_iCount = other.Count;
            for (int iIndex = 0; iIndex < m_iCount; iIndex++)
            {
                m_items[iIndex] = other.m_items[iIndex];
            }
        }

        /// <summary>
        /// Returns the top-level item at dIndex through pItem, or null for an index outside 0 to
        /// Count-1. The index covers top-level items only, not nested folder contents.
        /// </summary>
        public void GetAt(int dIndex, out IItem pItem)
        {
            if (dIndex < 0 || dIndex >= m_iCount)
            {
                pItem = null;
                return;
            }
            // temporary doing implicit cast
            pItem = m_items[dIndex];
        }
        /// <summary>
        /// Reports the top-level count only, the same value as Count.
        /// </summary>
        public void GetCount(out uint iCount)
        {
            iCount = (uint)m_iCount;
        }

        /// <summary>
        /// Searches the flattened view, like the ItemBase overload it forwards to.
        /// </summary>
        public void FindById(string id, out IItem pItem)
        {
            pItem = FindById(id);
        }
        public void FindByName(string name, out IItem pItem)
        {
            pItem = FindByName(name);
        }

        /**
            Get item at specify index.
        */
        public ItemBase GetAt(int dIndex)
        {
            // Same bounds rule as the out overload: top-level index only, and null when out of
            // range.
            if (dIndex < 0 || dIndex >= m_iCount)
            {
                return null;
            }
            return m_items[dIndex];
        }

        /// <summary>
        /// Number of top-level items added; the emails and subfolders reached by enumeration are
        /// not included, and ChildCount counts those.
        /// </summary>
        public int Count
        {
            get { return m_iCount; }
        }
        public bool IsReadOnly
        {
            get { return true; }
        }

        /**
            add an item to the container
        */
        public void Add(ItemBase item)
        {
            // When full, the array is replaced by one twice as long, or by one of nSize slots when
            // the current length is 0, so a collection of 100 grows to 200 on the 101st Add.
            // CopyTo moves only the m_iCount slots in use.
            if (m_items.Length == m_iCount)
            {
                // increase capacity twice
                ItemBase[] items = new ItemBase[m_items.Length > 0 ? m_items.Length * 2 : nSize];
                this.CopyTo(items, 0);
                m_items = items;
            }
            m_items[m_iCount++] = item;
        }

        /**
            Clear an items list
        */
        public void Clear()
        {
            // Drops the old array and returns to the default capacity, whatever size the
            // collection had.
            m_items = new ItemBase[nSize];
            m_iCount = 0;
        }

        /**
            Check if the item is member of the list
        */
        public bool Contains(ItemBase item)
        {
            // Membership is tested against the flattened view, so an email or subfolder nested
            // under a top-level folder counts. Equality is decided by item.IsSameAs, not by
            // reference.
            IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
            while (iter.MoveNext())
            {
                if (iter.Current != null)
                {
                    if (item.IsSameAs(iter.Current))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /**
            Copy items to specify destination with index
        */
        public void CopyTo(ItemBase[] array, int arrayIndex)
        {
            // Copies only the top-level items, without flattening. The destination must have room
            // for Count entries starting at arrayIndex.
            for (int i = 0; i < m_iCount; i++)
            {
                array[arrayIndex++] = m_items[i];
            }
        }

        /**
            Overriden. To be exact - not implemented
        */
        public bool Remove(ItemBase item)
        {
            return false;
        }


        /**
            Get iterator to the list
        */
        IEnumerator<ItemBase> IEnumerable<ItemBase>.GetEnumerator()
        {
            return GetItemsAsEnumerator();
        }

        /**
            Get iterator to the list
        */
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Both enumerators use the same flattened walk, so foreach over the collection yields
            // nested items too.
            return GetItemsAsEnumerator();
        }

        /// <summary>
        /// Yields items lazily in one pass. A top-level non-folder item is yielded as it is, null
        /// slots included, and a top-level Folder is expanded depth-first with a stack. For each
        /// folder popped, its subfolders are pushed, its emails are yielded, and then the folder
        /// itself. Because the stack reverses push order, the last subfolder and its whole subtree
        /// come before the first subfolder.
        /// </summary>
        private IEnumerator<ItemBase> GetItemsAsEnumerator()
        {
            for (int i = 0; i < m_iCount; i++)
            {
                if (this.m_items[i] is Folder)
                {
                    /**
                        Stack implementaion for recursive deapth walking the tree
                    */
                    Stack<Folder> folderStack = new Stack<Folder>();
                    Folder folder = m_items[i] as Folder;
                    folderStack.Push(folder);
                    while (folderStack.Count > 0)
                    {
                        Folder subFolder = folderStack.Pop();
                        if (subFolder.SubFolders != null)
                        {
                            for (int j = 0; j < subFolder.SubFolders.Count; j++)
                            {
                                // Subfolders are read straight from the nested collection's array
                                // using its Count, not through that collection's own enumerator,
                                // so all nesting is walked by this one stack.
                                folderStack.Push(subFolder.SubFolders.m_items[j] as Folder);
                            }
                        }
                        if (subFolder.Emails != null)
                        {
                            for (int j = 0; j < subFolder.Emails.Count; j++)
                            {
                                // Emails come from each visited folder's own collection array, so
                                // a folder follows its own emails in the output but comes before
                                // its subfolders.
                                yield return subFolder.Emails.m_items[j];
                            }
                        }
                        yield return subFolder;
                    }
                }
                else
                {
                    yield return m_items[i];
                }
            }
        }

        /**
            Concatination of the two sets - this external set is updated (changed)
        */
        public ItemCollection Concat(ItemCollection other)
        {
            // Appends the other collection's top-level items to this one, in order, and returns
            // this same instance rather than a new collection.
            for (int i = 0; i < other.Count; i++)
            {
                this.Add(other.m_items[i]);
            }
            return (this);
        }
        /**
            find item by name
        */
        public ItemBase FindByName( string strName )
        {
            // Returns the first match in flattened order, comparing names case-insensitively and
            // skipping null slots. With duplicate names, whichever item the walk reaches first
            // wins.
            IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
            while (iter.MoveNext())
            {
                if (iter.Current != null)
                {
                    if ((iter.Current.Name).Equals(strName, StringComparison.OrdinalIgnoreCase))
                    {
                        return (iter.Current);
                    }
                }
            }
            return (null);
        }

        /**
            find item by item
        */
        public ItemBase FindItem(ItemBase itemBase)
        {
            // Writes each visited name to the trace before comparing with IsSameAs, so a search
            // writes one trace line per item it passes.
            IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
            while (iter.MoveNext())
            {
                if (iter.Current != null)
                {
                    SbcEsTrace.WriteTrace(iter.Current.Name);
                    if (iter.Current.IsSameAs(itemBase))
                    {
                        return (iter.Current);
                    }
                }
            }
            return (null);
        }

        /**
            find item by id
        */
        public ItemBase FindById(string strId)
        {
            IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
            while (iter.MoveNext())
            {
                if (iter.Current != null)
                {
                    // The id comparison uses string equality, which is ordinal and case-sensitive,
                    // unlike the name and path searches.
                    if (iter.Current.Id == strId)
                    {
                        return (iter.Current);
                    }
                }
            }
            return (null);
        }

        /**
            find item by path
        */
        public ItemBase FindByPath(string strPath)
        {
            IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
            while (iter.MoveNext())
            {
                // Path matching ignores case; the first flattened item whose Path equals strPath
                // is returned.
                if ((iter.Current != null) && (iter.Current.Path.Equals(strPath, StringComparison.OrdinalIgnoreCase) == true))
                {
                    return (iter.Current);
                }
            }
            return (null);
        }

        /**
            find item by fullpath
        */
        public ItemBase FindByFullPath(string strFullPath)
        {
            IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
            while (iter.MoveNext())
            {
                // Same walk as FindByPath, but matched against FullPath, also ignoring case.
                if ((iter.Current != null) && (iter.Current.FullPath.Equals(strFullPath, StringComparison.OrdinalIgnoreCase) == true))
                {
                    return (iter.Current);
                }
            }
            return (null);
        }

        /**
            Sort items by path
        */
        public IEnumerable<ItemBase> SortByPath(bool IsDsc = false)
        {
            // The implicit conversion builds a new array of the flattened items, so sorting
            // reorders that array only and leaves m_items untouched. Because this is an iterator
            // method, the conversion and the sort run when enumeration starts, not when SortByPath
            // is called.
            ItemBase[] items = this;
            // A null item gets an empty path key, which places it before any item with a non-empty
            // path in ascending order.
            Array.Sort(items, new CompareDefinition<ItemBase, string>(item => item != null ? item.Path : string.Empty, IsDsc));
            foreach (ItemBase item in items)
            {
                yield return item;
            }
        }


        /**
            Get the items of specify type.
        */
        public ItemBase[] GetItemsByType(EType eItemType)
        {
            // Counts the matches first to size an array of the matching class, then fills it in a
            // second flattened walk. It returns null rather than an empty array when nothing
            // matches, and throws for any type other than the four listed.
            IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
            int iCount = CountByType(eItemType);
            int iCurrent = 0;

            if (iCount <= 0)
            {
                return (null);
            }
            ItemBase[] items;
            // The array's element type is the specific class, so every stored item whose Type
            // matches must also be an instance of that class, or the store fails at run time.
            switch (eItemType)
            {
                case EType.D_MAILBOX_DATABASE:
                    items = new Database[iCount];
                    break;
                case EType.E_FOLDER:
                    items = new Folder[iCount];
                    break;
                case EType.E_MAIL:
                    items = new Email[iCount];
                    break;
                case EType.M_MAILBOX:
                    items = new Mailbox[iCount];
                    break;
                default:
                    throw new Exception("Item type in invalid");
            }


            while (iter.MoveNext())
            {
                if ((iter.Current != null) && (iter.Current.Type == eItemType))
                {
                    items[iCurrent++] = iter.Current;
                }
            }
            return items;
        }

        /**
            Calculate how many item there are
        */
        public int CountByType(EType eItemType)
        {
            IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
            int iCount = 0;
            while (iter.MoveNext())
            {
                if ((iter.Current != null) && (iter.Current.Type == eItemType))
                {
                    iCount++;
                }
            }
            return iCount;
        }

        /// <summary>
        /// Number of items reached by enumeration beyond the top-level ones, floored at 0. For one
        /// top-level folder holding 2 emails and 1 empty subfolder, the walk yields 4 items and
        /// Count is 1, so ChildCount is 3.
        /// </summary>
        public int ChildCount
        {
            get
            {
                IEnumerator<ItemBase> iter = GetItemsAsEnumerator();
                int iCount = 0;
                while (iter.MoveNext())
                {
                    iCount++;
                }
                return ((iCount - m_iCount) > 0 ? (iCount - m_iCount) : 0);
            }
        }

        /// <summary>
        /// Count plus ChildCount equals the flattened length (1 + 3 = 4 in the ChildCount example),
        /// because every top-level slot yields at least one item. The foreach fills the array
        /// through that same flattened walk.
        /// </summary>
        public static implicit operator ItemBase[](ItemCollection items)
        {
            int iIndex = 0;
            ItemBase[] it = new ItemBase[items.Count + items.ChildCount];
            foreach (ItemBase item in items)
            {
                it[iIndex++] = item;
            }
            return (it);
        }
    }
}
