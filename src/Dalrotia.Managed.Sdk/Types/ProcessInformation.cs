/*
 * Managed process record with a path, an id, a parent id and a sequence of modules. In a default
 * struct, Modules is null and FullPath is null.
 */
using System.Collections;
using System.Collections.Generic;

namespace Dalrotia.Managed.Sdk.Types
{
  public struct ProcessInformation
  {
    public string FullPath { get; set; }
    public uint Pid { get; set; }
    public uint ParentId { get; set; }
    public IEnumerable<ModuleInformation> Modules { get; set; }
  }
}
