/*
 * Cdecl callback signature for adding a path to a non-persistent ACL, with a struct pairing it
 * with an opaque clientData pointer. The path arrives as a raw pointer that the receiver must
 * decode, and the rights struct is passed by value.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void AddPathToNonPersistentAclCallBack(IntPtr clientData, 
    IntPtr path, NonPersistentAccessControlList rights);

  public struct AddPathToNonPersistentAcl
  {
    public IntPtr clientData;
    public AddPathToNonPersistentAclCallBack callback;
  }
}
