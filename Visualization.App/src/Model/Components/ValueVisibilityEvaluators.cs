using System;
using System.Linq;
using Common;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Common.Licensing;
using Credentials = Communication.Common.Api.Requests.Login.LoginCredentials;

namespace Visualization.App.Model.Components;

/// <summary>
/// Provides several implementations of the <see cref="IValueVisibilityEvaluator"/> interface.
/// </summary>
internal static class ValueVisibilityEvaluators
{
    /// <summary>
    /// Returns an evaluator, which filters component entries by comparing the device's current login permission with the required one.
    /// </summary>
    public static IValueVisibilityEvaluator GetForConnection(IBoilerConnection connection)
    {
        return new ConnectionEvaluator(connection);
    }

    /// <summary>
    /// Returns an evaluator, which filters component entries by comparing their <see cref="Permission"/> against the ones according to the current user's license rights.
    /// </summary>
    /// <param name="controllerType">Specifies to which controller type the import is belonging to.</param>
    public static IValueVisibilityEvaluator GetForImport(BoilerControllerType? controllerType)
    {
        // An import without a controller type is evaluated as Ltc5000.
        controllerType ??= BoilerControllerType.Ltc5000;

        return new LicenseEvaluator(controllerType);
    }

    /// <summary>
    /// Returns an evaluator, which filters component entries by comparing their permissions against the given <see cref="Permission"/>s.
    /// </summary>
    public static IValueVisibilityEvaluator GetForPermission(Permission readPermission, Permission writePermission = (Permission) int.MaxValue)
    {
        return new FixedPermissionEvaluator(readPermission, writePermission);
    }

    private sealed class LicenseEvaluator : IValueVisibilityEvaluator
    {
        private const Permission DEFAULT_EVALUATION_PERMISSION = Permission.Ltc5000_Customer;

        /// <summary>
        /// Only this licence key gives rights, and only for Ltc5000 imports. It is matched
        /// case-insensitively after trimming.
        /// </summary>
        private const string LICENSE_RIGHT_LTC5000 = "HT_2021";

        private readonly ISoftwareLicenseHandler _softwareLicenseHandler;

        private readonly BoilerControllerType? _controllerType;

        public LicenseEvaluator(BoilerControllerType? controllerType)
        {
            _controllerType = controllerType;
            _softwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
        }

        /// <inheritdoc cref="IValueVisibilityEvaluator.IsValueVisible" />
        public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null)
        {
            if (valueDescriptor is null)
            {
                return false;
            }

            // An explicit filter permission always wins. Otherwise the licence permission is used,
            // and if none maps, the default customer level applies.
            Permission visibilityPermission = filterPermission ?? DEFAULT_EVALUATION_PERMISSION;
            if (!filterPermission.HasValue
             && TryGetLicenseFilePermission(out Permission permission))
            {
                visibilityPermission = permission;
            }

            // The higher the permission the more is accessible.
            // So max is every registry.
            return valueDescriptor.ReadPermission <= visibilityPermission;
        }

        /// <inheritdoc cref="IValueVisibilityEvaluator.IsValueEditable" />
        public bool IsValueEditable(IValueDescriptor valueDescriptor)
        {
            // Imported values are never editable.
            return false;
        }

        private bool TryGetLicenseFilePermission(out Permission permission)
        {
            try
            {
                var rightsEntries = _softwareLicenseHandler.GetValidLicenseFileRights()?.Entries;
                if (rightsEntries is not null)
                {
                    var rightLevel = _controllerType is BoilerControllerType.Ltc5000
                                         ? rightsEntries.FirstOrDefault(x => LICENSE_RIGHT_LTC5000.Equals(x.Key?.Trim(), StringComparison.OrdinalIgnoreCase))?.ValueAsEnum
                                         : null;

                    var mappedPermission = rightLevel switch
                    {
                        LicenseFileRightLevel.Ltc5000HumanTouch => Permission.Ltc5000_ServiceGatewayPro,
                        LicenseFileRightLevel.Ltc5000Robotic => Permission.Ltc5000_ServiceInterface,
                        LicenseFileRightLevel.Ltc5000AirflowTouch => Permission.Airflow_ServiceElectric,
                        _ => (Permission?) null
                    };

                    // A missing right or an unmapped right level is logged, and the caller falls
                    // back to the default permission.
                    if (mappedPermission is null)
                    {
                        Logger.Default().Error($"[{nameof(ValueVisibilityEvaluators)}.{nameof(IsValueVisible)}] Failed to map license entry rights: '{rightLevel}'");
                    }
                    else
                    {
                        permission = mappedPermission.Value;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ValueVisibilityEvaluators.TryGetLicenseFilePermission] Failed to get license entry rights.", e);
            }

            permission = default;
            return false;
        }
    }

    private sealed class ConnectionEvaluator : IValueVisibilityEvaluator
    {
        private readonly IBoilerConnection _connection;

        public ConnectionEvaluator(IBoilerConnection connection)
        {
            _connection = connection;
        }

        /// <inheritdoc cref="IValueVisibilityEvaluator.IsValueVisible" />
        public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null)
        {
            // The connection decides visibility, and a missing connection hides everything.
            return _connection?.IsValueVisible(valueDescriptor, filterPermission) ?? false;
        }

        /// <inheritdoc cref="IValueVisibilityEvaluator.IsValueEditable" />
        public bool IsValueEditable(IValueDescriptor valueDescriptor)
        {
            // Editable when the current login permission is at least the value's write permission.
            return _connection is not null && _connection.StatusInfo.CurrentPermission >= valueDescriptor.WritePermission;
        }
    }

    private sealed class FixedPermissionEvaluator : IValueVisibilityEvaluator
    {
        private readonly Permission _readPermission;

        private readonly Permission _writePermission;

        public FixedPermissionEvaluator(Permission readPermission, Permission writePermission)
        {
            _readPermission = readPermission;
            _writePermission = writePermission;
        }

        /// <inheritdoc cref="IValueVisibilityEvaluator.IsValueVisible" />
        public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null)
        {
            // Example: with the read permission set to Ltc5000_Customer, only values whose
            // ReadPermission is at or below that level are visible.
            Permission permission = filterPermission ?? _readPermission;

            // The higher the permission the more is accessible.
            // So max is every registry.
            return valueDescriptor.ReadPermission <= permission;
        }

        /// <inheritdoc cref="IValueVisibilityEvaluator.IsValueEditable" />
        public bool IsValueEditable(IValueDescriptor valueDescriptor)
        {
            // The higher the permission the more is editable.
            // So max is no registry.
            return valueDescriptor.WritePermission <= _writePermission;
        }
    }
}
