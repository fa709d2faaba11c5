namespace Dalrotia.Managed.Update
{
    /// <summary>
    /// Numbering mirrors the native codes one to one.
    /// </summary>
    public enum UpdateErrorCodes : uint
    {
        Success = 0,
        InternalError = 1,
        IncompatibleInterfaceVersion = 2,
        MandatoryParametersAreNotAllSet = 3,
        ServerNotReachable = 4,
        ModuleNotFound = 5,
        AbortedByCallback = 6
    }
}
