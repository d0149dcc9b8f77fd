// Stand-in for Opc.UaFx's Licenser: no key is ever valid, so ThrowIfUnlicensed always throws.
using System.ComponentModel;

namespace Opc.UaFx
{
    /// <summary>
    /// The SDK's licence state. The key set here is not kept; the licence always stays in evaluation mode.
    /// </summary>
    public static class Licenser
    {
        public static string? LicenseKey
        {
            get { return null; }
            set { }
        }

        public static ILicenseInfo LicenseInfo { get; } = new EvaluationLicenseInfo();

        public static void ThrowIfUnlicensed()
        {
            throw new LicenseException(typeof(Licenser), null, "The OPC UA SDK is not licensed.");
        }

        private sealed class EvaluationLicenseInfo : ILicenseInfo
        {
            public bool IsExpired => false;

            public bool IsEvaluation => true;
        }
    }

    public interface ILicenseInfo
    {
        bool IsExpired { get; }

        bool IsEvaluation { get; }
    }
}
