/*
 * Two Cdecl signatures for reporting a finished remediation, each with a holder struct that pairs
 * it with clientData. V3 differs from V2 only by one extra flag,
 * isRestartOfRemediationAfterRebootNeeded, placed before isGeneric. Every bool here uses the
 * default four-byte BOOL marshalling, and the file name, virus name and quarantine group id arrive
 * as raw pointers.
 */
using System;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Remediation
{

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void RemediationFinishedV2Func(IntPtr clientData, RemediationFinishedResult result, 
                  bool isRebootNeeded,
                  bool isRescueMediumNeeded,
                  bool changedConfiguration,
                  bool isGeneric,
                  IntPtr scannedFileName,
                  IntPtr virusName,
                  IntPtr quarantineGroupId);

  /// <summary>
  /// The inserted flag shifts every later argument, so a native caller using the V3 order would be
  /// misread through a V2 delegate, and the reverse is also true.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void RemediationFinishedV3Func(IntPtr clientData, RemediationFinishedResult result, 
                  bool isRebootNeeded,
                  bool isRescueMediumNeeded,
                  bool changedConfiguration,
                  bool isRestartOfRemediationAfterRebootNeeded,
                  bool isGeneric,
                  IntPtr scannedFileName,
                  IntPtr virusName,
                  IntPtr quarantineGroupId);

  public struct RemediationFinishedCallback
  {
    public IntPtr clientData;
    public RemediationFinishedV2Func callback;
  }

    public struct RemediationFinishedCallbackV3
  {
    public IntPtr clientData;
    public RemediationFinishedV3Func callback;
  }
}
