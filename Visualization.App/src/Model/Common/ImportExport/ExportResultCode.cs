namespace Visualization.App.Model.Common.ImportExport;

/// <summary>
/// Lists the outcomes an export can report; the first member is UnknownError, so a default or unset
/// value reads as an unknown failure rather than success.
/// </summary>
enum ExportResultCode {
    UnknownError,
    Success,
    UnknownFileType,
    FileNotFound,
    DirectoryNotFound,
    PathTooLong,
    IOError,
    UnauthorizedAccess,
    NotSupported,
    SecurityError,
    InvalidPath,
    InvalidFileFormat,
    InsufficientLicense,
    Cancelled,
    NothingToExport,

    // Names the view models use for the codes above
    CancelledByUser = Cancelled,
    OK = Success,
    Unknown = UnknownError
}
