/*
 * A single predicate a host assigns to report whether a given path is protected.
 */
using System;

namespace Dalrotia.Managed.Sdk.Callbacks.Configuration
{
  public class ProtectionCallbacks
  {
    public Func<string, bool> IsProtectedPath;
  }
}
