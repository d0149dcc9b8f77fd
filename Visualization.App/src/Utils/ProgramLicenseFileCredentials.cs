using Common.Licensing;
using Communication.Common.Api.Requests.Login;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Visualization.App.Utils
{
    /// <summary>
    /// Вспомогательный класс для получения лицензионного файла используемого для аутентификации в режиме лицензионного файла
    /// </summary>
    public sealed class ProgramLicenseFileCredentials : Communication.Common.Api.Requests.Login.LicenseCredentialsBase, System.IDisposable
    {
        private bool _isDisposed;
        private Common.Licensing.LicenseFile _licenseContent;

        /// <summary>
        /// A null source yields credentials with null content rather than throwing; the second
        /// argument is always an empty string.
        /// </summary>
        public static implicit operator LicenseFileCredentials(ProgramLicenseFileCredentials programLicenseFileCredentials) => new(programLicenseFileCredentials?.LicenseFileContent, string.Empty);

        public LicenseFileCredentials ToLicenseFileCredentials() => new (this.LicenseFileContent, string.Empty);

        /// <remarks> Содержимое лицензионного файла
        /// </remarks>
        public override SecureString LicenseFileContent { get; }

        /// <summary> Инициализирует новый экземпляр класса Visualization.App.Utils.ProgramLicenseFileCredentials. </summary>
        public ProgramLicenseFileCredentials()
            : base(CredentialsType.LicenseFile)
        {
            var licenseFileProvider = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            LicenseFileContent = licenseFileProvider.GetLicenseFileContent();
        }

        /// <summary>
        /// Not cached: each read resolves the handler from the container, so it reflects the
        /// handler's current license.
        /// </summary>
        public override LicenseFileVisualization4 LicenseContent => SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().LicenseFileVisualization4;

        /// <summary> Освободить все занятые ресурсы. </summary>
        public void Dispose()
        {
            if (this._isDisposed)
            {
                return;
            }

            // Set before disposing the content, so repeated Dispose calls do nothing.
            this._isDisposed = true;
            this.LicenseFileContent?.Dispose();
        }

        /// <summary>Создает новый объект, являющийся копией текущего экземпляра.</summary>
        /// <returns>Новый объект, являющийся копией этого экземпляра.</returns>
        public override object Clone()
        {
            // Clone does not copy this instance's content; it builds a new instance, which reads
            // the content again from the registered license handler, so the copy owns its own
            // SecureString and disposing one leaves the other usable.
            return new ProgramLicenseFileCredentials() ;
        }
    }
}
