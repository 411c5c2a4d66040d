/*
 * Item kinds used across the program, from mail items and folders up to databases, servers and
 * directory users. The enum is COM visible with a fixed Guid, so its numeric values are what COM
 * callers receive and store.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZalteTra {
   [ComVisible(true)]
   [Guid("2068ECCA-62BB-4DCB-99ED-C1F19040A6A2")]
   public enum EType {
      /// <summary>
      /// Each Description text is a readable label for its kind, read through the attribute rather
      /// than the member name.
      /// </summary>
      [Description("unknown")]
      UNKNOWN = 0,
      [Description("folder")]
      E_FOLDER = 1,
      [Description("email")]
      E_MAIL = 2,
      [Description("calendar")]
      E_CALENDAR = 3,
      [Description("contact")]
      E_CONTACT = 4,
      [Description("contact group")]
      E_CONTACTGROUP = 5,
      [Description("task")]
      E_TASK = 6,
      [Description("mailbox")]
      M_MAILBOX = 7,
      [Description("recovery mailbox")]
      M_RECOVERY_MAILBOX = 8,
      [Description("mailbox database")]
      D_MAILBOX_DATABASE = 9,
      [Description("public folder database")]
      D_PUBLIC_FOLDER = 10,
      [Description("storage Group")]
      G_STORAGE_GROUP = 11,
      [Description("exchange server")]
      EX_SERVER = 12,
      [Description("AD user")]
      AD_USER = 13,
      [Description("window feature")]
      WND_FEATURE = 14,
   }
}
