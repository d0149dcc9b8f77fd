namespace Communication.Legacy.ProtocolImpl;

internal struct VersionAndSystemTimeCall
{
    /// <summary>
    /// This field is the System.Version of the caller, while the reply uses
    /// Communication.Common.Data.Version.
    /// </summary>
    public Version VisuVersion;
}

internal struct TouchVersionCall
{
    /// <summary>
    /// Corresponds to the "touch number" on the control panel.
    /// Is 1, if called from "Menu → Configuration (bottom dev) → authenticate...
    /// Seems to be either 1 or 3 (touch 1, 3 provideable…)"
    /// </summary>
    public byte TouchId;
}

internal struct TouchVersionReply
{
    public Communication.Common.Data.Version Version;
}
