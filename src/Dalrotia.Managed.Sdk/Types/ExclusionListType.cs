/*
 * One-byte list selector; by declaration order, Process is 0 and Path is 1.
 */
namespace Dalrotia.Managed.Sdk.Types
{
  public enum ExclusionListType : byte
  {
    Process,
    Path
  }
}
