/*
 * Groups the three ACL callback holders; because the struct is sequential, reordering these fields
 * changes the native layout.
 */
namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  public struct NonPersistentAccessControlListCallbacks
  {
    public AddRegistryKeyToNonPersistentAcl addRegistryKey;
    public AddRegistryValueToNonPersistentAcl addRegistryValue;
    public AddPathToNonPersistentAcl addPath;
  }
}
