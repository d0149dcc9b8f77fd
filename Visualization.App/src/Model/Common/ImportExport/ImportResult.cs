using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using Communication.Common.Data.Text;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.ImportExport;

/// <summary>
/// Represents the result of importing a file to the visualization.
/// </summary>
internal class ImportResult
{
    /// <summary>
    /// Gets the error code of this import result.
    /// </summary>
    public ImportResultCode ResultCode { get; }

    /// <summary>
    /// Gets whether the import was successful.
    /// </summary>
    public bool WasSuccessful => ResultCode == ImportResultCode.Success;
    
    /// <summary>
    /// Gets the exception which caused the import to fail, if any.
    /// </summary>
    [MaybeNull]
    public Exception Exception { get; }
    
    /// <summary>
    /// Gets information about the imported data source, if any.
    /// </summary>
    [MaybeNull]
    public ImportedDataSourceInfo DataSourceInfo { get; }

    /// <summary>
    /// Gets information about the imported languages, if any.
    /// </summary>
    [MaybeNull]
    public IReadOnlyDictionary<TextId, string> IncludedLanguageFile { get; init; }
    
    /// <summary>
    /// Gets the imported UI structure, if any.
    /// </summary>
    [MaybeNull]
    public UiStructure UiStructure { get; init; }

    /// <summary>
    /// Creates a new import result indicating an error.
    /// </summary>
    /// <param name="resultCode">Specifies the error code of this import result (must NOT be success).</param>
    /// <param name="dataSourceInfo">Can be null indicating a import failure, else must be filled with information about the imported data source.</param>
    /// <param name="exception">Optional specification for the exception which may have caused the issue.</param>
    protected ImportResult(ImportResultCode resultCode, ImportedDataSourceInfo? dataSourceInfo, Exception? exception = null)
    {
        // Nothing is validated here. The public factories enforce the rule that an error carries
        // no data source and a success from FromSuccess carries one.
        ResultCode = resultCode;
        DataSourceInfo = dataSourceInfo;
        Exception = exception;
    }

    /// <summary>
    /// Creates a new import result from the specified error code and exception.
    /// </summary>
    /// <param name="errorCode">Specifies the error code of this import result (must NOT be success).</param>
    /// <param name="exception">Specification for the exception which may have caused the issue.</param>
    public static ImportResult FromError(ImportResultCode errorCode, Exception exception = null)
    {
        // Rejecting Success keeps WasSuccessful false for every result built here, so an exception
        // is never reported as a successful import.
        if (errorCode == ImportResultCode.Success) throw new ArgumentException("Creating an error import result with result code success is invalid!", nameof(errorCode));
        return new ImportResult(errorCode, null, exception);
    }

    /// <summary>
    /// Creates a new import result from the specified information about the imported data.
    /// </summary>
    /// <param name="dataSourceInfo">Information about the imported data source, if any.</param>
    public static ImportResult FromSuccess(ImportedDataSourceInfo dataSourceInfo)
    {
        // A null info here would make the result look like FromSuccessNoDataSource. Callers that
        // expect a data source must use this overload.
        if (dataSourceInfo == null) throw new ArgumentNullException(nameof(dataSourceInfo), "Cannot create a success import result without a provided data source info!");
        return new ImportResult(ImportResultCode.Success, dataSourceInfo);
    }

    /// <summary>
    /// Creates a new import result indicating the successful import of something without an accompanying data source.
    /// </summary>
    public static ImportResult FromSuccessNoDataSource()
    {
        // DataSourceInfo stays null. The imported content is expected in the init-only
        // IncludedLanguageFile or UiStructure.
        return new ImportResult(ImportResultCode.Success, null);
    }

    /// <summary>
    /// Creates a new import result from the specified exception.
    /// Maps the specified exception to an appropriate import result code.
    /// </summary>
    /// <param name="exception">Specification for the exception which may have caused the issue.</param>
    public static ImportResult FromException(Exception exception)
    {
        // Arm order matters because the first matching type wins. The FileNotFound,
        // DirectoryNotFound and PathTooLong arms must stay above the IOException arm, since those
        // types derive from IOException and would otherwise all map to IOError. No arm yields
        // Success, so FromError's check always passes here.
        return FromError(exception switch
        {
            TaskCanceledException or OperationCanceledException => ImportResultCode.Cancelled,
            FileNotFoundException => ImportResultCode.FileNotFound,
            DirectoryNotFoundException => ImportResultCode.DirectoryNotFound,
            PathTooLongException => ImportResultCode.PathTooLong,
            IOException => ImportResultCode.IOError,
            UnauthorizedAccessException => ImportResultCode.UnauthorizedAccess,
            VersionNotSupportedException versionMismatch => versionMismatch.RequestedVersion > versionMismatch.MaxVersion ? ImportResultCode.ServerVersionTooOldForConnect : ImportResultCode.ServerVersionTooNewForConnect,
            NotSupportedException => ImportResultCode.NotSupported,
            SecurityException => ImportResultCode.SecurityError,
            FileFormatException or FormatException => ImportResultCode.InvalidFileFormat,
            _ => ImportResultCode.UnknownError,
        }, exception);
    }
}
