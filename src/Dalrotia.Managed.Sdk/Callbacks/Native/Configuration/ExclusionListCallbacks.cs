/*
 * Groups the native set and get exclusion-list holders; the field order fixes the sequential
 * layout.
 */
namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  public struct ExclusionListCallbacks
  {
    public SetExclusionList set;
    public GetExclusionList get;
  }
}
