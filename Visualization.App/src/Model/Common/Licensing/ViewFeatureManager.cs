using System.ComponentModel;
using Common.Licensing;

namespace Visualization.App.Model.Common.Licensing;

/// <summary>
/// Manage feature control on view level
/// </summary>
internal class ViewFeatureManager : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Private ctor. because singleton instance is returned by "Instance" property.
    /// </summary>
    private ViewFeatureManager()
    {
    }

    /// <summary>
    /// Initialize
    /// </summary>
    /// <param name="handler">Licensed features handler.</param>
    /// <remarks>This method MUST be called before any usage of this class! (eg. in MainWindow_Loaded)</remarks>
    /// <exception cref="InvalidOperationException">Already initialized!</exception>
    public void Initialize(ILicensedFeaturesHandler handler)
    {
        // Instance is shared by every view. A second call would attach a second subscription or
        // swap the handler under existing bindings, so it is refused even when the same handler is
        // passed again.
        if (_licensedFeatureHandler is not null)
        {
            throw new InvalidOperationException("Already initialized ViewFeatureManager!");
        }

        _licensedFeatureHandler = handler;
        // This subscription lets the handler reach this instance until Dispose removes it.
        _licensedFeatureHandler.OnUnlockedFeaturesChanged += RaiseAllPropertiesChanged;
    }

    // ReSharper disable once CommentTypo
    // NOTE: This class MUST be disposed manually, because has been created from singleton
    // instance (in DataContext for View), so the class destructor is not called automatically
    // because has references from x:Static instance.
    public void Dispose()
    {
        // Before Initialize there is nothing to detach. The field is not cleared here, so
        // Initialize still throws after Dispose.
        if (_licensedFeatureHandler is not null)
        {
            _licensedFeatureHandler.OnUnlockedFeaturesChanged -= RaiseAllPropertiesChanged;
        }
    }

    /// <inheritdoc />
    // NOTE: public, because binding source
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises all property changed events
    /// </summary>
    // NOTE: Required, because if <see cref="IsMultiSession"/> changed, the other/dependent properties are changed too!
    private void RaiseAllPropertiesChanged()
    {
        // A null property name tells WPF bindings that every property on this object changed, so
        // each bound flag is read again from the handler. One event covers all flags, however many
        // there are.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>
    /// True if system has readonly type license
    /// </summary>
    public bool IsReadonlyMode => _licensedFeatureHandler?.IsReadonlyMode ?? false;

    /// <summary>
    /// True if multi session is enabled
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public bool IsMultiSession => _licensedFeatureHandler?.IsMultiSession ?? false;

    /// <summary>
    /// True if trending licensed
    /// </summary>
    public bool IsTrending => _licensedFeatureHandler?.IsTrending ?? false;

    /// <summary>
    /// True if full trending licensed
    /// </summary>
    public bool IsTrendingFull => _licensedFeatureHandler?.IsTrendingFull ?? false;

    /// <summary>
    /// True if trend schemes are licensed
    /// </summary>
    public bool IsScheme => _licensedFeatureHandler?.IsScheme ?? false;

    /// <summary>
    /// True if mail notification is licensed
    /// </summary>
    public bool IsNotificationMail => _licensedFeatureHandler?.IsNotificationMail ?? false;

    /// <summary>
    /// True if system configuration get is licensed
    /// </summary>
    public bool IsSystemConfigurationGet => _licensedFeatureHandler?.IsSystemConfigurationGet ?? false;

    /// <summary>
    /// True if system configuration re set is licensed
    /// </summary>
    public bool IsSystemConfigurationReSet => _licensedFeatureHandler?.IsSystemConfigurationReSet ?? false;

    /// <summary>
    /// True if system configuration send fdb is licensed
    /// </summary>
    public bool IsSystemConfigurationFdbSend => _licensedFeatureHandler?.IsSystemConfigurationFdbSend ?? false;

    /// <summary>
    /// True if system configuration request last fdb is licensed
    /// </summary>
    public bool IsSystemConfigurationFdbRequestLast => _licensedFeatureHandler?.IsSystemConfigurationFdbRequestLast ?? false;

    /// <summary>
    /// True if OPC UA read is licensed
    /// </summary>
    public bool IsOpcUaRead => _licensedFeatureHandler?.IsOpcUaRead ?? false;

    /// <summary>
    /// True if OPC UA write is licensed
    /// </summary>
    public bool IsOpcUaWrite => _licensedFeatureHandler?.IsOpcUaWrite ?? false;

    /// <summary>
    /// True if service access is licensed
    /// </summary>
    public bool IsServiceAccess => _licensedFeatureHandler?.IsServiceAccess ?? false;

    /// <summary>
    /// True if fault acknowledge is licensed
    /// </summary>
    public bool IsFaultAcknowledge => _licensedFeatureHandler?.IsFaultAcknowledge ?? false;

    /// <summary>
    /// True if re set counters is licensed
    /// </summary>
    public bool IsReSetCounters => _licensedFeatureHandler?.IsReSetCounters ?? false;

    /// <summary>
    /// True if force IO's is licensed
    /// </summary>
    public bool IsForceIOs => _licensedFeatureHandler?.IsForceIOs ?? false;

    /// <summary>
    /// Like the other flags, this reads false until Initialize has supplied a handler.
    /// </summary>
    public bool IsKeepLogon => _licensedFeatureHandler?.IsKeepLogon ?? false;

    /// <summary>
    /// Singleton instance and provided to View.
    /// </summary>
    public static ViewFeatureManager Instance { get; } = new();

    /// <summary>
    /// Stays null until Initialize runs. Until then every flag reads false, so views bound early
    /// show features as not licensed rather than failing.
    /// </summary>
    private ILicensedFeaturesHandler? _licensedFeatureHandler;
}
