/*
 * One-byte state; by declaration order, Disabled is 0 and Enabled is 1.
 */
namespace Dalrotia.Managed.Sdk.Types
{
  public enum HostFileProtectionState : byte
  {
    Disabled,
    Enabled
  }
}
