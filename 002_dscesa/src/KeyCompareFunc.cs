using System;

namespace ZalteTra {
   public delegate Type KeyCompareFunc<ItemObject, Type>(ItemObject item);
}
