/*
 * Three exception types that carry only a message and add no fields. Callers can tell restore,
 * mailbox-connection and missing-Windows-feature failures apart by type in a catch.
 */
using System;

namespace ZalteTra
{
    public class RestoreOperationException : Exception
    {
        public RestoreOperationException(string strMessage) : base(strMessage)
        {
        }
    }

    public class ConnectMailboxException : Exception
    {
        public ConnectMailboxException(string strMessage) : base(strMessage)
        {
        }
    }

    public class WindowsFeatureMissingException : Exception
    {
        public WindowsFeatureMissingException(string strMessage) : base(strMessage)
        {
        }
    }
}
