/*
 * Exception carrying a RemediationErrorCodes value, which both constructors also append to the
 * message.
 */
using System;

namespace Dalrotia.Managed.Remediation
{
    public class RemediationErrorCodeException : Exception
    {
        public RemediationErrorCodes ErrorCode { get; }

        public RemediationErrorCodeException(RemediationErrorCodes errorCode, string message) : this(errorCode, message, default)
        {
        }

        /// <summary>
        /// For example, message "Copy failed" with code X produces "Copy failed. Error Code: X".
        /// </summary>
        public RemediationErrorCodeException(RemediationErrorCodes errorCode, string message, Exception innerException) :
            base($"{message}. Error Code: {errorCode}", innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
