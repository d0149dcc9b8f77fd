/*
 * Region name used for the checksum header and footer lines, and SHA-256 as the hash algorithm
 * name.
 */
using System.Security.Cryptography;

namespace Visualization.App.Model.Common.ImportExport.Checksum;

internal static class ChecksummingDefinitions
{
    public const string CHECKSUM_REGION_NAME = "CHECKSUM";

    public static HashAlgorithmName HashAlgorithmName => HashAlgorithmName.SHA256;
}
