namespace Common.Licensing;

/// <summary>
/// The pinned root certificates (PEM) that a licence chain must end in. The real roots are not part of these sources:
/// both are placeholders that hold no certificate, so no chain is trusted and every licence is refused.
/// </summary>
internal static class LicensingResources
{
    internal const string RootCaCertificate = "ROOT_CA_CERTIFICATE_PLACEHOLDER";

    internal const string RootCaCertificateV2 = "ROOT_CA_CERTIFICATE_V2_PLACEHOLDER";
}
