/*
 * One-byte result codes for deleting a protected file, with the values fixed explicitly.
 */
namespace Dalrotia.Managed.Sdk.Types
{
  public enum DeleteProtectedResult : byte
  {
    Success = 0,
    NeedReboot = 1,
    Failed = 2
  }
}
