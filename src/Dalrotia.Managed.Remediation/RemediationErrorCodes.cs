/*
 * Names the uint status codes of the native remediation interface, with two aliases for overall
 * success and failure.
 */
namespace Dalrotia.Managed.Remediation
{
    /// <summary>
    /// Numbering mirrors the native codes one to one; inserting or reordering a member changes what
    /// existing codes mean.
    /// </summary>
    public enum RemediationErrorCodes : uint
    {
        /// <summary>
        /// Zero is the enum's default, so an unset field or result reads as NoError.
        /// </summary>
        NoError = 0,
        InternalError = 1,
        RdfNotFoundError = 2,
        CorruptedRdfFileError = 3,
        LuaInitializationError = 4,
        OpenProcessTokenFailed = 5,
        SetImpersonationTokenFailed = 6,
        LicenseInvalid = 7,
        LicenseDisabled = 8,
        LicenseExpired = 9,
        ComInitializationFailed = 10,
        ScriptVariableResolutionError = 11,
        EmptyMalwareNameError = 12,
        InitializeWasNotCalledError = 13,
        LuaError = 14,
        WmiInitializationError = 15,
        WmiConnectionError = 16,
        WmiQueryError = 17,
        WmiDeleteError = 18,
        NoEnoughMemory = 19,
        IncompatibleInterfaceVersion = 20,
        MandatoryParametersAreNotAllSet = 21,
        LicenseInvalidAuthenticodeSignature = 22,
        LicenseBlacklisted = 23,
        /// <summary>
        /// These alias NoError and InternalError, so a switch cannot list both names of a pair, and
        /// ToString on 0 or 1 may return either name.
        /// </summary>
        REMEDIATION_SUCCESSFUL = NoError,
        REMEDIATION_UNSUCCESSFUL = InternalError
    }
}
