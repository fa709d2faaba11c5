/*
 * Groups the ownership, command-line and process-list holders in sequential layout order.
 */
namespace Dalrotia.Managed.Sdk.Callbacks.Native.X64BitHandler
{
  public struct X64BitHandlerCallbacks
  {
    public TakeOwnerShip takeOwnerShip;
    public GetProcessCommandLine getProcessCommandLine;
    public GetProcessList getProcessList;
  }
}
