/*
 * Native form of a name and value pair, with both fields as raw string pointers.
 */
using System;

namespace Dalrotia.Managed.Sdk.Types
{
  public struct AdditionalTelemetryInformationPropertyNative
  {
    public IntPtr name;
    public IntPtr value;
  }
}
