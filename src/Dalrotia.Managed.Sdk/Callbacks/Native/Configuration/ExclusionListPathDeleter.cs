/*
 * Cdecl signature for releasing an exclusion list buffer, given the buffer pointer and its
 * pointer-sized element count.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void ExclusionListPathDeleter(IntPtr exclusionList, UIntPtr numberOfElements);
}
