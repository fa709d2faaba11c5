/*
 * Delegate fields for adding a registry key, a registry value under a key, or a file path to a
 * non-persistent ACL with the given rights.
 */
using Dalrotia.Managed.Sdk.Types;
using System;

namespace Dalrotia.Managed.Sdk.Callbacks.Configuration
{
  public class NonPersistentAccessControlListCallbacks
  {
    public Action<string, NonPersistentAccessControlList> AddRegistryKey;
    public Action<string, string, NonPersistentAccessControlList> AddRegistryValue;
    public Action<string, NonPersistentAccessControlList> AddPath;
  }
}
