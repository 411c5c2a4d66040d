/*
 * Delegate that extracts a key of type TKey from an item.
 */
using System;

namespace ZalteTra {
   public delegate TKey KeyCompareFunc<TItem, TKey>(TItem item);
}
