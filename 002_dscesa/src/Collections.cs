/*
 * Typed collections of server items, with linear lookups that return the first match in collection
 * order, or null. DatabaseCollection and MailboxCollection walk their items, use an 'as' cast to
 * skip items of other types, and compare names without regard to case. The permission and request
 * collections are plain lists. Request keeps an id, a name and a status that are fixed when it is
 * built and cannot be changed afterwards.
 */
using System;
using System.Collections.Generic;

namespace ZalteTra
{
    public class DatabaseCollection : ItemCollection
    {
        // The recovery database whose original database is the named one
        public Database FindRecoveryForDatabase(string strName)
        {
            foreach (ItemBase item in this)
            {
                Database database = item as Database;
                // The path is split at either slash kind, so "SRV01/DB1" and "SRV01\DB1" are both
                // compared by their last part, "DB1". A value with no slash gives one element, the
                // whole string.
                string[] original = database == null ? null : database.OriginalDatabase.Split(new char[] { '\\', '/' });
                // The && short-circuits, so original is indexed only after the null check has
                // passed. Among several matching recovery databases, the one that comes first
                // wins.
                if (database != null && database.Recovery &&
                    original[original.Length - 1].Equals(strName, StringComparison.OrdinalIgnoreCase))
                {
                    return database;
                }
            }
            // Returns null when no recovery database has that original name, and also when the
            // collection is empty.
            return null;
        }
    }

    public class MailboxCollection : ItemCollection
    {
        public ItemBase FindBySmptAddress(string strAddress)
        {
            foreach (ItemBase item in this)
            {
                Mailbox mailbox = item as Mailbox;
                // Items that are not Mailbox instances are skipped. The address comparison ignores
                // case, so "A@x" matches "a@x".
                if (mailbox != null && mailbox.SmtpAddress.Equals(strAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return mailbox;
                }
            }
            return null;
        }

        public Mailbox FindByDisplayName(string strName)
        {
            foreach (ItemBase item in this)
            {
                Mailbox mailbox = item as Mailbox;
                // Display names are not unique. When two mailboxes share one, the first in the
                // collection is returned.
                if (mailbox != null && mailbox.DisplayName.Equals(strName, StringComparison.OrdinalIgnoreCase))
                {
                    return mailbox;
                }
            }
            return null;
        }
    }

    public class MailboxPermissionCollection : List<MailboxPermission>
    {
    }

    public class Request
    {
        // The numbers of Exchange's RequestStatus
        public enum Status
        {
            None = 0,
            Queued = 1,
            InProgress = 2,
            AutoSuspended = 3,
            CompletionInProgress = 4,
            /// <summary>
            /// The numbering jumps from 4 to 10 and from 11 to 98. Casting a number with no member
            /// here, such as 5, still succeeds in C# and gives an unnamed Status value.
            /// </summary>
            Completed = 10,
            CompletedWithWarning = 11,
            Suspended = 98,
            Failed = 99
        }

        private string m_strId;
        private string m_strName;
        private Status m_enStatus;

        /// <summary>
        /// All three values are set only here, because the properties have no setters.
        /// </summary>
        public Request(string strId, string strName, Status enStatus)
        {
            m_strId = strId;
            m_strName = strName;
            m_enStatus = enStatus;
        }

        public string Id
        {
            get { return m_strId; }
        }

        public string Name
        {
            get { return m_strName; }
        }

        public Status RequestStatus
        {
            get { return m_enStatus; }
        }
    }

    public class RequestCollection : List<Request>
    {
    }
}
