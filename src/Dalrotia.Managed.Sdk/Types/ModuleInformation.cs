/*
 * Managed description of a loaded module, holding only its path.
 */
namespace Dalrotia.Managed.Sdk.Types
{
  public struct ModuleInformation
  {
    public string ModulePath { get; set; }
  }
}
