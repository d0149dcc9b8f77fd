using System;
using Common.Licensing;
using GalaSoft.MvvmLight.Ioc;

namespace Visualization.App.Model.Common.Licensing
{
    /// <summary>
    /// Represents a software license handler that uses temporary storage to minimize persistent storage usage
    /// </summary>
    internal sealed class TemporarySoftwareLicenseHandler : SoftwareLicenseHandler
    {
        /// <summary>
        /// Initialize an instance of <see cref="TemporarySoftwareLicenseHandler"/> class
        /// </summary>
        /// <param name="tryLoadCurrentLicense">true - to try to load the currently loaded <see cref="ISoftwareLicenseHandler"/> license when using SimpleIoc</param>
        public TemporarySoftwareLicenseHandler(bool tryLoadCurrentLicense = true)
        {
            // Copies the registered handler's license and validity under its lock, without raising
            // events, so later changes here stay in this instance's own fields until
            // TransferLicenseTo is called.
            if (tryLoadCurrentLicense && SimpleIoc.Default.IsRegistered<ISoftwareLicenseHandler>())
            {
                if (SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>() is SoftwareLicenseHandler currentLicenseHandler)
                {
                    var (license, isValid) = GetLoadedLicenseInternal(currentLicenseHandler);
                    SetLoadedLicenseInternal(license, isValid);
                }
            }
        }
        /// <summary>
        /// These flags record the later of the two overridden calls; each call clears the other
        /// flag.
        /// </summary>
        public bool WasSaveLicenseInSystemCalled { get; private set; }
        public bool WasDeleteLicenseInSystemCalled { get; private set; }
        /// <summary>
        /// Pushes this handler's pair into another SoftwareLicenseHandler, which raises its
        /// OnLicenseLoader and refreshes its licensed features; other implementations are rejected.
        /// </summary>
        public void TransferLicenseTo(ISoftwareLicenseHandler target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (target is not SoftwareLicenseHandler targetInstance)
                throw new NotSupportedException("The target implementation type is not supported.");
            var (license, isValid) = GetLoadedLicenseInternal();
            SetLoadedLicenseInternal(license, isValid, targetInstance);
        }
        /// <summary>
        /// Only records the call: nothing is written to disk, and read-only mode and reminders are
        /// left as they are.
        /// </summary>
        public override void SaveLicenseInSystem()
        {
            WasSaveLicenseInSystemCalled = true;
            WasDeleteLicenseInSystemCalled = false;
        }
        /// <summary>
        /// Clears only the in-memory license and raises this instance's event; the saved file and
        /// the licensed features stay unchanged.
        /// </summary>
        public override void DeleteLicense()
        {
            WasDeleteLicenseInSystemCalled = true;
            WasSaveLicenseInSystemCalled = false;
            ResetLoadedLicenseInternal();
            RaiseOnLicenseLoaderEvent();
        }
    }
}
