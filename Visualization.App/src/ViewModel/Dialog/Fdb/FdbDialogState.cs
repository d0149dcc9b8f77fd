namespace Visualization.App.ViewModel.Dialog.Fdb
{
    /// <summary>
    /// The progress of a facility-database dialog (request or upload).
    /// </summary>
    public enum FdbDialogState
    {
        Initial,
        Input,
        Connecting,
        Requesting,
        Requested,
        ReadingFile,
        Uploading,
        Uploaded,
        PartialUploaded,
        Cancelling,
        Cancelled,
        Error,
        ErrorNoInternet,
        ErrorNoInternetConnection = ErrorNoInternet,
        ErrorUploadFailed,
        ErrorFileSizeLimitExceeded,
    }
}
