/*
 * COM-visible switch that turns detailed tracing on or off.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra
{
    [Guid("3090793B-AC32-4387-A259-0500A3F2453A"), ComVisible(true)]
    public interface ISqlTrace
    {
        void SetTrace(bool bAllow);
    }
}
