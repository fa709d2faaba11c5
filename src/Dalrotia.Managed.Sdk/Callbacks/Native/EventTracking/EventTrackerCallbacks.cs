/*
 * Wraps the single send-event holder so it can be passed as one struct.
 */
namespace Dalrotia.Managed.Sdk.Callbacks.Native.EventTracking
{
  public struct EventTrackerCallbacks
  {
    public SendEvent sendEvent;
  }
}
