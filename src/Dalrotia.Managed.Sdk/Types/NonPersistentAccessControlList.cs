/*
 * Three 32-bit rights values, passed by value to the native ACL callbacks in this field order.
 */
namespace Dalrotia.Managed.Sdk.Types
{
  public struct NonPersistentAccessControlList
  {
    public uint antiMalware;
    public uint system;
    public uint other;
  }
}
