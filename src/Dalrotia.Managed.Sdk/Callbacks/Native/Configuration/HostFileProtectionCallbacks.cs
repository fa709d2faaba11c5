/*
 * Groups the native setter and getter holders for host-file protection, in that field order.
 */
namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  public struct HostFileProtectionCallbacks
  {
    public SetHostFileProtectionState set;
    public GetHostFileProtectionState get;
  }
}
