/*
 * Groups the native log and log-filter holders in sequential field order.
 */
namespace Dalrotia.Managed.Sdk.Callbacks.Native.Logging
{
  public struct LogCallbacks
  {
    public LogMessage logMessage;
    public ShouldMessageBeLogged shouldMessageBeLogged;
  }
}
