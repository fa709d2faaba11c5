/*
 * Cdecl callback that receives the severity as a four-byte enum, and module, category and message
 * as raw pointers that the receiver decodes itself.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Logging
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void LogMessageCallback(IntPtr clientData,
    LogSeverity severity,
    IntPtr module,
    IntPtr category,
    IntPtr message);

  public struct LogMessage
  {
    public IntPtr clientData;
    public LogMessageCallback callback;
  }
}
