/*
 * Base for Exchange mail, calendar, contact, contact group and task items. It holds the created
 * and received times and the subject and, when built from an Exchange Item, that Item itself.
 * Subclasses pass their Exchange object to the Item constructor. That constructor sets the EType
 * from the object's runtime class and copies dates and subject in separately guarded steps, so one
 * unreadable property only leaves its field at its default. IsChanged and the get_ methods turn
 * the stored times into Windows file times. Remove hard-deletes the wrapped Item and drops the
 * reference.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using System.Web;

namespace ZalteTra {
    public class ImapItem : ItemBase, IImapItem {
        #region constructors/destructor
       public ImapItem() { }

        /// <summary>
        /// Formats the name from m_strName as it stands after the base constructor, without URL
        /// encoding and without making an id.
        /// </summary>
        public ImapItem(DateTime dtCreated, DateTime dtReceived, DateTime dtSent, string strSubject, EType eType)
            : base(eType, strSubject) {
            m_dtCreated = dtCreated;
            m_dtReceived = dtReceived;
            m_strSubject = strSubject;

			m_strName = string.Format("[\"{0}\" Created: \"{1:yyyy-MM-dd HH:mm:ss}\" Received: \"{2:yyyy-MM-dd HH:mm:ss}\"]",
					m_strName, m_dtCreated, m_dtReceived);
        }

        /// <summary>
        /// Unlike the constructor above, this one makes an id from the received time and leaves
        /// m_strName unformatted.
        /// </summary>
        public ImapItem(DateTime dtCreated, DateTime dtReceived, string strSubject, string strPath, ItemBase parent, EType eType)
            : base(eType, strSubject, strPath, parent) {
            m_dtCreated = dtCreated;
            m_dtReceived = dtReceived;
            m_strSubject = strSubject;
            MakeId ();
        }

        public ImapItem(Item pObject):
            base(EType.UNKNOWN, string.Empty) {
            // The order of the is tests decides the type, and anything unmatched stays UNKNOWN.
            try {
                if (pObject is EmailMessage) {
                    m_type = EType.E_MAIL;
                }
                else if (pObject is Appointment) {
                    m_type = EType.E_CALENDAR;
                }
                else if (pObject is ContactGroup) {
                    m_type = EType.E_CONTACTGROUP;
                }
                else if (pObject is Contact) {
                    m_type = EType.E_CONTACT;
                }
                else if (pObject is Task) {
                    m_type = EType.E_TASK;
                }
                else {
                    m_type = EType.UNKNOWN;
                }
            }
            catch (Exception e) {
                SbcEsTrace.WriteTrace (string.Format ("ImapItem::ImapItem: Failed to cast object: [{0}]", e.Message));
            }

            // get Created date/time
            try {
                m_dtCreated = pObject.DateTimeCreated;
            }
            catch (Exception e) {
                SbcEsTrace.WriteTrace (string.Format ("ImapItem::ImapItem: Failed to get created date/time: [{0}]", e.Message));
            }

            // get Received date/time
            try {
                m_dtReceived = pObject.DateTimeReceived;
            }
            catch (Exception e) {
                SbcEsTrace.WriteTrace (string.Format ("ImapItem::ImapItem: Failed to get received date/time: [{0}]", e.Message));
            }

            // get subject
            try {
                m_strSubject = pObject.Subject;
            }
            catch (Exception e) {
                SbcEsTrace.WriteTrace (string.Format ("ImapItem::ImapItem: Failed to get subject: [{0}]", e.Message));
            }

            // UrlEncode keeps quotes and spaces in the subject from breaking the bracketed name; a
            // subject "a b" becomes "a+b".
            string strSubject = HttpUtility.UrlEncode (m_strSubject);
            m_strName = string.Format("[\"{0}\" Created: \"{1:yyyy-MM-dd HH:mm:ss}\" Received: \"{2:yyyy-MM-dd HH:mm:ss}\"]",
                    strSubject, m_dtCreated, m_dtReceived);
            // Stored last so that Remove can delete the Exchange item later; the other
            // constructors leave it null.
            m_object = pObject;
        }
        #endregion

		#region overrides
        /// <summary>
        /// Matches on subject only. This item's raw subject is compared with the other's Subject
        /// property, which falls back to its name when its subject is empty. Times and type are
        /// ignored, and an argument that is not an ImapItem never matches.
        /// </summary>
        public override bool IsSameAs(ItemBase other) {
            ImapItem item = other as ImapItem;
            if (null == item) {
                return false;
            }

            if (m_strSubject != item.Subject) {
                return false;
            }

            return true;
        }

        public DateTime Created{
           get{ return m_dtCreated;}
        }

        public DateTime Received {
            get { return m_dtReceived; }
        }

        /// <summary>
        /// Falls back to the formatted name when the subject is null or empty, as for an item whose
        /// subject could not be read.
        /// </summary>
        public string Subject {
            get {
                if (!string.IsNullOrEmpty(m_strSubject)) {
                    return m_strSubject;
                }

                return m_strName;
            }
        }
        
        public Item Object {
            get { return m_object; }
        }
	 #endregion

        #region interfaces implementation
        #region IImapItem
        /// <summary>
        /// Returns UTC Windows file time in 100-nanosecond ticks. A date before the file-time
        /// epoch, such as an unread MinValue, makes ToFileTimeUtc throw, so the result is 0 with
        /// err set.
        /// </summary>
        public long get_Created (out System.Runtime.InteropServices._Exception err) {
            long created = 0;
            err = null;

            try {
                created = m_dtCreated.ToFileTimeUtc ();
            }
            catch(Exception e) {
                err = e;
            }
            return created;
        }

        public long get_Received (out System.Runtime.InteropServices._Exception err) {
            long received = 0;

            err = null;
            try {
                received = m_dtReceived.ToFileTimeUtc ();
            }
            catch (Exception e) {
                err = e;
            }
            return received;
        }
        #endregion
        #endregion

        #region utilities
        /// <summary>
        /// The id is the received time followed by the date, as HHmmss then yyyyMMdd. An item
        /// received at 09:05:07 gets an id that starts with "090507", 14 digits in all.
        /// </summary>
        protected void MakeId() {
            m_strId = string.Format ("{0:D2}{1:D2}{2:D2}{3:D4}{4:D2}{5:D2}",
                m_dtReceived.Hour, m_dtReceived.Minute, m_dtReceived.Second, m_dtReceived.Year, m_dtReceived.Month, m_dtReceived.Day);
        }
        #endregion

        #region public methods
        /// <summary>
        /// The created time counts only when it is set, since MinValue would make ToFileTimeUtc
        /// throw; the received time is always compared. A conversion error is traced and the item
        /// is treated as unchanged. Because the test is &gt;=, a received time equal to lSinceTime
        /// counts as changed.
        /// </summary>
        public bool IsChanged(long lSinceTime) {
            try {
                if ((m_dtCreated != DateTime.MinValue && m_dtCreated.ToFileTimeUtc () >= lSinceTime) || m_dtReceived.ToFileTimeUtc () >= lSinceTime) {
                    return true;
                }
            }
            catch (Exception e) {
                SbcEsTrace.WriteTrace ("ImapItem::IsChanged: Warning - [{0}]", e.Message);
            }
            return false;
        }

        /// <summary>
        /// A second call returns false because m_object is cleared after a successful hard delete.
        /// A failed delete is rethrown as a new Exception that carries only the message.
        /// </summary>
        public bool Remove() {
            if (null == m_object) {
                SbcEsTrace.WriteTrace ("Imap item [{0}] is not deleted as object null-reference", m_strName);
                return false;
            }

            try {
                m_object.Delete (DeleteMode.HardDelete);
                m_object = null;
            }
            catch (Exception e) {
                throw new Exception (string.Format ("ImapItem::Remove: Failed to call Item::Delete - {0}", e.Message));
            }
            return true;
        }
        #endregion

        #region variables
        protected DateTime m_dtCreated;
        protected DateTime m_dtReceived;
        protected string m_strSubject;

        protected Item m_object;
       #endregion
    }
}
