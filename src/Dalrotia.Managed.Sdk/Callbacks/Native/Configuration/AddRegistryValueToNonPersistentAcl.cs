/*
 * Cdecl callback signature for adding one registry value to a non-persistent ACL. It takes the key
 * path and the value name as two separate raw pointers, and the rights by value; the holder struct
 * pairs it with clientData.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void AddRegistryValueToNonPersistentAclCallBack(IntPtr clientData,
    IntPtr fullNtRegistryPath, IntPtr valueName, NonPersistentAccessControlList rights);

  public struct AddRegistryValueToNonPersistentAcl
  {
    public IntPtr clientData;
    public AddRegistryValueToNonPersistentAclCallBack callback;
  }
}
