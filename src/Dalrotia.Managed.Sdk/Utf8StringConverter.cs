/*
 * Turns a string into a null-terminated UTF-8 buffer held by the HGlobalRaii base, and reads
 * null-terminated UTF-8 back from a native pointer. The constructor sizes the base from the
 * encoded length plus a terminator, then copies the bytes into Pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Dalrotia.Managed.Sdk.Loader;

namespace Dalrotia.Managed.Sdk
{
  public class Utf8StringConverter : HGlobalRaii
  {
    /// <summary>
    /// Example: "héllo" encodes to 6 bytes, so with the terminator the base size and the copy are
    /// both 7. A null string gives size 0 and no copy, while "" gives a single zero byte.
    /// </summary>
    public Utf8StringConverter(string unicodeString) : base(GetSize(unicodeString))
    {
      UnicodeString = unicodeString;
      var bytes = GetList(unicodeString);
      // Skips the copy when the input is null or when the base produced no pointer.
      if (bytes == null || Pointer == IntPtr.Zero)
      {
        return;
      }
      var array = bytes.ToArray();
      Marshal.Copy(array, 0, Pointer, array.Length);
    }

    private static int GetSize(string unicodeString)
    {
      return unicodeString == null ? 0 : GetList(unicodeString).Count();
    }

    private static IEnumerable<byte> GetList(string unicodeString)
    {
      if (unicodeString == null)
        return null;

      var utf8Bytes = Encoding.UTF8.GetBytes(unicodeString);
      var list = utf8Bytes.ToList();
      list.Add(0);
      return list;
    }

    public string UnicodeString { get; }

    /// <summary>
    /// Scans byte by byte up to the first zero, so the input must be null-terminated. A zero
    /// pointer yields an empty string rather than null. The bytes 0x68 0x69 0x00 give "hi".
    /// </summary>
    public static unsafe string FromUtf8IntPtr(IntPtr utf8String)
    {
      if (utf8String == IntPtr.Zero)
      {
        return string.Empty;
      }

      var rawBytes = new List<byte>();
      var dataPtr = (byte*) utf8String.ToPointer();
      while (*dataPtr != 0)
      {
        rawBytes.Add(*dataPtr);
        dataPtr++;
      }

      return Encoding.UTF8.GetString(rawBytes.ToArray());
    }

    ~Utf8StringConverter()
    {
      Dispose();
    }
  }
}
