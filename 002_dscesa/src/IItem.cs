/*
 * Common COM view of an item: name, paths, parent link, id and EType kind.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra {
   [ComVisible (true)]
   [Guid ("67AEE966-364D-4D62-9AB0-EE94CA094F83")]
   public interface IItem {
      string Name { get; }
      string Path { get; }
      string FullPath { get; }
      ItemBase Parent { get; set; }
      string Id { get; }
      EType Type { get; }
   }
}
