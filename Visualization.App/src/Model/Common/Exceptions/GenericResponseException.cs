/*
 * Exception that carries a response status code and turns it into a localized message and a
 * severity through the status code extension methods; the base exception message is left at its
 * default.
 */
using System;
using Communication.Common.Api.Requests;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Common.Exceptions;

internal class GenericResponseException : Exception
{
    public GenericResponseException(ResponseState.StatusCode responseStatusCode)
    {
        ResponseStatusCode = responseStatusCode;
    }

    public ResponseState.StatusCode ResponseStatusCode { get; }


    public string GetDefaultLocalizedMessage()
    {
        return ResponseStatusCode.GetLocalizedMessage();
    }

    public Severity GetDefaultSeverity()
    {
        return ResponseStatusCode.GetDefaultSeverity();
    }
}
