/*
 * Represents one selectable file by its path, derives a display name, extension and tooltip from
 * that path, and tracks that file's upload progress. The constructor checks the extension against
 * a caller-supplied list once and stores the result. PrepareForUpload resets the entry to Pending,
 * and OnUploadResponse maps each response's result code to an UploadStates value and a localized
 * ErrorDetails text. DeleteFileCommand does not remove anything itself; it passes the entry to the
 * callback given at construction.
 */
namespace Visualization.App.ViewModel.Dialog.Fdb;

using ZENROVEX.MVVM.Command;

using Common.Util;

using Facility.Db.Client.Api;

using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.CommandWpf;

using Model.Common.Localization;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal class FdbFileUploadDialogEntryViewModel : BaseViewModel
{
    /// <summary>
    /// Invoked by DeleteFileCommand with this entry; the constructor rejects null.
    /// </summary>
    private readonly RemoveRequestedHandler _removeRequestedHandler;

    public FdbFileUploadDialogEntryViewModel(string path, RemoveRequestedHandler removeRequestedHandler,
                                             string[] allowedFileExtensions) : base(null)
    {
        // Empty and whitespace-only paths are rejected too, still as ArgumentNullException.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentNullException(nameof (path), "Path cannot be null or empty");
        }

        // Path must be assigned before the extension check at the end of the constructor, because
        // Extension derives from it. That check ignores case and compares against
        // Path.GetExtension output with its leading dot. ".txt" in the list therefore matches
        // "a.TXT", and a path without an extension matches only an empty entry.
        Path = path;
        _removeRequestedHandler = removeRequestedHandler ?? throw new ArgumentNullException(nameof (removeRequestedHandler));

        // Validation, checks only for the file extension, not the content.
        IsAllowedFileExtension = allowedFileExtensions.Any(x => x.ToLowerInvariant() == Extension?.ToLowerInvariant());
    }


    #region Delegates

    /// <summary>
    /// Receives the entry whose removal was requested.
    /// </summary>
    internal delegate void RemoveRequestedHandler(FdbFileUploadDialogEntryViewModel item);

    #endregion

    #region Enums

    /// <summary>
    /// An entry is Initial until PrepareForUpload or a response arrives. Skipped marks a file the
    /// server already has, and Uploading is the only state that makes IsUploading true.
    /// </summary>
    internal enum UploadStates
    {
        Initial,
        Pending,
        Uploading,
        Uploaded,
        Failed,
        Skipped
    }

    #endregion


    #region Properties

    private UploadStates         _backingFieldUploadState;
    private bool                 _backingFieldIsUploading;
    private UploadResultCode     _backingFieldUploadResult;
    private string?              _backingFieldErrorDetails;

    public UploadStates UploadState
    {
        get => _backingFieldUploadState;
        set
        {
            // IsUploading is derived here and updated only when the state actually changes.
            if (SetBackingField(ref _backingFieldUploadState, value))
            {
                IsUploading = value == UploadStates.Uploading;
            }
        }
    }

    public bool IsUploading
    {
        get => _backingFieldIsUploading;
        private set => SetBackingField(ref _backingFieldIsUploading, value);
    }

    /// <summary>
    /// Keeps the raw server code next to the coarser UploadState, because several codes map to
    /// Failed.
    /// </summary>
    public UploadResultCode UploadResult
    {
        get => _backingFieldUploadResult;
        set => SetBackingField(ref _backingFieldUploadResult, value);
    }

    public string? ErrorDetails
    {
        get => _backingFieldErrorDetails;
        set => SetBackingField(ref _backingFieldErrorDetails, value);
    }

#pragma warning disable CA1822 // -> Needs to be accessible from the UI
    /// <summary>
    /// Whether the file has an allowed file extension or not.
    /// </summary>
    public bool IsAllowedFileExtension { get; }
#pragma warning restore CA1822


    public string? Name
    {
        get
        {
            try
            {
                // Any exception from the path helper yields null; for example, "C:\data\a.b.txt"
                // gives "a.b".
                return System.IO.Path.GetFileNameWithoutExtension(Path);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public string? Extension
    {
        get
        {
            try
            {
                // Returned upper-cased with its leading dot, so "report.txt" gives ".TXT", and a
                // file without an extension gives an empty string.
                return System.IO.Path.GetExtension(Path)
                                     ?.ToUpperInvariant();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public string Path { get; }
    public string FileNameTooltip {
        get {
            try
            {
                // Shows the bare file name, a blank line, then the full path; if that fails the
                // path alone is returned.
                return $"{System.IO.Path.GetFileName(Path)}\n\n{Path}";
            }
            catch (Exception)
            {
                return Path;
            }
        }
    }


    private AsyncCommand? _deleteFileCommand;

    /// <summary>
    /// Deletes the current entry from the UI list.
    /// </summary>
    public IAsyncCommand DeleteFileCommand => _deleteFileCommand ?? ( _deleteFileCommand = new AsyncCommand(() =>
    {
        // The entry only reports the request, and removing it from any list is left to the
        // handler.
        _removeRequestedHandler(this);

    } , this ));

    #endregion


    #region Methods

    /// <summary>
    /// Entries have no work to do on resume or suspend.
    /// </summary>
    public override Task OnResumeAsync()
    {
        return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
        return Task.CompletedTask;
    }


    /// <summary>
    /// Pending and Success clear the details. AlreadyExists becomes Skipped with a message, and the
    /// three rejection codes become Failed with a specific message. Any other code becomes Failed
    /// with generic text plus at most one extra line.
    /// </summary>
    public void OnUploadResponse(FdbApiUploadResponse uploadResponse)
    {
        ViewLocalizationManager l = ViewLocalizationManager.Instance;

        switch (uploadResponse.ResultCode)
        {
            case UploadResultCode.Pending:
                UploadState  = UploadStates.Pending;
                ErrorDetails = null;
                break;
            case UploadResultCode.Success:
                UploadState  = UploadStates.Uploaded;
                ErrorDetails = null;
                break;
            case UploadResultCode.AlreadyExists:
                UploadState  = UploadStates.Skipped;
                ErrorDetails = l.DIAG_UPLOAD_FDB_ALREADY_EXISTS;
                break;
            case UploadResultCode.InvalidSignature:
                UploadState  = UploadStates.Failed;
                ErrorDetails = l.DIAG_UPLOAD_FDB_INVALID_SIGNATURE;
                break;
            case UploadResultCode.InvalidFile:
                UploadState  = UploadStates.Failed;
                ErrorDetails = l.DIAG_UPLOAD_FDB_INVALID_FILE;
                break;
            case UploadResultCode.UnsupportedType:
                UploadState  = UploadStates.Failed;
                ErrorDetails = l.DIAG_UPLOAD_FDB_FILE_NOT_SUPPORTED;
                break;
            default:
                UploadState  = UploadStates.Failed;
                string error = l.DIAG_UPLOAD_FDB_UPLOAD_FAILED;
                // The extra line is chosen in this order: cancellation first, then a network
                // error, then a non-blank server message, so a cancelled network call reports
                // cancellation.
                if (uploadResponse.Exception is OperationCanceledException)
                {
                    error = $"{error}\n{l.TXT_ACTION_CANCELLED}";
                }
                else if (uploadResponse.Exception.IsNetworkException())
                {
                    error = $"{error}\n{l.TXT_ERR_NO_INTERNET_CONNECTION}";
                }
                else if(!string.IsNullOrWhiteSpace(uploadResponse.Message))
                {
                    error = $"{error}\n{uploadResponse.Message}";
                }

                ErrorDetails = error;
                break;
        }

        // Set after state and details, so anything watching UploadResult already sees the matching
        // UploadState and ErrorDetails.
        UploadResult = uploadResponse.ResultCode;
    }

    /// <summary>
    /// Also resets entries left Failed or Skipped by an earlier attempt, clearing their old error
    /// text.
    /// </summary>
    public void PrepareForUpload()
    {
        UploadState  = UploadStates.Pending;
        UploadResult = UploadResultCode.Pending;
        ErrorDetails = null;
    }

    #endregion
}
