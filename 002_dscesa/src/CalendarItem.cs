/*
 * Wraps an Exchange appointment; the ImapItem constructor tags it E_CALENDAR and copies its
 * fields.
 */
using Microsoft.Exchange.WebServices.Data;

namespace ZalteTra {
    public class CalendarItem: ImapItem {
        #region constructors/destructor
        public CalendarItem(Appointment appoinment) : base(appoinment) {
        }
        #endregion
    }
}
