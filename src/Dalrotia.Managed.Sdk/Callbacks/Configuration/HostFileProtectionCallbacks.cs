/*
 * Delegate fields a host assigns to read and change the host-file protection state.
 */
using Dalrotia.Managed.Sdk.Types;
using System;

namespace Dalrotia.Managed.Sdk.Callbacks.Configuration
{
  public class HostFileProtectionCallbacks
  {
    public Func<HostFileProtectionState> Get;
    public Action<HostFileProtectionState> Set;
  }
}
