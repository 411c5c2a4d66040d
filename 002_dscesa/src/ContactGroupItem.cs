/*
 * Wraps an Exchange contact group; the ImapItem constructor tags it E_CONTACTGROUP and copies its
 * fields.
 */
using Microsoft.Exchange.WebServices.Data;

namespace ZalteTra {
    public class ContactGroupItem : ImapItem {
        #region constructors/destructor
        public ContactGroupItem(ContactGroup contactGroup) : base(contactGroup) {
        }
        #endregion
    }
}
