/*
 * Email item built either from plain values or from an Exchange EmailMessage. The message
 * constructor lets ImapItem copy type, dates and subject. For SMS messages it then builds an id
 * from the received time and a synthetic subject that holds the sender name and that id. IsSms
 * later recognises such items by finding both the phrase and the id in the subject.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Exchange.WebServices.Data;
using System.Web;

namespace ZalteTra {
    [ComVisible (true)]
    [ProgId ("ZalteTra.Email")]
    [Guid ("77AF8DDF-0320-4147-9B3A-B54D0DFB2428")]
    public class Email : ImapItem {
        #region constructors/destructor
        public Email()
        {

        }

        public Email(DateTime dtCreated, DateTime dtReceived, DateTime dtSent, string strSubject):
            base (dtCreated, dtReceived, dtSent, strSubject, EType.E_MAIL) {
        }

        public Email(string strSubject, DateTime dtCreated, DateTime dtReceived, string strPath, ItemBase parent):
            base (dtCreated, dtReceived, strSubject, strPath, parent, EType.E_MAIL) {
        }

        public Email(EmailMessage message) : base(message) {
            // in case of SMS item, the Subject is empty. Repopulate it
            try {
                // The item class is matched case-insensitively, so any casing of the SMS class
                // counts.
                if (message.ItemClass.Equals ("IPM.Note.Mobile.SMS", StringComparison.OrdinalIgnoreCase)) {
                    MakeId ();
                    m_strSubject = string.Format ("### SMS message from {0}. ID: {1} ###", message.From.Name, m_strId);
                    m_strPath = m_strSubject;
                }
                string strSubject = HttpUtility.UrlEncode (m_strSubject);
                // The name is rebuilt here because the subject may have just changed. Any failure,
                // such as a null From, is only traced and leaves the earlier values in place.
                m_strName = string.Format("[\"{0}\" Created: \"{1:yyyy-MM-dd HH:mm:ss}\" Received: \"{2:yyyy-MM-dd HH:mm:ss}\"]",
                        strSubject, m_dtCreated, m_dtReceived);
            }
            catch (Exception e) {
                SbcEsTrace.WriteTrace (string.Format ("Email::Email: Failed to get subject: [{0}]", e.Message));
            }
        }
        #endregion

        #region utilities
        public bool IsSms() {
            if (string.IsNullOrEmpty(m_strId)) {
                return false;
            }

            // Both the fixed phrase and the id must appear, so an ordinary subject that merely
            // mentions an SMS message does not match.
            if (m_strSubject.Contains ("SMS message from") && m_strSubject.Contains (m_strId)) {
                return true;
            }
            return false;
        }
        #endregion
    }
}
