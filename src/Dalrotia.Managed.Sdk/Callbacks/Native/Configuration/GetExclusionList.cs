/*
 * Cdecl callback that returns a pointer to an exclusion list of the requested type. It writes the
 * element count and a deleter delegate through out parameters, so the caller can release the
 * buffer with the matching count.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate IntPtr GetExclusionListCallBack(IntPtr clientData, ExclusionListType exclusionListType,
      out UIntPtr numberOfElements, out ExclusionListPathDeleter deleter);

  public struct GetExclusionList
  {
    public IntPtr clientData;
    public GetExclusionListCallBack callback;
  }
}
