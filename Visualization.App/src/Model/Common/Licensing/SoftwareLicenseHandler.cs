/*
 * Holds the loaded software license for the application and keeps it, demo mode and read-only mode
 * in step with the licensed-features handler. The license file and its validity flag are stored
 * together under one lock and read back as a pair, so callers never see a license from one load
 * with the flag of another. A license is loaded from a file under the cache root, checked by date,
 * saved back or deleted. Saving, deleting and loading the saved license raise OnLicenseLoader and
 * pass the current state to ILicensedFeaturesHandler. Demo and read-only mode are stored as values
 * under one key in the current user's registry.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using Common.Licensing;
using Common.Util;
using Communication.Common.Caching;
using GalaSoft.MvvmLight.Ioc;
using Logger = Logging.Logger;

namespace Visualization.App.Model.Common.Licensing
{
    internal class SoftwareLicenseHandler : ISoftwareLicenseHandler
    {
        private const string BASE_REG_KEY = @"SOFTWARE\renreria";
        private const string DEMO_REG_VALUE_NAME = "settings";
        private const int DEMO_RUNTIME_DAYS = 10;
        private const string READONLY_REG_VALUE_NAME = "readonly";
        /// <summary>
        /// Fixed location used by LoadSavedLicense, SaveLicenseInSystem, DeleteLicense and
        /// GetLicenseFileContent.
        /// </summary>
        private readonly string _licensePath = Path.Combine(CacheDirectoryUtil.CacheRootDir, "visualization.lic");
        /// <summary>
        /// Guards _licenseFile and _isLicenseValid, which are always read and written together.
        /// </summary>
        private readonly object _licenseLock = new object();
        private LicenseFile _licenseFile;
        private bool _isLicenseValid;
        public void LoadLicense(string licenseFile)
        {
            // A missing file clears the loaded license but raises no event; a license that fails
            // validation is still stored, with its flag false, after a fatal log entry.
            if (!File.Exists(licenseFile))
            {
                ResetLoadedLicenseInternal();
                return;
            }
            var (file, isLicenseValid) = FileHandling.ReadLicense(licenseFile);
            if (!isLicenseValid)
            {
                Logger.Default().Fatal("Invalid software license loaded!");
            }
            lock (_licenseLock)
            {
                _licenseFile = file;
                _isLicenseValid = isLicenseValid;
            }
            RaiseOnLicenseLoaderEvent();
        }
        public LicenseResult CheckLicense()
        {
            return CheckLicense(DateTime.Now);
        }
        /// <summary>
        /// Synchronized locks on this instance, so date checks run one at a time, while the license
        /// pair itself is read under _licenseLock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public LicenseResult CheckLicense(DateTime date)
        {
            var (licenseFile, isValid) = GetLoadedLicenseInternal();
            if (licenseFile == null)
                return LicenseResult.NoLicenseFile;
            // Returns NoLicenseFile when nothing is loaded; otherwise the license file judges the
            // date together with the stored validity flag.
            return licenseFile.CheckLicense(isValid, date, true, true);
        }
        public virtual void SaveLicenseInSystem()
        {
            var (licenseFile, isValid) = GetLoadedLicenseInternal();
            FileHandling.WriteLicense(_licensePath, licenseFile);
            // Saving a valid license switches read-only mode off, but only when it is on, so the
            // registry key is not created otherwise.
            if (licenseFile != null && isValid && IsReadonlyModeActive())
            {
                DisableReadonlyMode();
            }
            NotifyLicensedFeaturesHandler();
            RaiseOnLicenseLoaderEvent();
            // Clearing the acknowledged count lets the new license's expiry reminders start again
            // from the first window.
            var reminder = new SoftwareLicenseExpirationReminder();
            reminder.ResetAcknowledgedReminder();
        }
        public bool IsDemoAvailable()
        {
            // No key at all means a demo was never started, so one is available; a key without the
            // demo value, as left by UseReadonlyMode, means it is not.
            var tryGetDemoKey = Registry.CurrentUser.OpenSubKey(BASE_REG_KEY);
            if (tryGetDemoKey == null)
                return true;
            try
            {
                var encodedBytes = (byte[])tryGetDemoKey.GetValue(DEMO_REG_VALUE_NAME);
                if (encodedBytes == null)
                {
                    return false;
                }
                // The stored value is ASCII bytes of a Base64 text of the UTF-8 demo end date, as
                // written by UseDemoMode; any decode or parse error counts as no demo.
                var decodedBytes = Convert.FromBase64String(Encoding.ASCII.GetString(encodedBytes));
                var runtimeStored = DateTime.Parse(Encoding.UTF8.GetString(decodedBytes), CultureInfo.InvariantCulture);
                return runtimeStored > DateTime.Now;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc);
                return false;
            }
        }
        /// <summary>
        /// Differs from IsDemoAvailable only when the key is missing: then no demo is running. The
        /// whole lookup also sits inside the try here.
        /// </summary>
        public bool IsDemoModeActive()
        {
            try
            {
                var tryGetDemoKey = Registry.CurrentUser.OpenSubKey(BASE_REG_KEY);
                if (tryGetDemoKey == null)
                    return false;
                var encodedBytes = (byte[])tryGetDemoKey.GetValue(DEMO_REG_VALUE_NAME);
                if (encodedBytes == null)
                {
                    return false;
                }
                var decodedBytes = Convert.FromBase64String(Encoding.ASCII.GetString(encodedBytes));
                var runtimeStored = DateTime.Parse(Encoding.UTF8.GetString(decodedBytes), CultureInfo.InvariantCulture);
                return runtimeStored > DateTime.Now;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc);
                return false;
            }
        }
        public bool UseDemoMode()
        {
            if (!IsDemoAvailable())
            {
                return false;
            }
            var tryGetDemoKey = Registry.CurrentUser.OpenSubKey(BASE_REG_KEY);
            // An existing key here already holds a future end date, so the running demo is kept
            // and not extended.
            if (tryGetDemoKey != null)
            {
                NotifyLicensedFeaturesHandler();
                return true;
            }
            var demoKey = Registry.CurrentUser.CreateSubKey(BASE_REG_KEY);
            // Example: started at 09:00 on the 1st, the demo ends at 09:00 on the 11th, saved in
            // the sortable yyyy-MM-ddTHH:mm:ss pattern.
            var currentTime = DateTime.Now.AddDays(DEMO_RUNTIME_DAYS);
            var beginInformation = currentTime.ToString(new DateTimeFormatInfo().SortableDateTimePattern);
            var encodedBytes = Encoding.UTF8.GetBytes(beginInformation);
            var val = Encoding.ASCII.GetBytes(Convert.ToBase64String(encodedBytes));
            demoKey.SetValue(DEMO_REG_VALUE_NAME, val, RegistryValueKind.Binary);
            NotifyLicensedFeaturesHandler();
            return true;
        }

        /// <summary>
        /// Check whether there is an readonly mode key is set or not
        /// </summary>
        /// <returns>
        /// return true where the readonly mode is enabled on the software
        /// </returns>
        public bool IsReadonlyModeActive()
        {
            try
            {
                var tryGetDemoKey = Registry.CurrentUser.OpenSubKey(BASE_REG_KEY);
                if (tryGetDemoKey == null)
                    return false;
                var readonlyData = tryGetDemoKey.GetValue(READONLY_REG_VALUE_NAME);
                if (readonlyData == null)
                {
                    return false;
                }
                // Only a value equal to 1 means read-only; a value of a type that is not int fails
                // the cast and is logged and treated as off.
                return ((int)readonlyData) == 1;
            }
            catch (Exception exc)
            {
                Logger.Default().Error($"[{nameof(IsReadonlyModeActive)}]", exc);
                return false;
            }
        }
        private void DisableReadonlyMode()
        {
            try
            {
                var regKey = Registry.CurrentUser.CreateSubKey(BASE_REG_KEY);
                // Writes 0 rather than deleting the value, so the key stays, and IsDemoAvailable
                // keeps returning false while the demo value is absent.
                regKey.SetValue(READONLY_REG_VALUE_NAME, 0, RegistryValueKind.DWord);
            }
            catch (Exception exception)
            {
                Logger.Default().Error($"[{nameof(DisableReadonlyMode)}]", exception);
            }
        }
        public void UseReadonlyMode()
        {
            var regKey = Registry.CurrentUser.CreateSubKey(BASE_REG_KEY);
            regKey.SetValue(READONLY_REG_VALUE_NAME, 1, RegistryValueKind.DWord);
            NotifyLicensedFeaturesHandler();
        }
        public virtual void DeleteLicense()
        {
            try
            {
                // The in-memory license is cleared before the file, so a failed delete still
                // leaves no license loaded; the error is logged and rethrown.
                ResetLoadedLicenseInternal();
                if (File.Exists(_licensePath))
                {
                    File.Delete(_licensePath);
                }
                NotifyLicensedFeaturesHandler();
                RaiseOnLicenseLoaderEvent();
                var reminder = new SoftwareLicenseExpirationReminder();
                reminder.ResetAcknowledgedReminder();
            }
            catch (Exception exc)
            {
                Logger.Default().Error("[DeleteLicense] An error occurred while trying to remove the license.", exc);
                throw;
            }
        }
        public SecureString GetLicenseFileContent()
        {
            if (!File.Exists(_licensePath))
            {
                // No saved file yields an empty SecureString rather than null.
                return new SecureString();
            }
            return File.ReadAllText(_licensePath, Encoding.UTF8).ToSecureString();
        }
        public void LoadSavedLicense()
        {
            // When the file exists, LoadLicense also raises OnLicenseLoader, so subscribers see
            // the event twice; without a file they see it once, with no license loaded.
            if (File.Exists(_licensePath))
                LoadLicense(_licensePath);
            NotifyLicensedFeaturesHandler();
            RaiseOnLicenseLoaderEvent();
        }
        public LicenseFileRights GetValidLicenseFileRights()
        {
            var (licenseFile, isValid) = GetLoadedLicenseInternal();
            // These getters return null for a loaded but invalid license, unlike the properties at
            // the end of the class, which only need a license to be loaded.
            if (!isValid)
                return null;
            return licenseFile?.Rights;
        }
        public LicenseFileUser GetValidLicenseFileUser()
        {
            var (licenseFile, isValid) = GetLoadedLicenseInternal();
            if (!isValid)
                return null;
            return licenseFile?.User;
        }
        public X509Certificate2 GetClientCertificate()
        {
            var (licenseFile, isValid) = GetLoadedLicenseInternal();
            if (!isValid)
                return null;
            return licenseFile?.GetClientCertificate();
        }
        private void NotifyLicensedFeaturesHandler()
        {
            var licensedFeaturesHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            var (licenseFile, isValid) = GetLoadedLicenseInternal();
            // An invalid license is passed on as none. Demo mode only counts when there is no
            // usable license or it has expired, and read-only mode is passed as is.
            if (!isValid)
                licenseFile = null;
            var isLicenseExpired = CheckLicense() == LicenseResult.LicenseExpired;
            var isDemoModeActive = (licenseFile == null || isLicenseExpired) && IsDemoModeActive();
            var isReadonlyMode = IsReadonlyModeActive();
            licensedFeaturesHandler.AddLicense("software_license_features", licenseFile, isDemoModeActive, isReadonlyMode);
        }
        public event EventHandler OnLicenseLoader;
        protected (LicenseFile, bool) GetLoadedLicenseInternal()
        {
            lock (_licenseLock)
            {
                return (_licenseFile, _isLicenseValid);
            }
        }
        /// <summary>
        /// Reads another handler's pair under that handler's own lock, so a derived class can copy
        /// state between instances; null gives no license.
        /// </summary>
        protected static (LicenseFile, bool) GetLoadedLicenseInternal(SoftwareLicenseHandler source)
        {
            if (source == null)
            {
                return (null, false);
            }
            lock (source._licenseLock)
            {
                return (source._licenseFile, source._isLicenseValid);
            }
        }
        protected void ResetLoadedLicenseInternal()
        {
            lock (_licenseLock)
            {
                _licenseFile = null;
                _isLicenseValid = false;
            }
        }
        /// <summary>
        /// Stores the pair without raising events; the flag is forced false when the license is
        /// null.
        /// </summary>
        protected void SetLoadedLicenseInternal(LicenseFile license, bool isValid)
        {
            lock (_licenseLock)
            {
                _licenseFile = license;
                _isLicenseValid = license != null && isValid;
            }
        }
        /// <summary>
        /// Unlike the instance overload, this one also raises the target's event and refreshes its
        /// licensed features once the lock is released.
        /// </summary>
        protected static void SetLoadedLicenseInternal(LicenseFile license, bool isValid, SoftwareLicenseHandler target)
        {
            if (target == null)
            {
                return;
            }
            lock (target._licenseLock)
            {
                target._licenseFile = license;
                target._isLicenseValid = license != null && isValid;
            }    
            target.RaiseOnLicenseLoaderEvent();
            target.NotifyLicensedFeaturesHandler();
        }
        protected void RaiseOnLicenseLoaderEvent()
        {
            OnLicenseLoader?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// These properties expose the loaded license whether or not it is valid.
        /// </summary>
        public bool IsLicenseLoaded => GetLoadedLicenseInternal().Item1 != null;
        public LicenseFileUser LicenseUser => GetLoadedLicenseInternal().Item1?.User;
        public LicenseFileValidity LicenseValidity => GetLoadedLicenseInternal().Item1?.Validity;
        public LicenseFileRights LicenseFileRights => GetLoadedLicenseInternal().Item1?.Rights;
        public LicenseFileVisualization4 LicenseFileVisualization4 => GetLoadedLicenseInternal().Item1?.Visualization4;
    }
}
