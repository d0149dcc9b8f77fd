/*
 * Carries the outcome of a user change as a ChangeUserState plus an optional exception, and turns
 * codes from the login and connection layers into that UI enum. Three static methods each map one
 * code type with a switch expression whose discard arm sends every unlisted value to UnknownError,
 * so a code with no explicit arm does not throw.
 */
namespace Visualization.App.Model.ConnectionEstablishment;

using System;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests;
using Communication.Common.Client;
using Visualization.App.Model;
using Communication.Connection;

/// <summary>
/// Gives an overview about the result on a User-Change process.
/// </summary>
internal sealed class ChangeUserResult
{
    /// <summary>
    /// Null unless the caller passed an exception, for example one caught during the change.
    /// </summary>
    public Exception? Exception { get; }

    public ChangeUserState Result { get; }

    /// <summary>
    /// The exception is optional and defaults to null, so plain results need only the state.
    /// </summary>
    public ChangeUserResult(ChangeUserState result, Exception? exception = null)
    {
        this.Exception = exception;
        this.Result = result;
    }

    /// <summary>
    /// Convert technical <see cref="StatusCode"/> to UI enum <see cref="ChangeUserState"/>.
    /// NOTE: contains a fallback for all not supported codes.
    /// </summary>
    /// <returns>ChangeUserState</returns>
    public static ChangeUserState ConvertResponseCode(StatusCode statusCode)
    {
        // Only Success, Timeout, Cancelled and InvalidCredentials have their own arms; any other
        // StatusCode, such as an error from the server side, becomes UnknownError.
        return statusCode switch
        {
            StatusCode.Success => ChangeUserState.Success,
            StatusCode.Timeout => ChangeUserState.Timeout,
            StatusCode.Cancelled => ChangeUserState.Cancelled,
            StatusCode.InvalidCredentials => ChangeUserState.InvalidCredentials,
            _ => ChangeUserState.UnknownError
        };
    }

    /// <summary>
    /// Convert technical <see cref="LoginFailureReason"/> to UI enum <see cref="ChangeUserState"/>.
    /// NOTE: contains a fallback for all not supported codes.
    /// </summary>
    /// <returns>ChangeUserState</returns>
    public static ChangeUserState ConvertLoginFailureCode(LoginFailureReason reason)
    {
        // None means no failure, so it maps to Success; each license reason maps to its own
        // license state, e.g. LicenseRootCertificateNotSet gives LicenseNoRootCA, and unlisted
        // reasons give UnknownError.
        return reason switch
        {
            LoginFailureReason.None => ChangeUserState.Success,
            LoginFailureReason.PasswordInvalid => ChangeUserState.InvalidCredentials,
            LoginFailureReason.LicenseEmpty => ChangeUserState.LicenseInvalidContent,
            LoginFailureReason.LicenseNotYetValid => ChangeUserState.LicenseNotValidYet,
            LoginFailureReason.LicenseExpired => ChangeUserState.LicenseExpired,
            LoginFailureReason.LicenseCertificateInvalid => ChangeUserState.LicenseInvalidCertificate,
            LoginFailureReason.LicenseRootCertificateNotSet => ChangeUserState.LicenseNoRootCA,
            LoginFailureReason.LicenseSignatureInvalid => ChangeUserState.LicenseInvalidSignature,
            _ => ChangeUserState.UnknownError,
        };
    }

    /// <summary>
    /// Convert <see cref="ConnectResultCode"/> to <see cref="ChangeUserState"/>.
    /// </summary>
    /// <returns><see cref="ChangeUserState"/></returns>
    public static ChangeUserState ConvertConnectResultCode(ConnectResultCode code)
    {
        // None maps to None, not Success. Of the timeout codes, only Timeout and
        // Timeout_FetchComponentProperties give Timeout; the version fetch timeouts, mismatch,
        // incoherent-data and fetch failures all collapse to UnknownError. LicenseIsntEmpty and
        // LicenseJsonNotValid both give LicenseInvalidContent, and LicenseChecksumFailed gives
        // LicenseInvalidSignature.
        return code switch
        {
            ConnectResultCode.None => ChangeUserState.None,
            ConnectResultCode.Unknown => ChangeUserState.UnknownError,
            ConnectResultCode.Success => ChangeUserState.Success,
            ConnectResultCode.Timeout => ChangeUserState.Timeout,
            ConnectResultCode.Timeout_FetchComponentProperties => ChangeUserState.Timeout,
            ConnectResultCode.Timeout_FetchComponentVersions => ChangeUserState.UnknownError,
            ConnectResultCode.Timeout_FetchVersionItem => ChangeUserState.UnknownError,
            ConnectResultCode.InvalidCredentials => ChangeUserState.InvalidCredentials,
            ConnectResultCode.Cancel => ChangeUserState.Cancelled,
            ConnectResultCode.SelectionMismatch_FetchVersionUpdate => ChangeUserState.UnknownError,
            ConnectResultCode.SelectionMismatch_FetchScheduledVersionUpdate => ChangeUserState.UnknownError,
            ConnectResultCode.SelectionMismatch_InformationSync => ChangeUserState.UnknownError,
            ConnectResultCode.SelectionMismatch_FetchDaysWithData => ChangeUserState.UnknownError,
            ConnectResultCode.ResultDataNotCoherent_FetchVersionUpdate => ChangeUserState.UnknownError,
            ConnectResultCode.ResultDataNotCoherent_FetchScheduledVersionUpdate => ChangeUserState.UnknownError,
            ConnectResultCode.ResultDataNotCoherent_InformationSync => ChangeUserState.UnknownError,
            ConnectResultCode.ResultDataNotCoherent_FetchDaysWithData => ChangeUserState.UnknownError,
            ConnectResultCode.EmptyArrayReponse_FetchDaysWithData => ChangeUserState.UnknownError,
            ConnectResultCode.LicenseIsntEmpty => ChangeUserState.LicenseInvalidContent,
            ConnectResultCode.LicenseJsonNotValid => ChangeUserState.LicenseInvalidContent,
            ConnectResultCode.LicenseNotYetValid => ChangeUserState.LicenseNotValidYet,
            ConnectResultCode.LicenseExpired => ChangeUserState.LicenseExpired,
            ConnectResultCode.LicenseRootCACertNotSet => ChangeUserState.LicenseNoRootCA,
            ConnectResultCode.LicenseChecksumFailed => ChangeUserState.LicenseInvalidSignature,
            ConnectResultCode.LicenseLoadFailed => ChangeUserState.LicenseLoadFailed,
            ConnectResultCode.LicenseNotAllowedDomainRestriction => ChangeUserState.LicenseNotAllowedDomainRestriction,
            ConnectResultCode.FetchHmiSkinFailed => ChangeUserState.UnknownError,
            ConnectResultCode.FetchViewsFailed => ChangeUserState.UnknownError,
            ConnectResultCode.FetchHmiTranslationsFailed => ChangeUserState.UnknownError,
            _ => ChangeUserState.UnknownError
        };
    }
}
