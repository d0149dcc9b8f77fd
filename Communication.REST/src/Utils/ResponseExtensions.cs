using Communication.Common.Api.Requests;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

namespace Communication.REST.Utils
{
    /// <summary>
    /// Utility class for REST model dtos.
    /// </summary>
    internal static class ResponseExtensions
    {
        #region Methods

        /// <summary>
        /// Gets the <see cref="StatusCode"/> for a result.
        /// </summary>
        /// <param name="result">The result to convert.</param>
        /// <returns>The <see cref="StatusCode"/>.</returns>
        internal static StatusCode GetStatus(this Result result)
        {
            // A missing result counts as an unknown error rather than success, so a response
            // without a result object is never reported as successful.
            if (result == null)
            {
                return StatusCode.UnknownError;
            }

            // Failure, InternalError and any unlisted or future ResultCode all collapse to
            // UnknownError, so adding a code upstream needs a new arm here to keep its meaning.
            return result.ResultCode switch
            {
                ResultCode.Success => StatusCode.Success,
                ResultCode.Failure => StatusCode.UnknownError,
                ResultCode.NotReady => StatusCode.NotReady,
                ResultCode.BadRequest => StatusCode.BadRequest,
                ResultCode.Unauthorized => StatusCode.NotAuthorized,
                ResultCode.Forbidden => StatusCode.NotPermitted,
                ResultCode.NotFound => StatusCode.NotFound,
                ResultCode.Timeout => StatusCode.WaitForResponseTimedOut,
                ResultCode.Locked => StatusCode.LockedByOther,
                ResultCode.InternalError => StatusCode.UnknownError,
                ResultCode.NotImplemented => StatusCode.NotImplemented,
                _ => StatusCode.UnknownError
            };
        }

        /// <summary>
        /// Applies a <see cref="Result"/>.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="result">The result object.</param>
        /// <typeparam name="T">The response type.</typeparam>
        /// <returns>The response.</returns>
        public static T ApplyResult<T>(this T response, Result result) where T : AbstractResponse
        {
            // Either argument null leaves the response untouched and hands back the same instance,
            // so this call can be chained without null checks.
            if (response is null || result is null)
            {
                return response;
            }

            response.Message = result.Message;
            response.DebugMessage = result.DebugMessage;
            response.RequestSpecificErrorCode = result.ErrorCode;

            // Only a failed and critical result raises the severity; a critical success or a
            // non-critical failure leaves the severity already set on the response.
            if (result is { ResultCode: not ResultCode.Success, ResultType: ResultType.Critical })
            {
                // Show message as critical error to user
                response.Severity = Common.Api.Requests.Errors.Severity.Error;
            }

            return response;
        }

        #endregion
    }
}
