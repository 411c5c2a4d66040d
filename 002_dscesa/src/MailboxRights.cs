/*
 * Mailbox permission bit flags that combine with bitwise OR, so FullAccess | SendAs is 3.
 */
using System;
using System.Web;

namespace ZalteTra 
{
   [Flags]
   public enum MailboxRights
   {
      FullAccess = 1,
      SendAs = 2,
      ExternalAccount = 4,
      DeleteItem = 65536,
      ReadPermission = 131072,
      ChangePermission = 262144,
      ChangeOwner = 524288,
   }
}
