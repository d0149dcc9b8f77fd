namespace Common.Settings;

/// <summary>
/// The external programs the application starts, and the video streams switch.
/// </summary>
public interface IExternalToolsSettings
{
    string FTPClientPath { get; set; }

    string VNCViewerPath { get; set; }

    bool IsVideoStreamsFeatureEnabled { get; set; }
}
