/*
 * Keeps the licence files registered under string IDs, merges the features each one unlocks into
 * one sorted set, and exposes that set as change-notifying boolean properties for the UI.
 * AddLicense and RemoveLicense update both dictionaries under one lock, then
 * UpdateLicensedFeatureFlags rebuilds the merged set and, only when it differs, resets every flag.
 * A detected change is logged, the facility database request queue is started or stopped, and
 * OnUnlockedFeaturesChanged is raised, all after the lock is released. Lookups for a login
 * licence's user, client certificate and legacy client info read the same dictionary through
 * TryGetLicense.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using ZENROVEX.MVVM.Command;
using Common;
using Common.Licensing;
using Facility.Db.Client.Api;
using Facility.Db.Client.Queue;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Annotations;

namespace Visualization.App.Model.Common.Licensing;

/// <summary>
/// Implements handling method to get the license status and whether features are available or not
/// </summary>
internal sealed class LicensedFeaturesHandler : ILicensedFeaturesHandler, IFdbLicenseCredentials, INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// Reflects the useReadonlyMode argument of the most recent AddLicense call for any ID;
    /// RemoveLicense leaves it unchanged.
    /// </summary>
    private bool _backingFieldIsReadonlyMode;
    /// <summary>
    /// Licence per ID; a stored value may be null because AddLicense accepts a null licence file.
    /// </summary>
    private readonly Dictionary<string, LicenseFile> _licenseDictionary = new();
    /// <summary>
    /// Features unlocked by each ID, kept in step with _licenseDictionary so removing an ID also
    /// drops its features from the merged set.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyCollection<LicensedFeatures>> _licensedFeaturesDictionary = new();
    /// <summary>
    /// Guards both dictionaries and _unlockedFeatureCollection; every read and write of them takes
    /// this lock.
    /// </summary>
    private readonly object _licenseDictionaryLock = new();

    // Changed values
    private bool _isMultiSession;
    private bool _isTrending;
    private bool _isTrendingFull;
    private bool _isScheme;
    private bool _isNotificationMail;
    private bool _isSystemConfigurationGet;
    private bool _isSystemConfigurationReSet;
    private bool _isSystemConfigurationFdbSend;
    private bool _isSystemConfigurationFdbRequestLast;
    private bool _isOpcUaRead;
    private bool _isOpcUaWrite;
    private bool _isServiceAccess;
    private bool _isFaultAcknowledge;
    private bool _isReSetCounters;
    private bool _isForceIOs;
    private bool _isKeepLogon;
    /// <summary>
    /// Distinct union of all IDs' features, sorted by enum value; rebuilt on every add or remove
    /// and copied out by GetUnlockedFeatures.
    /// </summary>
    private readonly List<LicensedFeatures> _unlockedFeatureCollection = new();

    #endregion

    #region Events

    /// <summary>
    /// Raised once per add or remove that changed the merged features or the readonly state, after
    /// the change is logged and the request queue is adjusted.
    /// </summary>
    public event Action OnUnlockedFeaturesChanged;

    #endregion

    #region Properties

    public bool IsReadonlyMode
    {
        get => _backingFieldIsReadonlyMode;
        private set => SetBackingField(ref _backingFieldIsReadonlyMode, value);
    }

    public bool IsMultiSession
    {
        get => _isMultiSession;
        private set => SetBackingField(ref _isMultiSession, value);
    }

    public bool IsTrending
    {
        get => _isTrending;
        private set
        {
            if (SetBackingField(ref _isTrending, value))
            {
                // When trending is changed, notify the getter for full trending as well
                OnPropertyChanged(nameof(IsTrendingFull));
            }
        }
    }

    public bool IsTrendingFull
    {
        // Trending full is only allowed when trending is allowed
        get => _isTrendingFull && IsTrending;
        private set => SetBackingField(ref _isTrendingFull, value);
    }

    public bool IsScheme
    {
        get => _isScheme;
        private set => SetBackingField(ref _isScheme, value);
    }

    public bool IsNotificationMail
    {
        get => _isNotificationMail;
        private set => SetBackingField(ref _isNotificationMail, value);
    }

    public bool IsSystemConfigurationGet
    {
        get => _isSystemConfigurationGet;
        private set => SetBackingField(ref _isSystemConfigurationGet, value);
    }

    public bool IsSystemConfigurationReSet
    {
        get => _isSystemConfigurationReSet;
        private set => SetBackingField(ref _isSystemConfigurationReSet, value);
    }

    public bool IsSystemConfigurationFdbSend
    {
        get => _isSystemConfigurationFdbSend;
        private set => SetBackingField(ref _isSystemConfigurationFdbSend, value);
    }

    public bool IsSystemConfigurationFdbRequestLast
    {
        get => _isSystemConfigurationFdbRequestLast;
        private set => SetBackingField(ref _isSystemConfigurationFdbRequestLast, value);
    }

    public bool IsOpcUaRead
    {
        get => _isOpcUaRead;
        private set => SetBackingField(ref _isOpcUaRead, value);
    }

    public bool IsOpcUaWrite
    {
        get => _isOpcUaWrite;
        private set => SetBackingField(ref _isOpcUaWrite, value);
    }

    public bool IsServiceAccess
    {
        get => _isServiceAccess;
        private set => SetBackingField(ref _isServiceAccess, value);
    }

    public bool IsFaultAcknowledge
    {
        get => _isFaultAcknowledge;
        private set => SetBackingField(ref _isFaultAcknowledge, value);
    }

    public bool IsReSetCounters
    {
        get => _isReSetCounters;
        private set => SetBackingField(ref _isReSetCounters, value);
    }

    public bool IsForceIOs
    {
        get => _isForceIOs;
        private set => SetBackingField(ref _isForceIOs, value);
    }

    public bool IsKeepLogon
    {
        get => _isKeepLogon;
        private set => SetBackingField(ref _isKeepLogon, value);
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Registering an ID that already exists replaces its licence and features.
    /// </summary>
    public void AddLicense(string id, LicenseFile licenseFile, bool useDemoMode, bool useReadonlyMode)
    {
        ArgumentNullException.ThrowIfNull(id);

        bool shouldNotify;
        lock (_licenseDictionaryLock)
        {
            _licenseDictionary[id] = licenseFile;

            // In readonly mode the licence contents are ignored and only Trending and
            // AllowGetSystemConfiguration are unlocked for this ID, though other IDs can still
            // contribute more.
            var licensedFeatures = useReadonlyMode
                                       ? new List<LicensedFeatures>(2) { LicensedFeatures.Trending, LicensedFeatures.AllowGetSystemConfiguration }
                                       : (licenseFile?.Visualization4).GetLicensedFeatures(useDemoMode);
            _licensedFeaturesDictionary[id] = licensedFeatures;
            // The flag properties raise PropertyChanged here, while the lock is still held.
            shouldNotify = UpdateLicensedFeatureFlags();

            // Check if the readonly state was changed and notify if so
            if (IsReadonlyMode != useReadonlyMode)
            {
                IsReadonlyMode = useReadonlyMode;
                shouldNotify = true;
            }
        }

        // Notification runs outside the lock, so the logging, the queue start or stop and the
        // event handlers never execute while other threads wait on it.
        if (shouldNotify)
        {
            OnLicensedFeaturesChanged();
        }
    }

    /// <summary>
    /// A null ID is ignored rather than thrown on; an unknown ID still triggers a recompute, which
    /// reports no change.
    /// </summary>
    public void RemoveLicense(string id)
    {
        if (id is null)
        {
            return;
        }

        bool shouldNotify;
        lock (_licenseDictionaryLock)
        {
            _licenseDictionary.Remove(id);
            _licensedFeaturesDictionary.Remove(id);
            shouldNotify = UpdateLicensedFeatureFlags();
        }

        if (shouldNotify)
        {
            OnLicensedFeaturesChanged();
        }
    }

    public IReadOnlyCollection<LicensedFeatures> GetUnlockedFeatures()
    {
        lock (_licenseDictionaryLock)
        {
            // Returns a copy so callers can enumerate it while another thread adds or removes
            // licences.
            return _unlockedFeatureCollection.ToList();
        }
    }

    /// <summary>
    /// Concatenates the equipment IDs of all licences without removing duplicates; licences that
    /// are null or have no Visualization4 section or an empty list add nothing.
    /// </summary>
    public IReadOnlyCollection<string> GetAllowedDevices()
    {
        List<string> equipmentIDs = new();

        lock (_licenseDictionaryLock)
        {
            foreach (var licenseFile in _licenseDictionary.Values)
            {
                var licenseeEquipmentIDs = licenseFile?.Visualization4?.EquipmentIDs;

                if (licenseeEquipmentIDs is { Count: > 0 })
                {
                    equipmentIDs.AddRange(licenseeEquipmentIDs);
                }
            }
        }

        return equipmentIDs;
    }

    /// <summary>
    /// Returns null for a blank ID, an unknown ID or an ID registered with a null licence.
    /// </summary>
    public LicenseFileUser GetUserForLoginLicense(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            Logger.Default().Error("[GetUserForLoginLicense] Passed ID was null or empty.");
            return null;
        }

        return TryGetLicense(id, out var licenseFile) ? licenseFile.User : null;
    }

    public System.Security.Cryptography.X509Certificates.X509Certificate2 GetClientCertificateForLoginLicense(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            Logger.Default().Error("[GetClientCertificateForLoginLicense] Passed ID was null or empty.");
            return null;
        }

        return TryGetLicense(id, out var licenseFile) ? licenseFile.GetClientCertificate() : null;
    }

    /// <summary>
    /// The facility database identifies the sender of a connection's requests by its licence user.
    /// </summary>
    public LegacyClientInfo GetLegacyClientInfoForLoginLicense(string id)
    {
        // Yields null when the licence, its user or the user's Id is missing or blank; the other
        // two LegacyClientInfo values are left empty.
        string userId = GetUserForLoginLicense(id)?.Id;
        return string.IsNullOrWhiteSpace(userId) ? null : new LegacyClientInfo(string.Empty, userId, string.Empty);
    }

    /// <summary>
    /// The licence files carry no mail address, so the service's answers have none to go to.
    /// </summary>
    public string GetLegacyResponseEmailAddress(string id)
    {
        return null;
    }

    /// <summary>
    /// Gives the same result as GetUserForLoginLicense through the same checks.
    /// </summary>
    public LicenseFileUser GetLicenseUserForLoginLicense(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            Logger.Default().Error("[GetLicenseUserForLoginLicense] Passed ID was null or empty.");
            return null;
        }

        return TryGetLicense(id, out var licenseFile) ? licenseFile.User : null;
    }

    /// <summary>
    /// Must be called with _licenseDictionaryLock held. Example: ID A unlocking Trending and Scheme
    /// plus ID B unlocking Trending and MultiSession merge into the three distinct features, sorted
    /// by enum value, so Trending appears once.
    /// </summary>
    private bool UpdateLicensedFeatureFlags()
    {
        var distinctSortedFeatures = _licensedFeaturesDictionary.SelectMany(x => x.Value)
                                                                .Distinct()
                                                                .OrderBy(x => x)
                                                                .ToList();
        // The stored list is compared element by element with the new list; hasChanged is true
        // when the two sequences differ.
        var hasChanged = !_unlockedFeatureCollection.OrderBy(x => x == LicensedFeatures.HistoryView)
                                                   .SequenceEqual(distinctSortedFeatures);

        // The stored list is replaced whether or not a change was detected.
        _unlockedFeatureCollection.Clear();
        _unlockedFeatureCollection.AddRange(distinctSortedFeatures);

        if (hasChanged)
        {
            // Every flag is re-derived from the merged set, not just the ones that differ; each
            // setter raises PropertyChanged only if its own value actually flips.
            IsMultiSession = _unlockedFeatureCollection.Contains(LicensedFeatures.MultiSession);
            IsTrending = _unlockedFeatureCollection.Contains(LicensedFeatures.Trending);
            IsTrendingFull = _unlockedFeatureCollection.Contains(LicensedFeatures.TrendingFull);
            IsScheme = _unlockedFeatureCollection.Contains(LicensedFeatures.Scheme);
            IsNotificationMail = _unlockedFeatureCollection.Contains(LicensedFeatures.NotificationMail);
            IsSystemConfigurationGet = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowGetSystemConfiguration);
            IsSystemConfigurationReSet = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowResetSystemConfiguration);
            IsSystemConfigurationFdbSend = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowSendFdbWorkpieceFromVisualization);
            IsSystemConfigurationFdbRequestLast = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowFdbRequestLastWorkpiece);
            IsOpcUaRead = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowOpcUaRead);
            IsOpcUaWrite = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowOpcUaWrite);
            IsServiceAccess = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowServiceAccess);
            IsFaultAcknowledge = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowAcknowledgeFault);
            IsReSetCounters = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowDeleteCounters);
            IsForceIOs = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowForceIOs);
            IsKeepLogon = _unlockedFeatureCollection.Contains(LicensedFeatures.AllowKeepSessionActive);
        }

        return hasChanged;
    }

    private void LogChangedLicensedFeatures()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("Licensed features changed: ");

        // Takes the lock again through GetUnlockedFeatures; an empty set is logged as "none".
        var licensedFeatures = GetUnlockedFeatures();
        stringBuilder.Append(licensedFeatures.Any() ? string.Join(", ", licensedFeatures) : "none");

        Logger.Default().Info(stringBuilder.ToString());
    }

    /// <summary>
    /// Returns false both when the ID is absent and when it maps to a null licence, so a true
    /// result guarantees a non-null licence. Callers reject blank IDs before calling.
    /// </summary>
    private bool TryGetLicense(string id, out LicenseFile license)
    {
        lock (_licenseDictionaryLock)
        {
            if (_licenseDictionary.TryGetValue(id, out license))
            {
                return license is not null;
            }
        }

        return false;
    }

    /// <summary>
    /// Order matters: the log line and the queue state are updated before event subscribers run.
    /// </summary>
    private void OnLicensedFeaturesChanged()
    {
        LogChangedLicensedFeatures();
        CheckFdbApiFeatures();
        OnUnlockedFeaturesChanged?.Invoke();
    }

    /// <summary>
    /// The request queue runs while at least one of the two facility database flags is unlocked.
    /// Example: Send on and RequestLast off with a disabled queue starts processing; both off with
    /// an enabled queue stops it. If it is already in the matching state, nothing happens.
    /// </summary>
    private void CheckFdbApiFeatures()
    {
        var isFdbApiUnlocked = IsSystemConfigurationFdbRequestLast || IsSystemConfigurationFdbSend;
        // Resolved from the service container on every call, so the queue must be registered
        // before the first licence change is notified.
        var queue = SimpleIoc.Default.GetInstance<IRequestQueue>();
        if (isFdbApiUnlocked && !queue.IsEnabled)
        {
            queue.StartProcessing();
        }
        else if (!isFdbApiUnlocked && queue.IsEnabled)
        {
            // Unassign process, such that partially process request will be continued after re-open the fdb API access.
            queue.StopAsync(false).FireAndForgetSafeAsync();
        }
    }

    #endregion

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Raises PropertyChanged with the calling property's name and returns true only when the value
    /// differs; IsTrending uses the result to also notify IsTrendingFull.
    /// </summary>
    private bool SetBackingField(ref bool field, bool value, [CallerMemberName] string propertyName = null)
    {
        if (field == value)
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
