namespace Visualization.App.Model.Common.ImportExport.Checksum;

/// <summary>
/// Outcome of checking a file; Valid is only one of four members, so callers must not treat
/// anything other than Valid as usable.
/// </summary>
public enum FileValidationResult {
    NotFound,
    Invalid,
    Valid,
    NotSupported,

    // Names the exporters use for a file whose checksum was not read (the default, 0)
    Unknown = NotFound,
    Unchecked = NotFound
}
