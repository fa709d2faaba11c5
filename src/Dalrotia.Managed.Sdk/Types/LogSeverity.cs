/*
 * Four-byte severity levels, ordered from Debug at 0 up to Error at 3.
 */
namespace Dalrotia.Managed.Sdk.Types
{
  public enum LogSeverity : uint
  {
    Debug = 0,
    Information = 1,
    Warning = 2,
    Error = 3
  }
}
