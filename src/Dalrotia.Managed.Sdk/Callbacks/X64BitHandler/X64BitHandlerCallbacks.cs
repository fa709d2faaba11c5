/*
 * Delegates for taking ownership of a named object, reading a process command line by id, and
 * listing processes with their modules.
 */
using System;
using System.Collections.Generic;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Callbacks.X64BitHandler
{
  public class X64BitHandlerCallbacks
  {
    public Action<string, bool> TakeOwnership;
    public Func<uint, string> GetProcessCommandLine;
    public Func<IEnumerable<ProcessInformation>> GetProcessList;

  }
}
