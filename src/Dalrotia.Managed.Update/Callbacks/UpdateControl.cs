/*
 * The pre-exchange callback's answer, backed by int so it travels as the native return value.
 */
namespace Dalrotia.Managed.Update.Callbacks
{
    public enum UpdateControl : int
    {
        Continue = 0,
        Abort = 1
    }
}
