/*
 * Wraps an Exchange task; the ImapItem constructor tags it E_TASK and copies its fields.
 */
using Microsoft.Exchange.WebServices.Data;

namespace ZalteTra {
    public class TaskItem : ImapItem {
        #region constructors/destructor
        public TaskItem(Task task):
            base(task) {
        }
        #endregion
    }
}
