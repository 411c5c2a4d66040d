/*
 * COM-visible contract for objects that expose a name and a Guid identity.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra
{
    [Guid("303014A0-1DFB-457B-A287-92271D0534DF"), ComVisible(true)]
    public interface INamedGuidObject
    {
	string Name {get;}
	Guid Id {get;}
    }
}
