/*
 * Wraps an Exchange contact; the ImapItem constructor tags it E_CONTACT and copies its fields.
 */
using Microsoft.Exchange.WebServices.Data;

namespace ZalteTra {
    public class ContactItem : ImapItem {
        #region constructors/destructor
        public ContactItem(Contact contact) : base(contact) {
        }
        #endregion
    }
}
