/*
 * Round-trips licence files through FileHandling in a temporary folder that each test creates and
 * Dispose deletes. The licence XML is built here and signed through a two-certificate chain whose
 * root exists only for that call. ReadLicense therefore parses it but reports it invalid. This
 * lets parsing and rewriting be checked without a real signing key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Common.Licensing;
using Xunit;

namespace Common.Tests;

public class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own directory and Dispose
    /// removes it with all its files.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("licensing-tests").FullName;

    public void Dispose()
    {
        Directory.Delete(_directory, true);
    }

    [Fact]
    public void ReadLicense_RefusesLicenseSignedUnderAnotherRoot()
    {
        string path = WriteFile("signed.lic", CreateLicenseSignedUnderThrowawayRoot());

        var (licenseFile, isValid) = FileHandling.ReadLicense(path);

        // The licence is still parsed and returned when it is refused: the file is not null while
        // isValid is false.
        Assert.NotNull(licenseFile);
        Assert.False(isValid);
    }

    [Fact]
    public void WriteLicense_ThenReadLicense_GivesTheSameLicense()
    {
        // The validity flag is discarded, because only the parsed content is written back and
        // compared.
        var (read, _) = FileHandling.ReadLicense(WriteFile("in.lic", CreateLicenseSignedUnderThrowawayRoot()));
        string path = Path.Combine(_directory, "out.lic");

        FileHandling.WriteLicense(path, read);
        var (licenseFile, _) = FileHandling.ReadLicense(path);

        Assert.Equal(read.ContentXml, licenseFile.ContentXml);
        Assert.Equal("user@example.test", licenseFile.User.Id);
        Assert.Equal(new DateTime(2030, 1, 31), licenseFile.Validity.DateOfExpiry);
        Assert.Equal(LicenseFileRightLevel.Ltc5000Robotic, licenseFile.Rights.Entries.Single(e => e.Key == "HT_2021").ValueAsEnum);
        // HT_2021's value maps to an enum member, while OTHER's value Unknown gives a null
        // ValueAsEnum instead of failing the read.
        Assert.Null(licenseFile.Rights.Entries.Single(e => e.Key == "OTHER").ValueAsEnum);
        Assert.True(licenseFile.Visualization4.Visu4);
        Assert.True(licenseFile.Visualization4.MultiSession);
        // The document has no Trending element, so it reads as false.
        Assert.False(licenseFile.Visualization4.Trending);
        Assert.Equal(new[] { "EQ-1", "EQ-2" }, licenseFile.Visualization4.EquipmentIDs);
        // Both Chain elements are kept, the signer first and then the root, in document order.
        Assert.Equal(2, licenseFile.Integrity.Chain.Count);
        Assert.False(string.IsNullOrEmpty(licenseFile.Integrity.Key2));

        // Writing null removes the file written just above rather than leaving an empty one.
        FileHandling.WriteLicense(path, null);
        Assert.False(File.Exists(path));
    }

    private string WriteFile(string name, string content)
    {
        string path = Path.Combine(_directory, name);
        File.WriteAllText(path, content, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// A licence signed as CertificateHandling checks it (Key2: DER ECDSA over the unformatted document without
    /// Integrity), by a signer under a root made here and thrown away.
    /// </summary>
    private static string CreateLicenseSignedUnderThrowawayRoot()
    {
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var rootRequest = new CertificateRequest("CN=Throwaway Root", rootKey, HashAlgorithmName.SHA256);
        // The root is marked as a certificate authority so that the signer certificate issued
        // under it forms a chain of two.
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Validity runs from one day before now to one day after, so both certificates are within
        // their dates while the test runs.
        using var root = rootRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var signerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signerRequest = new CertificateRequest("CN=Throwaway Signer", signerKey, HashAlgorithmName.SHA256);
        using var signer = signerRequest.Create(root, root.NotBefore, root.NotAfter, new byte[] { 1 });

        var document = new XDocument(new XElement("FroAccess",
            new XElement("User", new XElement("Id", "user@example.test")),
            new XElement("Validity",
                new XElement("DateOfIssue", "2020-01-01T00:00:00"),
                new XElement("DateOfExpiry", "2030-01-31T00:00:00")),
            new XElement("Rights",
                new XElement("Entry", new XAttribute("Key", "HT_2021"), new XAttribute("Value", "Ltc5000Robotic")),
                new XElement("Entry", new XAttribute("Key", "OTHER"), new XAttribute("Value", "Unknown"))),
            new XElement("Visualization4",
                new XElement("Visu4", new XAttribute("Value", "true")),
                new XElement("EquipmentIDs", new XElement("EquipmentID", "EQ-1"), new XElement("EquipmentID", "EQ-2")),
                new XElement("MultiSession", new XAttribute("Value", "true")))));
        // Signing has to happen before Integrity is appended, because the signed bytes are the
        // unformatted serialization of the document as it stands here, and appending first would
        // change them.
        byte[] signature = signerKey.SignData(Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        document.Root.Add(new XElement("Integrity",
            new XElement("Chain", signer.ExportCertificatePem()),
            new XElement("Chain", root.ExportCertificatePem()),
            new XElement("Key2", Convert.ToHexString(signature))));
        return document.ToString();
    }
}
