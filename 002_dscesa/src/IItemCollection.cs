/*
 * COM-visible item collection, read by index or looked up by id or name, with results returned
 * through out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra {
    [ComVisible(true)]
    [Guid ("1E1F1B20-B375-46C3-B84B-2827E83BBC88")]
    public interface IItemCollection {
        void GetAt(int dIndex, out IItem pItem);
        void GetCount(out UInt32 iCount);
        void FindById(String id, out IItem pItem);
        void FindByName(String name, out IItem pItem);
    }
}
