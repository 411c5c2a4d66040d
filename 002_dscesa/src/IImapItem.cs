/*
 * COM interface returning an item's created and received times as longs and reporting errors
 * through out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra {
   [ComVisible (true)]
    [Guid("E948B641-F18A-45F3-AE42-6AA7385A3A5B")]
    public interface IImapItem {
        long get_Created (out _Exception err);
        long get_Received (out _Exception err);
    }
}
