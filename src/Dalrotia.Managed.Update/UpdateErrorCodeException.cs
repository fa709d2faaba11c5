/*
 * Exception carrying an UpdateErrorCodes value, with the code's name appended to its message:
 * "Download failed" with ServerNotReachable reads "Download failed. Error Code:
 * ServerNotReachable".
 */
using System;

namespace Dalrotia.Managed.Update
{
    public class UpdateErrorCodeException : Exception
    {
        public UpdateErrorCodes ErrorCode { get; }

        public UpdateErrorCodeException(UpdateErrorCodes errorCode, string message) : this(errorCode, message, default)
        {
        }

        public UpdateErrorCodeException(UpdateErrorCodes errorCode, string message, Exception innerException) :
            base($"{message}. Error Code: {errorCode}", innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
