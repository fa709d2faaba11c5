/*
 * Cdecl callback that returns a process list pointer and writes the list length and a deleter
 * through out parameters. The deleter receives the list and its length back.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.X64BitHandler
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate IntPtr GetProcessListCallback(IntPtr clientData, out int listSize, out ProcessListDeleter deleter);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void ProcessListDeleter(IntPtr list, uint listSize);

  public struct GetProcessList
  {
    public IntPtr clientData;
    public GetProcessListCallback callback;
  }
}
