using System.Collections.Generic;

namespace Dalrotia.Managed.Update
{
    public class UpdateContext
    {
        public IEnumerable<DecisionParamBase> DecisionParams { get; set; }
    }

    /// <summary>
    /// Only DecisionParam of bool, long, ulong and string reach the updater.
    /// </summary>
    public abstract class DecisionParamBase
    {
        public string Name { get; set; }
    }

    public class DecisionParam<T> : DecisionParamBase
    {
        public T Value { get; set; }
    }
}
