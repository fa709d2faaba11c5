/*
 * Groups the driver-remediation and protected-delete holders in sequential layout order.
 */
namespace Dalrotia.Managed.Sdk.Callbacks.Native.ProtectionDriverRemediation
{
  public struct ProtectionDriverRemediationCallbacks
  {
    public RemediateMaliciousDriver remediateMaliciousDriver;
    public DeleteProtected deleteProtected;
  }
}
