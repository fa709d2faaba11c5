/*
 * Wraps the single path-protection holder in its own struct.
 */
namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  public struct ProtectionCallbacks
  {
    public PathProtection protection;
  }
}
