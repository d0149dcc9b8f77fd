/*
 * Enumerates import outcomes, covering file-system, format, license, version and size failures,
 * plus Success and Cancelled.
 */
namespace Visualization.App.Model.Common.ImportExport;

enum ImportResultCode {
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
    Empty,
    VersionIncompatibleOutdated,
    VersionIncompatibleVisuUpdateRequired,
    MaxFileSizeExceeded,
    ServerVersionTooOldForConnect,
    ServerVersionTooNewForConnect,

    // Names the view models use for the codes above
    OK = Success,
    /// <summary>
    /// Alias of UnknownError with value 0, the default, so an unset code reads as an error; a
    /// switch cannot list both names as separate cases.
    /// </summary>
    Unknown = UnknownError
}
