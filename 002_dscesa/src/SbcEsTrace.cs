/*
 * COM interface for choosing the encoding of trace text and switching tracing on or off, along
 * with the encodings it accepts.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;

namespace ZalteTra {
   [ComVisible(true)]
   [Guid("62F5AB32-B77D-4d53-8146-FF4D6C4BA819")]
   public interface ISbcEsTrace {
      void SetEncoding(StringUncoding enEncoding, out _Exception pEx);
      void SetTrace(bool bAllow);
   }

   [ComVisible(true)]
   [Guid("1EE1DC0B-7FD2-4e9f-AF2C-8DA0FE977DCA")]
   public enum StringUncoding {
      Unknown = 0,
      ANSI,
      UTF8,
      UTF16,
      UTF32
   }
}
