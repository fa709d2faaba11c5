/*
 * Delegate fields a host assigns to replace or read exclusion entries for one list type, either
 * processes or paths.
 */
using Dalrotia.Managed.Sdk.Callbacks.Native.Configuration;
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Collections.Generic;

namespace Dalrotia.Managed.Sdk.Callbacks.Configuration
{
  public class ExclusionListCallbacks
  {
    public Action<ExclusionListType, IEnumerable<string>> Set;
    public Func<ExclusionListType, IEnumerable<string>> Get;
  }
}
