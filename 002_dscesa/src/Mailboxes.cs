/*
 * RecoveryMailbox marks a mailbox with its own type and the owner's AD GUID. MailboxPermission is
 * an Operation with two uses. It can carry one permission entry of rights, deny flag, user and
 * identity. Built with a Type and mailbox names, it lists, grants or revokes the configured
 * special account's access through ExchangeManagementShell. Add, Get and Remove share a
 * one-name-per-line file in the work directory that records mailboxes Add has processed. Add
 * extends that file, Get prints it when it has names, and Remove drops the names it revoked. The
 * inherited m_objects holds the mailbox names, and a single "all" expands to every mailbox the
 * shell returns.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ZalteTra
{
    public class RecoveryMailbox : Mailbox
    {
        protected string m_sAdId         = String.Empty;

        /// <summary>
        /// The Mailbox id/name constructor sets M_MAILBOX, and the type is then overwritten so type
        /// checks and GetDescription see M_RECOVERY_MAILBOX.
        /// </summary>
        public RecoveryMailbox(string strId, string strName, string sAdId) : base(strId, strName)
        {
            m_type     = EType.M_RECOVERY_MAILBOX;
            m_sAdId    = sAdId;
         }

        public string OwnerADGuid
        {
            get {return m_sAdId;}
        }
    }

    public class MailboxPermission : Operation
    {
        private MailboxRights[] m_arrAccessRights = null;
        private string      m_strIdentity;
        private bool        m_bDeny       = false;
        private string      m_strUser;

        /// <summary>
        /// Selects which private routine Execute runs; the default is Get.
        /// </summary>
        public enum Type { Get, Add, Remove };
        private Type        m_enType      = Type.Get;

        /// <summary>
        /// Entry form: Operation gets an empty string as its object, and m_enType keeps Get. User
        /// and AccessRight are the fields that Get, Add and Remove read from GetMailboxPermission
        /// results.
        /// </summary>
        public MailboxPermission(MailboxRights[] enAccessRights, bool bDeny, 
            string strUser, string strIdentity) : base(string.Empty)
        {
            m_arrAccessRights = enAccessRights;
            m_bDeny = bDeny;
            m_strUser = strUser;
            m_strIdentity = strIdentity;
        }

        public MailboxPermission(Type enType, string[] arrMailboxes) : base(arrMailboxes)
        {
            m_enType = enType;
        }

        public  MailboxRights[] AccessRight
        {
            get { return m_arrAccessRights; }
        }

        public bool Deny
        {
            get { return m_bDeny; }
        }

        public string User
        {
            get { return m_strUser; }
        }

        public string Identity
        {
            get { return m_strIdentity; }
        }

        /// <summary>
        /// Each array element is tested against seven flags in a fixed order, and the trailing
        /// comma is removed at the end. For example [FullAccess | SendAs] gives
        /// "FullAccess,SendAs", a flag present in two elements is listed twice, and an empty array
        /// gives "".
        /// </summary>
        protected string GetAccessRights(MailboxRights[] rights)
        {
            string sAccRights = string.Empty;

            foreach (MailboxRights ar in rights)
            {
                if ((ar & MailboxRights.ChangePermission) != 0)
                {
                    sAccRights += "ChangePermission";
                    sAccRights += ",";
                }
                if ((ar & MailboxRights.ReadPermission) != 0)
                {
                    sAccRights += "ReadPermission";
                    sAccRights += ",";
                }
                if ((ar & MailboxRights.ExternalAccount) != 0)
                {
                    sAccRights += "ExternalAccount";
                    sAccRights += ",";
                }
                if ((ar & MailboxRights.FullAccess) != 0)
                {
                    sAccRights += "FullAccess";
                    sAccRights += ",";
                }
                if ((ar & MailboxRights.ChangeOwner) != 0)
                {
                    sAccRights += "ChangeOwner";
                    sAccRights += ",";
                }
                if ((ar & MailboxRights.DeleteItem) != 0)
                {
                    sAccRights += "DeleteItem";
                    sAccRights += ",";
                }
                if ((ar & MailboxRights.SendAs) != 0)
                {
                    sAccRights += "SendAs";
                    sAccRights += ",";
                }
            }

            if (sAccRights.Length > 0)
            {
                sAccRights = sAccRights.Remove(sAccRights.Length - 1);
            }
            return sAccRights;
        }

        protected void Get()
        {
            // All three routines use this same path, so the file links their runs.
            string permissions = Path.Combine(IniFileManager.GetWorkDir(), "permisssions");
            ExchangeManagementShell esh = ExchangeManagementShell.Create(true);
            IEsConfiguration esConfig = ExchangeServerManager.GetConfiguration();

            List<string> processed = new List<string>();

            //Read processed mailboxes
            try
            {
                // Each line becomes one name. A missing file leaves the list empty, and any other
                // read error is logged as a warning while the run continues with what was read.
                using (StreamReader sr = new StreamReader(permissions))
                {
                    while (!sr.EndOfStream)
                    {
                        string name = sr.ReadLine();
                        processed.Add(name);
                    }
                }
            }
            catch (FileNotFoundException) // If file not found - ignore it
            {
            }
            catch (Exception ex)
            {
                SbcEsTrace.WriteWarning(ex.Message);
            }

            //Use the special account if no names, all user mailboxes for "all"
            if (m_objects.Length == 0)
            {
                m_objects = new string[1];
                m_objects[0] = esConfig.SAMAccount;
            }
            // Names come from Mailbox.Name, so any path prefix and the part after "@" are already
            // stripped.
            if (m_objects.Length == 1 && ((string)m_objects[0]).Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                ItemCollection ic = esh.GetMailboxes(null);

                m_objects = new string[ic.Count];
                int i = 0;
                foreach (ItemBase _item in ic)
                {
                    Mailbox mailbox = _item as Mailbox;

                    m_objects[i++] = mailbox.Name;
                }
            }

            // With no recorded names, each requested mailbox is queried live and printed when no
            // entry's user ends with the special account name. EndsWith lets "DOM\svc" match
            // SAMAccount "svc". With recorded names, the file's contents are printed and no
            // mailbox is queried.
            if (processed.Count <= 0)
            {
                foreach (string name in m_objects)
                {
                    Mailbox mailbox = new Mailbox(name);

                    List<MailboxPermission> ml = esh.GetMailboxPermission(mailbox);
                    MailboxPermission mp = ml.Find(x => { return x.User.EndsWith(esConfig.SAMAccount); });
                    if (mp == null)
                    {
                        Console.WriteLine(mailbox.Name);
                    }
                }

                return;
            }
            else // Print processed names
            {
                foreach (string name in processed)
                {
                    Console.WriteLine(name);
                }
            }
        }

        protected void Add()
        {
            ExchangeManagementShell esh = ExchangeManagementShell.Create(true);
            IEsConfiguration esConfig = ExchangeServerManager.GetConfiguration();

            // The special account must exist in Active Directory before any mailbox or the file is
            // touched; otherwise an exception ends the run.
            ADUser specialUser = new ADUser(esConfig.User, esConfig.SAMAccount);
            if (!specialUser.Validate())
            {
                throw new Exception(String.Format("The special user [{0}] is not exist in Active Directory", esConfig.User));
            }

            string permissions = Path.Combine(IniFileManager.GetWorkDir(), "permisssions");
            List<string> processed = new List<string>();

            //Read processed mailboxes
            try
            {
                using (StreamReader sr = new StreamReader(permissions))
                {
                    while (!sr.EndOfStream)
                    {
                        string name = sr.ReadLine();
                        processed.Add(name);
                    }
                }
            }
            catch (FileNotFoundException) // If file not found - ignore it
            {
            }
            catch (Exception ex)
            {
                SbcEsTrace.WriteWarning(ex.Message);
            }

            //Get all user mailboxes for "all"
            if (m_objects.Length == 1 && ((string)m_objects[0]).Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                ItemCollection ic = esh.GetMailboxes(null);

                m_objects = new string[ic.Count];
                int i = 0;
                foreach (ItemBase _item in ic)
                {
                    Mailbox mailbox = _item as Mailbox;

                    m_objects[i++] = mailbox.Name;
                }
            }

            // Unlike Get, an empty name list is not replaced by the special account, so nothing is
            // processed and the file is simply rewritten.
            foreach (string name in m_objects)
            {
                Mailbox pMailbox = new Mailbox(name);

                //Check whether the mailbox processed
                if (processed.Find(x => { return x.Equals(pMailbox.Name, StringComparison.OrdinalIgnoreCase); }) != null)
                {
                    continue;
                }

                // The name is recorded before the permission query, so mailboxes that already
                // granted access are recorded as well.
                processed.Add(pMailbox.Name);

                List<MailboxPermission> ml = esh.GetMailboxPermission(pMailbox);
                MailboxPermission mp = ml.Find(x => { return x.User.EndsWith(esConfig.SAMAccount); });
                if (mp == null)
                {
                    // Full access is granted only when no entry for the special account exists
                    // yet.
                    esh.AddMailboxPermission(specialUser, pMailbox, MailboxRights.FullAccess);
                    Console.WriteLine("Added permission to user mailbox [{0}]", pMailbox.Name);
                }
            }

            //Save processed items
            try
            {
                // The whole list is rewritten, old names plus new ones, and a write failure is
                // only logged.
                using (StreamWriter sw = new StreamWriter(permissions))
                {
                    foreach (string name in processed)
                    {
                        sw.WriteLine(name);
                    }
                }
            }
            catch (Exception ex)
            {
                SbcEsTrace.WriteWarning(ex.Message);
            }
        }

        protected void Remove()
        {
            //Read permissions file, if not exists - skip
            string permissions = Path.Combine(IniFileManager.GetWorkDir(), "permisssions");
            ExchangeManagementShell esh = ExchangeManagementShell.Create(true);
            IEsConfiguration esConfig = ExchangeServerManager.GetConfiguration();

            List<string> processed = new List<string>();

            //Read processed mailboxes
            try
            {
                using (StreamReader sr = new StreamReader(permissions))
                {
                    while (!sr.EndOfStream)
                    {
                        string name = sr.ReadLine();
                        processed.Add(name);
                    }
                }
            }
            catch (FileNotFoundException) // If file not found - ignore it
            {
            }
            catch (Exception ex)
            {
                SbcEsTrace.WriteWarning(ex.Message);
            }

            // Check the special user existing
            ADUser specialUser = new ADUser(esConfig.User, esConfig.SAMAccount);
            // Here the file is read before the account check, but no mailbox is touched until the
            // account is validated.
            if (!specialUser.Validate())
            {
                throw new Exception(String.Format("The special user [{0}] is not exist in Active Directory", esConfig.User));
            }

            //Get all user mailboxes for "all"
            if (m_objects.Length == 1 && ((string)m_objects[0]).Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                ItemCollection ic = esh.GetMailboxes(null);

                m_objects = new string[ic.Count];
                int i = 0;
                foreach (ItemBase _item in ic)
                {
                    Mailbox mailbox = _item as Mailbox;

                    m_objects[i++] = mailbox.Name;
                }
            }

            // Every requested mailbox is checked whether it is recorded or not. Matching on the
            // end of the user name is ordinal and case-insensitive.
            foreach (string name in m_objects)
            {
                Mailbox pMailbox = new Mailbox(name);

                MailboxPermission mp = esh.GetMailboxPermission(pMailbox).Find(
                    permission => { return permission.User.EndsWith(esConfig.SAMAccount, StringComparison.OrdinalIgnoreCase); });
                SbcEsTrace.WriteTrace("Check whether the user [{0}] has permissions on mailbox [{1}]", 
                    mp != null ? mp.User : esConfig.SAMAccount, pMailbox.Name);
                if (mp != null)
                {
                    // Only the first right of the matched entry is removed, under the user name
                    // exactly as the shell reported it.
                    esh.RemoveMailboxPermission(mp.User, pMailbox, mp.AccessRight[0]);
                    Console.WriteLine("Removed permission from user mailbox [{0}]", pMailbox.Name);

                    //Remove a mailbox from the file
                    if (processed.Find(x => { return x.Contains(pMailbox.Name); }) != null)
                    {
                        processed.Remove(pMailbox.Name);
                    }
                }
            }

            // Remaining names are written back. An empty list truncates the file instead of
            // deleting it, and an empty file makes the next Get query mailboxes live. Errors here
            // are not caught and reach Main.
            if (processed.Count > 0)
            {
                //Save processed items
                using (StreamWriter sw = new StreamWriter(permissions))
                {
                    foreach (string name in processed)
                    {
                        sw.WriteLine(name);
                    }
                }
            }
            else
            {
                File.WriteAllText(permissions, string.Empty);
            }

        }

        /// <summary>
        /// Instances built from a permission entry keep the default Get type, so Execute on them
        /// runs Get.
        /// </summary>
        public override void Execute()
        {
            if (m_enType == Type.Remove)
            {
                Remove();
            }
            else if (m_enType == Type.Add)
            {
                Add();
            }
            else if (m_enType == Type.Get)
            {
                Get();
            }
            else
            {
                Console.WriteLine("[User mailbox permission]: Unknown the type of the operation");
            }
        }
    }
}
