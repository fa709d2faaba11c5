/*
 * Cdecl error-report signature that carries an SDK name id, a version struct by value, the error
 * text, and extra data as a pointer plus a pointer-sized count.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;
using Version = Dalrotia.Managed.Sdk.Types.Version;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.TelemetryCallbacks
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void ReportError(IntPtr clientData, uint sdkNameId, Version sdkVersion,
    IntPtr errorText, IntPtr telemetryExtraData, UIntPtr telemetryExtraDataCount);

  public struct ReportErrorCallback
  {
    public IntPtr clientData;
    public ReportError callback;
  }

  /// <summary>
  /// Stores function pointers as raw IntPtr values. Any delegate behind them must be converted, and
  /// kept alive, by the code that fills these fields.
  /// </summary>
  public struct TelemetryCallbacks
  {
    public IntPtr reportErrorCallback;
    public IntPtr reportErrorNoLogsCallback;
  }
}
