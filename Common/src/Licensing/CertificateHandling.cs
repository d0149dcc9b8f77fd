/*
 * Checks signed license files and other signed content by first checking a PEM certificate chain
 * against a built-in list of root CAs, then verifying an ECDSA SHA-256 signature with the public
 * key of the chain's first certificate. Both public entry points take the same path: chain
 * validation hands back the signing certificate, the signature check uses it, and a finally block
 * disposes it. In a chain, the first certificate is the signer and the rest are intermediates.
 * Each root is tried in turn, and it must be the exact certificate the built chain ends at.
 * License signatures are hex strings stored in the Integrity element, and they are checked over
 * the license XML with that element removed.
 */
using Common.Util;
using Logging;
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Common.Licensing;

public static class CertificateHandling
{
    /// <summary>
    /// The license is parsed before any check, so licenseFile still holds the parsed content when
    /// the chain or signature check returns false. A null Integrity gives a null chain, which the
    /// chain check rejects.
    /// </summary>
    public static bool ValidateLicense(Stream fileStream, out LicenseFile licenseFile)
    {
        if (fileStream == null)
        {
            licenseFile = null;
            return false;
        }

        X509Certificate2 signingCert = null;
        try
        {
            // Rewinds so the reader sees the whole file even if the caller has already read from
            // the stream.
            fileStream.Seek(0, SeekOrigin.Begin);
            licenseFile = FileHandling.ReadLicenseFileWithoutValidation(fileStream);
            if (licenseFile == null)
            {
                return false;
            }

            if (!ValidateCertificateChain(licenseFile.Integrity?.Chain, out signingCert))
            {
                return false;
            }

            return ValidateSignature(signingCert, licenseFile.ContentXml, licenseFile.Integrity);
        }
        finally
        {
            signingCert?.SafeDispose();
        }
    }

    public static bool ValidateLtc5000File(Stream contentStream, string certificateChain, byte[] signature)
    {
        if (contentStream == null || certificateChain == null)
        {
            return false;
        }

        X509Certificate2 signingCert = null;
        try
        {
            if (!ValidateCertificateChain(certificateChain.Yield(), out signingCert))
            {
                return false;
            }

            // The stream overload's VerifyData expects the fixed-length r||s form, so the DER
            // signature is converted first.
            var bytes = ConvertFromDerFormat(signature);
            return ValidateSignature(signingCert, contentStream, bytes);
        }
        finally
        {
            signingCert?.SafeDispose();
        }
    }

    /// <summary>
    /// For type "CERTIFICATE" this gives "-----BEGIN CERTIFICATE-----", which is 27 characters
    /// long.
    /// </summary>
    public static string GetHeaderString(string type)
    {
        return $"-----BEGIN {type}-----";
    }

    public static string GetFooterString(string type)
    {
        return $"-----END {type}-----";
    }

    private static IEnumerable<string> GetRootCertificates()
    {
        yield return LicensingResources.RootCaCertificate;
        yield return LicensingResources.RootCaCertificateV2;
    }

    /// <summary>
    /// Only the first certificate in the root resource is used.
    /// </summary>
    private static X509Certificate2 GetRootCertificate(string pem)
    {
        return GetCertificatesFromPem(pem)[0];
    }

    private static bool ValidateCertificateChain(IEnumerable<string> certChain, out X509Certificate2 signingCert)
    {
        if (certChain == null)
        {
            signingCert = null;
            return false;
        }

        if (!TryGetCertificates(certChain, out signingCert, out X509Certificate2Collection intermediates))
        {
            return false;
        }

        // Counts how many roots were tried, for the failure log only.
        int count = 0;
        foreach (string rootCertificateString in GetRootCertificates())
        {
            // The using disposes each root before the next one is loaded.
            using var rootCertificate = GetRootCertificate(rootCertificateString);
            count++;
            if (IsChainTrusted(signingCert!, intermediates!, rootCertificate))
            {
                return true;
            }
        }

        Logger.Default().Error(
            $"No matching trusted root found for file validation. {count} tries");
        return false;
    }

    private static bool TryGetCertificates(IEnumerable<string> certChain,
        out X509Certificate2 signingCert, out X509Certificate2Collection intermediates)
    {
        signingCert = null;
        intermediates = null;

        var collection = new X509Certificate2Collection();
        // A chain entry may hold several PEM blocks, and all of them are added in order.
        foreach (string certificates in certChain)
        {
            collection.AddRange(GetCertificatesFromPem(certificates));
        }

        // At least two certificates are needed: the signer plus at least one intermediate.
        if (collection.Count < 2)
        {
            Logger.Default().Error("Could not read file verification");
            foreach (var c in collection)
            {
                c.SafeDispose();
            }

            return false;
        }

        intermediates = new X509Certificate2Collection();
        for (int i = 0; i < collection.Count; i++)
        {
            if (i == 0)
            {
                signingCert = collection[i];
            }
            else
            {
                intermediates.Add(collection[i]);
            }
        }

        if (signingCert == null || intermediates.Count == 0)
        {
            Logger.Default().Error("Reading X509Certificate failed enough to abort verification");
            signingCert?.SafeDispose();
            signingCert = null;

            if (intermediates != null)
            {
                foreach (X509Certificate2 certificate in intermediates)
                {
                    certificate.SafeDispose();
                }
            }

            intermediates = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each pass resumes the search at the previous footer, so the next header found belongs to the
    /// next block. The loop ends when no header remains.
    /// </summary>
    private static X509Certificate2Collection GetCertificatesFromPem(string certificates)
    {
        if (certificates == null)
        {
            return null;
        }

        var collection = new X509Certificate2Collection();
        int index = 0;
        while (index < certificates.Length)
        {
            var data = GetBytesFromPem(certificates, out index, index);
            if (data == null)
            {
                break;
            }

            collection.Add(new X509Certificate2(data));
        }

        return collection;
    }

    internal static byte[] GetBytesFromPem(string pem, out int end, int startIndex = 0, string type = "CERTIFICATE")
    {
        if (pem == null)
        {
            end = 0;
            return Array.Empty<byte>();
        }

        string header = GetHeaderString(type);
        string footer = GetFooterString(type);

        int begin = pem.IndexOf(header, startIndex, StringComparison.InvariantCulture);
        if (begin == -1)
        {
            end = pem.Length;
            return null;
        }

        // Skips the header plus one character, taken to be the line break; with begin 0 the base64
        // starts at index 28. Convert.FromBase64String ignores the line breaks inside the body.
        int headerLength = begin + header.Length + 1;
        // The footer index is also handed back as the place where the next search starts.
        end = pem.IndexOf(footer, headerLength, StringComparison.InvariantCulture);

        return Convert.FromBase64String(pem.Substring(headerLength, end - headerLength));
    }

    private static bool IsChainTrusted(X509Certificate2 certificate, X509Certificate2Collection intermediates,
        X509Certificate2 trustedRoot)
    {
        // The root is added last, so the final element of customTrust is the expected root.
        var customTrust = new X509Certificate2Collection(intermediates);
        customTrust.Add(trustedRoot);
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Unknown roots are allowed so the build can end at a root outside the system store. Only
        // the byte-for-byte check below ties the chain to this particular root.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.ChainPolicy.ExtraStore.AddRange(customTrust);

        bool chainBuildSucceeded = chain.Build(certificate);

        var elements = chain.ChainElements;
        // Compares the certificate the built chain ends at with the supplied root, byte for byte.
        bool isChainRootTheExpectedCa =
            elements[elements.Count - 1].Certificate.RawData.SequenceEqual(
                customTrust[customTrust.Count - 1].RawData);

        return chainBuildSucceeded && isChainRootTheExpectedCa;
    }

    private static bool ValidateSignature(X509Certificate2 signingCert, string licenseText, LicenseFileIntegrity integrity)
    {
        string key1 = integrity.Key1;
        string key2 = integrity.Key2;
        
        // A non-empty Key2 always wins. Key1 is used only when Key2 is empty or missing.
        if (string.IsNullOrEmpty(key2))
        {
            return ValidateSignatureKey1(signingCert, licenseText, key1);
        }

        return ValidateSignatureKey2(signingCert, licenseText, key2);
    }

    private static bool ValidateSignature(X509Certificate2 signingCert, Stream content, byte[] signature)
    {
        using ECDsa publicKey = signingCert.GetECDsaPublicKey();
        // Rewinds first, because a freshly written MemoryStream sits at its end and a caller's
        // stream may already have been read.
        content.Seek(0, SeekOrigin.Begin);
        return publicKey.VerifyData(content, signature, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Hashes the bytes that XDocument.Save writes. The hex signature is used as it stands, so it
    /// must already be in r||s form.
    /// </summary>
    private static bool ValidateSignatureKey1(X509Certificate2 signingCert, string licenseText, string signature)
    {
        XDocument xDoc = XDocument.Parse(licenseText);
        // The signature cannot sign itself, so the Integrity element is removed before the content
        // is rebuilt.
        xDoc.Element("FroAccess")?.Element("Integrity")?.Remove();

        using var provisionalContent = new MemoryStream();

        xDoc.Save(provisionalContent);

        var bytes = HexadecimalStringToByteArray_Rev4(signature);

        return ValidateSignature(signingCert, provisionalContent, bytes);
    }

    /// <summary>
    /// Unlike Key1, this hashes the single-line UTF-8 text from ToString with formatting disabled,
    /// and the hex signature is DER-encoded.
    /// </summary>
    private static bool ValidateSignatureKey2(X509Certificate2 signingCert, string licenseText, string signature)
    {
        XDocument xDoc = XDocument.Parse(licenseText);
        xDoc.Element("FroAccess")?.Element("Integrity")?.Remove();

        string text = xDoc.ToString(SaveOptions.DisableFormatting);

        byte[] dataBytes = Encoding.UTF8.GetBytes(text);
        byte[] signatureBytes = ConvertFromDerFormat(HexadecimalStringToByteArray_Rev4(signature));

        using ECDsa publicKey = signingCert.GetECDsaPublicKey();
        return publicKey.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256);
    }

    private static byte[] HexadecimalStringToByteArray_Rev4(string input)
    {
        // Two hex digits make one byte, and an odd trailing digit is dropped. For example, "0aFF"
        // gives {0x0A, 0xFF}.
        int outputLength = input.Length / 2;
        byte[] output = new byte[outputLength];
        using (StringReader sr = new StringReader(input))
        {
            for (int i = 0; i < outputLength; i++)
            {
                output[i] = Convert.ToByte(new string(new char[2] { (char)sr.Read(), (char)sr.Read() }), 16);
            }

            return output;
        }
    }

    /// <summary>
    /// Reads DER SEQUENCE { INTEGER r, INTEGER s } and returns r followed by s at equal length. Any
    /// parse failure is logged and then rethrown.
    /// </summary>
    private static byte[] ConvertFromDerFormat(byte[] signature)
    {
        try
        {
            AsnReader reader = new AsnReader(signature, AsnEncodingRules.DER);

            AsnReader sequence = reader.ReadSequence();

            BigInteger r = sequence.ReadInteger();
            BigInteger s = sequence.ReadInteger();

            if (sequence.HasData)
                throw new FormatException("Unexpected extra data in DER signature.");

            // The unsigned big-endian form drops DER's 0x00 sign byte and any leading zeros. If r
            // comes out at 32 bytes and s at 31, s is padded to 32, which gives 64 bytes.
            byte[] rb = r.ToByteArray(isUnsigned: true, isBigEndian: true);
            byte[] sb = s.ToByteArray(isUnsigned: true, isBigEndian: true);

            // Normalize lengths (must be equal, zero-padded)
            int len = Math.Max(rb.Length, sb.Length);
            rb = NormalizeLength(rb, len);
            sb = NormalizeLength(sb, len);

            byte[] rawSig = new byte[rb.Length + sb.Length];
            Buffer.BlockCopy(rb, 0, rawSig, 0, rb.Length);
            Buffer.BlockCopy(sb, 0, rawSig, rb.Length, sb.Length);

            return rawSig;
        }
        catch (Exception e)
        {
            Logger.Default().Fatal("[ConvertFromDerFormat]", e);
            throw;
        }
    }

    /// <summary>
    /// Left-pads with zeros, so {0x01, 0x02} at length 4 becomes {0, 0, 1, 2}. An array that is
    /// already the right length is returned as it is.
    /// </summary>
    private static byte[] NormalizeLength(byte[] bytes, int length)
    {
        if (bytes.Length == length)
            return bytes;

        byte[] result = new byte[length];
        Buffer.BlockCopy(bytes, 0, result, length - bytes.Length, bytes.Length);
        return result;
    }
}
