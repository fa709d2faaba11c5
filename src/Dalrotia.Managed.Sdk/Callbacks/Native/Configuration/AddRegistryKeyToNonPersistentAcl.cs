/*
 * Cdecl callback signature for adding a registry key, given as a raw path pointer, to a
 * non-persistent ACL. The rights struct is passed by value, and the holder struct pairs the
 * delegate with opaque clientData.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void AddRegistryKeyToNonPersistentAclCallBack(IntPtr clientData,
    IntPtr fullNtRegistryPath, NonPersistentAccessControlList rights);

  public struct AddRegistryKeyToNonPersistentAcl
  {
    public IntPtr clientData;
    public AddRegistryKeyToNonPersistentAclCallBack callback;
  }
}
