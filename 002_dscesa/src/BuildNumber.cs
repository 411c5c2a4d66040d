/*
 * Plain value type holding a four-part product and build version number.
 */
namespace ZalteTra {
   public struct BuildNumber {
      public int iProductMajor;
      public int iProductMinor;
      public int iBuildMajor;
      public int iBuildMinor;
   }
}
