using System.Security;
using System.Text;
using System.Xml.Serialization;
using Common.Util;
using Logging;

namespace Common.Licensing;

/// <summary>
/// Reads licence files (checking them with <see cref="CertificateHandling"/>) and stores them.
/// </summary>
public static class FileHandling
{
    private static readonly XmlSerializer Serializer = new(typeof(LicenseFile));

    /// <summary>
    /// Reads the licence file at the path. The file is returned even when its signature does not check out; the flag
    /// tells whether it does. An unreadable file gives (null, false).
    /// </summary>
    public static (LicenseFile, bool) ReadLicense(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var licenseFile = ReadLicense(stream, out bool isValid);
            return (licenseFile, isValid);
        }
        catch (Exception e)
        {
            Logger.Default().Error($"[ReadLicense] Failed to read license file '{path}'.", e);
            return (null, false);
        }
    }

    /// <summary>
    /// Reads a licence from its text. The licence is returned even when its signature does not check out.
    /// </summary>
    public static LicenseFile ReadLicense(SecureString content, out bool isValid)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content.ToPlainString() ?? string.Empty));
        return ReadLicense(stream, out isValid);
    }

    /// <summary>
    /// Reads a licence from its text. Only a licence whose signature checks out is returned, else null.
    /// </summary>
    public static LicenseFile ReadLicense(SecureString content)
    {
        var licenseFile = ReadLicense(content, out bool isValid);
        return isValid ? licenseFile : null;
    }

    /// <summary>
    /// Stores the licence as it was read, so its signature stays valid. Storing null removes the file.
    /// </summary>
    public static void WriteLicense(string path, LicenseFile licenseFile)
    {
        if (licenseFile == null)
        {
            File.Delete(path);
            return;
        }

        File.WriteAllText(path, licenseFile.ContentXml, new UTF8Encoding(false));
    }

    /// <summary>
    /// Parses the licence document from the current position of the stream without checking it. Returns null when
    /// it is no licence document.
    /// </summary>
    public static LicenseFile ReadLicenseFileWithoutValidation(Stream stream)
    {
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, true, -1, true);
            string content = reader.ReadToEnd();
            using var stringReader = new StringReader(content);
            var licenseFile = (LicenseFile)Serializer.Deserialize(stringReader);
            licenseFile.ContentXml = content;
            return licenseFile;
        }
        catch (Exception e)
        {
            Logger.Default().Error("[ReadLicenseFileWithoutValidation] Failed to parse license file.", e);
            return null;
        }
    }

    private static LicenseFile ReadLicense(Stream stream, out bool isValid)
    {
        LicenseFile licenseFile = null;
        try
        {
            isValid = CertificateHandling.ValidateLicense(stream, out licenseFile);
        }
        catch (Exception e)
        {
            Logger.Default().Error("[ReadLicense] License validation failed.", e);
            isValid = false;
        }

        return licenseFile;
    }
}
