/*
 * Native form of module information: a single raw path pointer.
 */
using System;

namespace Dalrotia.Managed.Sdk.Types
{
  internal struct ModuleInformationNative
  {
    internal IntPtr modulePath;
  }
}
