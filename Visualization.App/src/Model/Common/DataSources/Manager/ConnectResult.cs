/*
 * Outcome of a connect attempt: a result code, the live data source info on success, an optional
 * exception on failure, and a callback to run once the connection's tab exists. The private
 * constructor forces creation through FromError, which never carries source info, and FromSuccess,
 * which always does.
 */
using System;
using Communication.Common.Client;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources.Manager;

internal class ConnectResult
{
    /// <summary>
    /// May be null even on success, because FromSuccess does not check it; NotifyConnectionTabAdded
    /// then does nothing.
    /// </summary>
    private readonly Action? _notifyTabAddedCallback;

    public ConnectResultCode ResultCode { get; }

    public bool WasSuccessful => ResultCode == ConnectResultCode.Success;

    public Exception? Exception { get; }

    public LiveDataSourceInfo? DataSourceInfo { get; }

    private ConnectResult(
        ConnectResultCode resultCode,
        LiveDataSourceInfo? dataSourceInfo,
        Exception? exception = null,
        Action? tabAddedCallback = null)
    {
        ResultCode = resultCode;
        DataSourceInfo = dataSourceInfo;
        Exception = exception;
        _notifyTabAddedCallback = tabAddedCallback;
    }

    /// <exception cref="ArgumentException">Thrown when the error code is success.</exception>
    public static ConnectResult FromError(ConnectResultCode errorCode, Exception? exception = null)
    {
        if (errorCode == ConnectResultCode.Success)
        {
            throw new ArgumentException(
                "Creating an error connect result with result code success is invalid!",
                nameof(errorCode));
        }

        // Error results carry no DataSourceInfo, so callers must check WasSuccessful before
        // reading it.
        return new ConnectResult(errorCode, null, exception);
    }

    /// <exception cref="ArgumentNullException">Thrown when the provided data source info is null.</exception>
    public static ConnectResult FromSuccess(LiveDataSourceInfo dataSourceInfo, Action tabAddedCallback)
    {
        if (dataSourceInfo == null)
        {
            throw new ArgumentNullException(
                nameof(dataSourceInfo),
                "Cannot create a success connect result without a provided data source info!");
        }

        return new ConnectResult(ConnectResultCode.Success, dataSourceInfo, tabAddedCallback: tabAddedCallback);
    }

    /// <summary>
    /// Throws for a failed result; otherwise runs the stored callback, if any, synchronously on the
    /// calling thread.
    /// </summary>
    public void NotifyConnectionTabAdded()
    {
        if (!WasSuccessful)
        {
            throw new InvalidOperationException("This method should only be called in successful cases.");
        }

        _notifyTabAddedCallback?.Invoke();
    }
}
