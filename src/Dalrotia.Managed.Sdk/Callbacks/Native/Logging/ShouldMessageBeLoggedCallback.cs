/*
 * Cdecl filter that is asked with a severity plus module and category pointers. Its bool result
 * uses the default four-byte BOOL marshalling, so the native declaration has to match that size.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Logging
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate bool ShouldMessageBeLoggedCallback(IntPtr clientData,
    LogSeverity severity,
    IntPtr module,
    IntPtr category);

  public struct ShouldMessageBeLogged
  {
    public IntPtr clientData;
    public ShouldMessageBeLoggedCallback callback;
  }
}
