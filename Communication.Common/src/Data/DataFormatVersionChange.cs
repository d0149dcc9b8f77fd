/*
 * Record pairing a data format's old and new version strings.
 */
namespace Communication.Common.Data;

public record DataFormatVersionChange(string OldVersion, string NewVersion);
