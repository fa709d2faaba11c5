/*
 * Cdecl callback that receives an exclusion list of a given type as a raw pointer plus a
 * pointer-sized element count. Decoding the elements is left to the receiver.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void SetExclusionListCallBack(IntPtr clientData, ExclusionListType exclusionListType,
      IntPtr exclusionList, UIntPtr numberOfElements);

  public struct SetExclusionList
  {
    public IntPtr clientData;
    public SetExclusionListCallBack callback;
  }
}
