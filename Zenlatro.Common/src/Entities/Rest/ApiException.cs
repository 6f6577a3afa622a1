/*
 * Wraps a ValidationResponse in an exception and turns any other exception into one.
 * ToApiException returns an ApiException unchanged and otherwise builds an error response whose
 * status comes from GetValidationStatus. That status comes from an HttpStatusCode stored under
 * "httpstatuscode" in Exception.Data, falling back to SystemError. The static
 * ReturnExceptionStackTrace switch is shared by every caller and replaces the message with the
 * full exception text.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Zenlatro.Common.Entities.Rest
{
    public class ApiException : Exception
    {
        public const int CODE_BAD_REQUEST = 400;
        public const int CODE_CONFLICT = 409;

        public bool IsUserFriendlyError { get; set; } = false;

        /// <summary>
        /// errorResponse must not be null, because its ToString() is evaluated to become the
        /// exception message before the body runs.
        /// </summary>
        public ApiException(ValidationResponse errorResponse) : base(errorResponse.ToString())
        {
            ErrorResponse = errorResponse;
        }

        public ApiException(ValidationResponse errorResponse, bool isUserFriendlyError) : base(errorResponse.ToString())
        {
            ErrorResponse = errorResponse;
            IsUserFriendlyError = isUserFriendlyError;
        }

        public static bool ReturnExceptionStackTrace { get; set; }

        public ValidationResponse ErrorResponse { get; }

        public static ApiException ToApiException(Exception e)
        {

            if (e is ApiException)
            {
                return (ApiException)e;
            }

            if (e is UnauthorizedAccessException)
            {
                return new ApiException(ValidationResponse.Unauthorized("You are not authorized to perform this action"));
            }

            var validationStatus = GetValidationStatus(e);

            return new ApiException(ValidationResponse.Error("", (ReturnExceptionStackTrace) ? e.ToString() : validationStatus.Status, validationStatus));
        }

        /// <summary>
        /// This overload has no UnauthorizedAccessException branch of its own. Such an exception
        /// still gets Unauthorized status from GetValidationStatus, but its message comes from the
        /// map or the status.
        /// </summary>
        public static ApiException ToApiException(Exception e, Dictionary<ushort,string> statusMessages)
        {

            if (e is ApiException)
            {
                return (ApiException)e;
            }

            var validationStatus = GetValidationStatus(e);
            // The message is chosen in this order: the full exception text when
            // ReturnExceptionStackTrace is set, else the statusMessages entry for the status Code,
            // else the status's Status text. A null map is allowed and skips the lookup.
            var message = (ReturnExceptionStackTrace) ? e.ToString() : ((statusMessages != null && statusMessages.ContainsKey(validationStatus.Code))? statusMessages[validationStatus.Code] : validationStatus.Status);

            return new ApiException(ValidationResponse.Error("", message , validationStatus));
        }

        public static ValidationStatus GetValidationStatus(Exception e)
        {
            if (e is ApiException)
            {
                return ((ApiException)e).ErrorResponse.Status;
            }

            if (e is UnauthorizedAccessException)
            {
                return ValidationStatus.Unauthorized;
            }

            ValidationStatus validationStatus = ValidationStatus.SystemError;

            // A missing key yields null here. Only a value of type HttpStatusCode is used, so an
            // int stored under the key leaves the status at SystemError.
            object odata = e.Data["httpstatuscode"];

            if (odata != null && odata is HttpStatusCode)
            {
                var statusCode = (HttpStatusCode)odata;

                validationStatus = ValidationStatus.FromHttpStatusCode((UInt16)statusCode);
            }

            return validationStatus;
        }
    }
}
