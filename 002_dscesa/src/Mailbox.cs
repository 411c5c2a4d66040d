/*
 * Mailbox is a Folder for one mailbox. It loads its contents lazily through ExchangeWebService and
 * caches them in the inherited subfolder collection. m_bIsImapLoaded guards that cache: GetItems
 * fetches only while the flag is false, so the time window given on later calls is ignored until
 * Refresh or Print clears it. Print and IsChanged both go through GetItems, and Print drops the
 * cache afterwards. The SMTP address is what the web service receives, while Name strips path and
 * domain from the stored name.
 */
using System;

namespace ZalteTra
{
    public class Mailbox : Folder
    {
        protected bool          m_bIsImapLoaded      = false;
        protected bool          m_bPublicFolder      = false;
        protected bool          m_bArchive             = false;
        protected string        m_strLegacyExchangeDn = string.Empty;
        protected string        m_strSmtpAddress      = string.Empty;
        protected string        m_strDisplayName      = string.Empty;

        public Mailbox()
        {
        }

        /// <summary>
        /// The single-name form takes the name as the SMTP address, so it can be queried directly.
        /// The other constructors leave the address empty until SmtpAddress is set.
        /// </summary>
        public Mailbox(string strName) : base(EType.M_MAILBOX, strName) 
        {
            m_strSmtpAddress = m_strName;
        }

        public Mailbox(string strId, string strName) : base(EType.M_MAILBOX, strName, strId) 
        {
        }

        public Mailbox(string strId,  string strName, string strPath, ItemBase parent) : 
            base(EType.M_MAILBOX, strId, strName, strPath, parent) 
            {
            }

        /// <summary>
        /// Clearing the flag and the collection makes the next GetItems fetch again.
        /// </summary>
        public void Refresh()
        {
            m_bIsImapLoaded = false;
            m_subFolders = null;
        }

        /// <summary>
        /// Public-folder mailboxes get a new empty collection without any service call. Others load
        /// from FILETIME 0 with no upper bound.
        /// </summary>
        public ItemCollection GetItems()
        {
            if (m_bPublicFolder)
            {
                return new ItemCollection();
            }

            return GetItems(0, 0);
        }

        public ItemCollection GetItems(long lSinceTime, long lSnapTime, bool bOnlyFolders = false)
        {
            if (!m_bIsImapLoaded)
            {
                ExchangeWebService _ews = ExchangeWebService.GetObject();

                // FILETIME 0 maps to the earliest representable FILETIME instant. A snapshot time
                // of 0 or less means no upper bound, shown as DateTime.MaxValue.
                DateTime since = DateTime.FromFileTimeUtc(lSinceTime);
                DateTime snaptime = DateTime.MaxValue;

                if (lSnapTime > 0)
                {
                    snaptime = DateTime.FromFileTimeUtc(lSnapTime);
                }

                // The fetched collection replaces whatever SubFolders held before.
                m_subFolders = _ews.GetItems(this.m_strSmtpAddress, since, snaptime, bOnlyFolders);

                m_bIsImapLoaded = true;
            }

            return m_subFolders;
        }

        public void Print(long lSinceTime, long lSnapTime)
        {
            SbcEsTrace.WriteTrace("Prepare the user mailbox [{0}] to printing out its store.", m_strName);

            ItemCollection ic = GetItems(lSinceTime, lSnapTime);
            // Items are visited in path order via SortByPath(false). Types defined in EType are
            // described by their Description text, and any other value is reported as imap.
            foreach (ItemBase _item in ic.SortByPath(false))
            {
                string fPath = _item.Path;

                if (Enum.IsDefined(typeof(EType), _item.Type))
                {
                    SbcEsTrace.WriteExInfo("Processing {0} <{1}>", _item.GetDescription(), fPath);
                }
                else
                {
                    SbcEsTrace.WriteExInfo("Processing imap <{0}>", fPath);
                }
            }

            // The cache is dropped and a collection forced after printing, so the loaded item set
            // is not kept in memory and the next GetItems fetches again.
            m_subFolders = null;
            m_bIsImapLoaded = false;
            System.GC.Collect();
        }

        public void Print()
        {
            Print(0, 0);
        }

        public bool IsChanged(long lSinceTime)
        {
            try
            {
                // Set timestamps at or after the threshold count as a change; the test is >=, so a
                // change time exactly equal to lSinceTime counts.
                if ((m_dtCreated != DateTime.MinValue && m_dtCreated.ToFileTimeUtc() >= lSinceTime) ||
                    (m_dtChanged != DateTime.MinValue && m_dtChanged.ToFileTimeUtc() >= lSinceTime)
                )
                {
                    return true;
                }

                // Otherwise the mailbox counts as changed when the fetched set holds any ImapItem.
                // A previously cached set is reused whatever lSinceTime is now.
                ItemCollection ic = GetItems(lSinceTime, 0);
                foreach (ItemBase _item in ic)
                {
                    if (_item is ImapItem)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                SbcEsTrace.WriteTrace("Mailbox::IsChanged: Warning - [{0}]", ex.Message);
                // not known to be unchanged
                return true;
            }

            return false;
        }

        public override string Name
        {
            get
            {
                // The last path segment is kept. If it splits into exactly two parts on "@", only
                // the part before it is returned, so "a\b@c" gives "b". A segment with two "@"
                // signs comes back whole.
                string[] pathParts = m_strName.Split(new char[] { '\\', '/' });
                string name = pathParts[pathParts.Length - 1];

                string[] nameParts = name.Split(new char[] { '@' });
                if (nameParts.Length == 2)
                {
                    return nameParts[0];
                }

                return name;
            }
        }

        public string LegacyExchangeDN
        {
            get { return m_strLegacyExchangeDn; }
            set { m_strLegacyExchangeDn = value; }
        }

        public string SmtpAddress
        {
            get { return m_strSmtpAddress; }
            set { m_strSmtpAddress = value; }
        }

        public string DisplayName
        {
            get { return m_strDisplayName; }
            set { m_strDisplayName = value; }
        }


        public bool PublicFolder
        {
            get { return m_bPublicFolder; }
            set { m_bPublicFolder = value; }
        }


        public bool Archive
        {
            get { return m_bArchive; }
            set { m_bArchive = value; }
        }

        /// <summary>
        /// Mailboxes compare by name and id only, and anything that is not a Mailbox never matches.
        /// </summary>
        public override bool IsSameAs(ItemBase other)
        {
            Mailbox m = other as Mailbox;
            return m != null && this.m_strName == m.m_strName &&
                this.m_strId == m.m_strId;
        }
    }
}
