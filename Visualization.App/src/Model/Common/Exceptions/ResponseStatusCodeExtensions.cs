/*
 * Maps response status codes to user-facing text and to a dialog severity. Both switches have a
 * default branch, so a code that is not listed still gets a result.
 */
using Communication.Common.Api.Requests;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Common.Exceptions;

internal static class ResponseStatusCodeExtensions
{
    /// <summary>
    /// Each listed code returns its string from the localization manager's singleton; any other
    /// code gets the unknown-error text.
    /// </summary>
    public static string GetLocalizedMessage(this ResponseState.StatusCode statusCode)
    {
        switch (statusCode)
        {
            case ResponseState.StatusCode.Cancelled:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_CANCELLED;
            case ResponseState.StatusCode.Timeout:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_TIMEOUT;
            case ResponseState.StatusCode.NotSupported:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_NOT_SUPPORTED;
            case ResponseState.StatusCode.Unauthorized:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_UNAUTHORIZED;
            case ResponseState.StatusCode.LicenseTooBig:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_UNAUTHORIZED;
            case ResponseState.StatusCode.BadRequest:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_BAD_REQUEST;
            case ResponseState.StatusCode.InvalidResponse:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_INVALID_RESPONSE;
            case ResponseState.StatusCode.ServiceUnavailable:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_SERVICE_UNAVAILABLE;
            case ResponseState.StatusCode.NotFound:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_NOT_FOUND;
            case ResponseState.StatusCode.SystemLocked:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_SYSTEM_LOCKED;
            case ResponseState.StatusCode.NotImplemented:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_NOT_IMPLEMENTED;
            default:
                return ViewLocalizationManager.Instance.TXT_RESPONSE_CODE_UNKNOWN_ERROR;
        }
    }

    /// <summary>
    /// Cancelled, Timeout, NotSupported and LicenseTooBig are warnings; every other code, for
    /// example ServiceUnavailable or NotFound, falls to the default and is an error.
    /// </summary>
    public static Severity GetDefaultSeverity(this ResponseState.StatusCode statusCode)
    {
        switch (statusCode)
        {
            case ResponseState.StatusCode.Cancelled:
            case ResponseState.StatusCode.Timeout:
            case ResponseState.StatusCode.NotSupported:
            case ResponseState.StatusCode.LicenseTooBig:
                return Severity.Warning;
            default:
                return Severity.Error;
        }
    }
}
