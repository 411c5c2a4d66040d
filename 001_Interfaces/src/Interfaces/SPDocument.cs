/*
 * Declares a COM-visible interface with a fixed GUID that adds nothing to INamedGuidObject.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra
{
    [Guid("5B7A41C2-93E4-4D6F-8C1A-2F0D6E9B3A57"), ComVisible(true)]
    public interface ISPDocument : INamedGuidObject
    {
    }
}
