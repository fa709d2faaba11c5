/*
 * Name and value string pair; both parts default to empty rather than null.
 */
namespace Dalrotia.Managed.Sdk.Types
{
  public class AdditionalTelemetryInformationProperty
  {
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
  }
}
