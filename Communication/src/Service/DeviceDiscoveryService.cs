/*
 * Scans the local network over mDNS for a fixed time to find boiler controllers, and returns those
 * whose details were fully collected. Each scan starts a multicast service. Every reported network
 * interface triggers a query for the controller service type. Each found instance is cached by
 * canonical name and queried for its records. SRV answers then supply the host, address answers
 * supply IP and port, and TXT answers supply manufacturer, device id and product code. Once an
 * entry has every field, it becomes a DiscoveredBoilerControllerDevice, joins the result list and
 * raises DeviceDiscovered. The list and cache are cleared per scan and share one lock with the
 * event handlers.
 */
using System.Collections.Concurrent;
using System.Globalization;
using log4net;
using Logging;
using Common;
using Common.Util;
using Communication.Common.Data;
using Makaretu.Dns;

namespace Communication.Service;

public sealed class DeviceDiscoveryService : IDisposable
{
    private readonly ILog _logger = Logger.Default();
    /// <summary>
    /// Completed devices for the current scan, holding at most one entry per IP address and port.
    /// </summary>
    private readonly List<DiscoveredBoilerControllerDevice> _discoveredDevices = new();
    /// <summary>
    /// Partial info keyed by canonical service instance name. SRV and TXT answers find entries by
    /// this key, while address answers find them by the Host field.
    /// </summary>
    private readonly Dictionary<string, DiscoveredDeviceInfo> _discoveredDevicesInfoCache = new();
    private readonly object _discoveredDevicesCacheLock = new();

    public event EventHandler<DiscoveredBoilerControllerDevice> DeviceDiscovered;

    /// <summary>
    /// Holds the latest scan's discovery so event handlers can reach its multicast service. Dispose
    /// releases it and sets it to null.
    /// </summary>
    private ServiceDiscovery _serviceDiscovery;

    /// <summary>
    /// Waits for scanTime or until cancellation, then stops mDNS, detaches the handlers and returns
    /// what was completed in that window. Cancellation ends the wait early but still returns
    /// results rather than throwing.
    /// </summary>
    public async Task<IReadOnlyList<DiscoveredBoilerControllerDevice>> DiscoverBoilerControllersAsync(TimeSpan scanTime, CancellationToken cancellationToken = default)
    {
        _logger.Info($"[{nameof(DeviceDiscoveryService)}.{nameof(DiscoverBoilerControllersAsync)}]");
        
        var mdns = new MulticastService();
        var serviceDiscovery = _serviceDiscovery = new ServiceDiscovery(mdns);

        // Drops results from any previous scan before the new handlers attach.
        lock (_discoveredDevicesCacheLock)
        {
            _discoveredDevices.Clear();
            _discoveredDevicesInfoCache.Clear();
        }

        // Handlers are attached before Start, so events raised once the service starts reach them.
        mdns.NetworkInterfaceDiscovered += OnNetworkInterfacesDiscovered;
        serviceDiscovery.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
        mdns.AnswerReceived += OnMdnsAnswerReceived;

        mdns.Start();
        try
        {
            await Task.Delay(scanTime, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // ignored, just continue canceling
        }

        mdns.Stop();

        DisposeServiceDiscovery(serviceDiscovery);

        lock (_discoveredDevicesCacheLock)
        {
            // Returns a copy taken under the lock, so the caller's list does not change when
            // handlers add more devices later.
            return _discoveredDevices.ToList();
        }
    }

    /// <summary>
    /// Each interface report re-sends the service type query, so interfaces that appear later are
    /// queried too.
    /// </summary>
    private void OnNetworkInterfacesDiscovered(object c, NetworkInterfaceEventArgs e)
    {
        _logger.Debug($"[{nameof(DeviceDiscoveryService)}.{nameof(OnNetworkInterfacesDiscovered)}] NICs {String.Join(',', e.NetworkInterfaces.Select(x => $"'{x.Name}' "))}");

        try
        {
            _serviceDiscovery?.QueryServiceInstances((DomainName)Ltc5000ServiceProperties.SERVICE_NAME);
        }
        catch (Exception ex)
        {
            _logger.Error($"[{nameof(DeviceDiscoveryService)}.{nameof(OnNetworkInterfacesDiscovered)}] {ex.Message}'");
        }
    }

    /// <summary>
    /// Caches a new instance and asks for all of its records. A repeated announcement of a cached
    /// name is logged and still re-queried, while a name outside the controller service is dropped
    /// without a query.
    /// </summary>
    private void OnServiceInstanceDiscovered(object c, ServiceInstanceDiscoveryEventArgs e)
    {
        var mdns = _serviceDiscovery?.Mdns;
        if (mdns is null)
        {
            _logger.Warn($"[{nameof(DeviceDiscoveryService)}.{nameof(OnServiceInstanceDiscovered)}] No mDNS service available anymore.");
            return;
        }

        // The canonical form lets this key match the CanonicalName that SRV and TXT answers are
        // looked up by.
        var serviceInstanceName = e.ServiceInstanceName.ToCanonical().ToString();
        lock (_discoveredDevicesCacheLock)
        {
            if (_discoveredDevicesInfoCache.ContainsKey(serviceInstanceName))
            {
                _logger.Warn($"[{nameof(DeviceDiscoveryService)}.{nameof(OnServiceInstanceDiscovered)}] Entry already in cache: {serviceInstanceName}");
            }
            else
            {
                if (!TryGetControllerType(e.ServiceInstanceName, out var controllerType))
                {
                    _logger.Error($"[{nameof(DeviceDiscoveryService)}.{nameof(OnServiceInstanceDiscovered)}] Could not obtain controller type from service instance name: {e.ServiceInstanceName}");
                    return;
                }
                _discoveredDevicesInfoCache.Add(serviceInstanceName, new DiscoveredDeviceInfo(controllerType));
            }
        }

        try
        {
            mdns.SendQuery(e.ServiceInstanceName, DnsClass.IN, DnsType.ANY);
        }
        catch (Exception ex)
        {
            _logger.Error($"[{nameof(DeviceDiscoveryService)}.{nameof(OnServiceInstanceDiscovered)}] {ex.Message}'");
        }
    }

    /// <summary>
    /// One message can carry several record kinds, so each answer is routed by its type and other
    /// types are ignored.
    /// </summary>
    private void OnMdnsAnswerReceived(object sender, MessageEventArgs e)
    {
        foreach (var record in e.Message.Answers)
        {
            switch (record)
            {
                case SRVRecord srvRecord:
                    OnMdnsAnswer_SrvRecord(srvRecord);
                    break;
                case AddressRecord addressRecord:
                    OnMdnsAnswer_AddressRecord(addressRecord);
                    break;
                case TXTRecord txtRecord:
                    OnMdnsAnswer_TxtRecord(txtRecord);
                    break;
            }
        }
    }

    #region Device discovery

    /// <summary>
    /// Stores the SRV target as the host, then queries that target so address records follow. The
    /// query is sent even when the instance is not cached.
    /// </summary>
    private void OnMdnsAnswer_SrvRecord(SRVRecord srvRecord)
    {
        var mdns = _serviceDiscovery?.Mdns;
        if (mdns is null)
        {
            _logger.Warn($"[{nameof(DeviceDiscoveryService)}.{nameof(OnMdnsAnswer_SrvRecord)}] No mDNS service available anymore.");
            return;
        }

        lock (_discoveredDevicesCacheLock)
        {
            if (_discoveredDevicesInfoCache.TryGetValue(srvRecord.CanonicalName, out var cacheInfo))
            {
                cacheInfo.Host = srvRecord.Target.ToString();
            }
        }

        try
        {
            mdns.SendQuery(srvRecord.Target, DnsClass.IN, DnsType.ANY);
        }
        catch (Exception ex)
        {
            _logger.Error($"[{nameof(DeviceDiscoveryService)}.{nameof(OnMdnsAnswer_SrvRecord)}] {ex.Message}'");
        }
    }

    private void OnMdnsAnswer_AddressRecord(AddressRecord addressRecord)
    {
        DiscoveredDeviceInfo cacheInfo;
        lock (_discoveredDevicesCacheLock)
        {
            // Address records name the host, not the instance, so entries are matched on Host,
            // ignoring case. Only the first entry with that host is updated.
            cacheInfo = _discoveredDevicesInfoCache.Values.FirstOrDefault(x => string.Equals(x.Host, addressRecord.CanonicalName, StringComparison.OrdinalIgnoreCase));
        }

        if (cacheInfo is null)
        {
            // Only names under the controller service get a warning; other address records are
            // dropped silently.
            if (TryGetControllerType(addressRecord.Name.ToCanonical(), out _))
                _logger.Warn($"[{nameof(DeviceDiscoveryService)}.{nameof(OnMdnsAnswer_AddressRecord)}]: No cache entry for '{addressRecord.CanonicalName}'");
            return;
        }

        cacheInfo.IpAddress = addressRecord.Address;
        // Ltc5000 entries get a fixed port rather than the SRV port. Other types keep 0, which
        // CheckIsInfoComplete rejects.
        if (cacheInfo.ControllerType == BoilerControllerType.Ltc5000)
        {
            cacheInfo.Port = 8080;
        }

        CheckIsInfoComplete(cacheInfo);
    }

    private void OnMdnsAnswer_TxtRecord(TXTRecord txtRecord)
    {
        DiscoveredDeviceInfo cacheInfo;
        lock (_discoveredDevicesCacheLock)
        {
            if (!_discoveredDevicesInfoCache.TryGetValue(txtRecord.CanonicalName, out cacheInfo))
            {
                if (TryGetControllerType(txtRecord.Name.ToCanonical(), out _))
                    _logger.Warn($"[{nameof(DeviceDiscoveryService)}.{nameof(OnMdnsAnswer_TxtRecord)}]: No cache entry for '{txtRecord.CanonicalName}'");
                return;
            }
        }

        // Each TXT string is read as key=value. For example, "deviceId=7" sets DeviceId to "7".
        // Strings without '=' and unknown keys are skipped, and for "a=b=c" only "b" is kept.
        foreach (var s in txtRecord.Strings)
        {
            if (s.Contains('='))
            {
                var pair = s.Split('=');
                if (pair.Length >= 2)
                {
                    switch (pair[0])
                    {
                        case Ltc5000ServiceProperties.MANUFACTURER_ID:
                            cacheInfo.ManufacturerId = pair[1];
                            break;
                        case Ltc5000ServiceProperties.DEVICE_ID:
                            cacheInfo.DeviceId = pair[1];
                            break;
                        case Ltc5000ServiceProperties.PRODUCT_CODE:
                            cacheInfo.ProductCode = pair[1];
                            break;
                    }
                }
            }
        }

        CheckIsInfoComplete(cacheInfo);
    }

    /// <summary>
    /// Called after both address and TXT answers because either may arrive last. A device is built
    /// only once all six fields are set.
    /// </summary>
    private void CheckIsInfoComplete(DiscoveredDeviceInfo cacheInfo)
    {
        if (cacheInfo is null)
            return;

        if (cacheInfo.IpAddress == null ||
            cacheInfo.Port == 0 ||
            cacheInfo.Host == null ||
            cacheInfo.ManufacturerId == null ||
            cacheInfo.DeviceId == null ||
            cacheInfo.ProductCode == null)
        {
            return;
        }

        var boilerInfo = CreateBoilerInfoFromProductCode(cacheInfo.ControllerType, cacheInfo.ProductCode);
        var discoveredDevice = new DiscoveredBoilerControllerDevice(
            cacheInfo.ControllerType,
            boilerInfo,
            cacheInfo.IpAddress,
            cacheInfo.Port,
            cacheInfo.Host,
            cacheInfo.ManufacturerId,
            cacheInfo.DeviceId);

        lock (_discoveredDevicesCacheLock)
        {
            // Removing matches by IP and port first keeps one entry per target, so repeated
            // answers replace a device instead of duplicating it.
            _discoveredDevices.RemoveAll(x => x.EqualsTarget(discoveredDevice));
            _discoveredDevices.Add(discoveredDevice);
        }

        // Raised after the lock is released, and raised again each time a repeated answer
        // completes the same entry.
        DeviceDiscovered?.Invoke(this, discoveredDevice);
    }

    #endregion

    /// <summary>
    /// Only Ltc5000 codes are decoded, and only when they parse as invariant-culture integers, so
    /// "12" becomes FromLtc5000ProductCode(12). Anything else yields Unknown carrying the raw code.
    /// </summary>
    private static BoilerTypeInfo CreateBoilerInfoFromProductCode(BoilerControllerType controllerType, string productCode)
    {
        if (controllerType != BoilerControllerType.Ltc5000)
            return new BoilerTypeInfo(BoilerType.Unknown, productCode);

        if (int.TryParse(productCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productCodeInt))
            return BoilerTypeInfo.FromLtc5000ProductCode(productCodeInt);

        return new BoilerTypeInfo(BoilerType.Unknown, productCode);
    }

    /// <summary>
    /// Accepts names under the Ltc5000 service type in the .local domain. Every other name maps to
    /// Unknown and returns false.
    /// </summary>
    private static bool TryGetControllerType(DomainName serviceInstanceName, out BoilerControllerType controllerType)
    {
        if (serviceInstanceName.BelongsTo((DomainName)$"{Ltc5000ServiceProperties.SERVICE_NAME}.local"))
        {
            controllerType = BoilerControllerType.Ltc5000;
            return true;
        }

        controllerType = BoilerControllerType.Unknown;
        return false;
    }

    /// <summary>
    /// Detaches all three handlers before disposing, so events from this discovery no longer reach
    /// the service.
    /// </summary>
    private void DisposeServiceDiscovery(ServiceDiscovery discovery)
    {
        if (discovery is null)
            return;

        if (discovery.Mdns is {} multicastService)
        {
            multicastService.NetworkInterfaceDiscovered -= OnNetworkInterfacesDiscovered;
            multicastService.AnswerReceived -= OnMdnsAnswerReceived;
        }

        discovery.ServiceInstanceDiscovered -= OnServiceInstanceDiscovered;
        discovery.SafeDispose(null, "DisposeServiceDiscovery");
    }

    /// <summary>
    /// Releases the latest scan's discovery and nulls the field, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_serviceDiscovery is not null)
        {
            DisposeServiceDiscovery(_serviceDiscovery);
            _serviceDiscovery = null;
        }
    }

    /// <summary>
    /// Service type and TXT keys the controllers advertise. The switch in the TXT handler matches
    /// these keys exactly, including case.
    /// </summary>
    private static class Ltc5000ServiceProperties
    {
        public const string SERVICE_NAME = "_frkemnxg._tcp";
        public const string PRODUCT_CODE = "boilerType";
        public const string MANUFACTURER_ID = "facilityId";
        public const string DEVICE_ID = "deviceId";
    }
}
