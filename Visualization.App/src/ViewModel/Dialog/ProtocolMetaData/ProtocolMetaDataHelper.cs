using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Caching.MetaData;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Settings;

namespace Visualization.App.ViewModel.Dialog.ProtocolMetaData;

/// <summary>
/// The operator data of a controller (customer, ids, issuer, fuel...): reads it from the
/// controller into the stored protocol metadata, and builds the file header the exports of a data
/// source carry.
/// </summary>
internal static class ProtocolMetaDataHelper
{
    /// <summary>
    /// The header for an export of <paramref name="sourceId"/>: an imported source keeps the header
    /// of its file; a live source gets its controller, states and stored operator data, read from
    /// the controller first with <paramref name="forceReload"/>.
    /// </summary>
    /// <exception cref="ArgumentException">No data source has that id.</exception>
    public static async Task<FileHeader> GetFileHeaderAsync(string sourceId, FileType fileType, bool forceReload = false)
    {
        var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
        ImportedDataSourceInfo? importedInfo = dataSourceManager.GetImportedDataSourceInfos()
                                                                .FirstOrDefault(x => x.SourceId == sourceId);
        if (importedInfo != null)
        {
            return importedInfo.FileHeader ?? FileHeader.CreateEmpty(importedInfo.DataSourceCategory);
        }

        IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceId)
                                       ?? throw new ArgumentException($"No data source with the id '{sourceId}'.", nameof(sourceId));

        IProtocolMetaData? metaData = forceReload
            ? await GetUpdatedProtocolMetaDataAsync(connection, true).ConfigureAwait(false)
            : null;
        metaData ??= SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>().GetMetaData(connection.CacheKey);

        ConnectionInfo info = connection.ConnectionInfo;
        (string boilerState, string systemState) = await GetStatesAsync(connection).ConfigureAwait(false);

        FileHeader.Builder builder = FileHeader.CreateBuilder()
            .SetFileType(fileType)
            .SetExporterSoftwareInfo(SettingsViewModel.ApplicationVersionString)
            .SetTimestamp(DateTime.Now)
            .SetControllerSoftwareVersion(info.BoilerSoftwareVersion)
            .SetControllerType(info.ControllerType)
            .SetBoilerType(info.BoilerType?.ToString() ?? string.Empty)
            .SetBoilerName(dataSourceManager.GetSourceName(sourceId)?.Name ?? string.Empty)
            .SetBoilerState(boilerState)
            .SetSystemState(systemState)
            .SetBoilerId(metaData.BoilerId)
            .SetManufacturerId(metaData.ManufacturerId)
            .SetMaterial(metaData.FuelType?.ToString() ?? string.Empty)
            .SetWaterVolumeContent(metaData.WaterContent)
            .SetIssuer(metaData.Issuer ?? string.Empty)
            .SetCustomerName(metaData.CustomerLastName ?? string.Empty, metaData.CustomerFirstName ?? string.Empty)
            .SetCustomerAddress(new Address
            {
                Street = metaData.CustomerStreet ?? string.Empty,
                ZipCode = metaData.CustomerZipCode ?? string.Empty,
                City = metaData.CustomerCity ?? string.Empty,
                Country = metaData.CustomerCountry ?? string.Empty,
            });

        if (metaData.OrderId is long orderId)
        {
            builder.SetOrderId(orderId);
        }

        if (metaData.CustomerId is long customerId)
        {
            builder.SetCustomerId(customerId);
        }

        return builder.Build();
    }

    /// <summary>
    /// The stored operator data of the connected boiler, updated with what the controller holds
    /// (its ids, customer name and address; empty texts from the controller keep the stored ones).
    /// Null when the controller could not be asked.
    /// </summary>
    /// <param name="connection">The controller to ask.</param>
    /// <param name="doStoreResult">Whether the updated data replaces the stored data.</param>
    public static async Task<IProtocolMetaData?> GetUpdatedProtocolMetaDataAsync(IBoilerConnection connection, bool doStoreResult)
    {
        ArgumentNullException.ThrowIfNull(connection);

        GetCustomerInfoResponse response = await connection.GetCustomerInfoAsync(new GetCustomerInfoRequest()).ConfigureAwait(false);
        if (!response.WasSuccessful)
        {
            connection.ConnectionLogger?.Warn($"[{nameof(ProtocolMetaDataHelper)}.{nameof(GetUpdatedProtocolMetaDataAsync)}] {response.StatusCode}");
            return null;
        }

        var model = SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>();
        var metaData = (IProtocolMetaData)model.GetMetaData(connection.CacheKey).Clone();

        if (response.CustomerInformation is { } customer)
        {
            // -1 is what is written for "no customer id".
            metaData.CustomerId = customer.CustomerNumber == CustomerInformation.NOT_SET_VALUE ? null : customer.CustomerNumber;
            metaData.CustomerFirstName = Prefer(customer.FirstName, metaData.CustomerFirstName);
            metaData.CustomerLastName = Prefer(customer.LastName, metaData.CustomerLastName);
            if (customer.Address is { } address)
            {
                metaData.CustomerStreet = Prefer(address.Street, metaData.CustomerStreet);
                metaData.CustomerZipCode = Prefer(address.ZipCode, metaData.CustomerZipCode);
                metaData.CustomerCity = Prefer(address.City, metaData.CustomerCity);
                metaData.CustomerCountry = Prefer(address.Country, metaData.CustomerCountry);
            }
        }

        if (response.BoilerInformation is { } boiler)
        {
            if (boiler.BoilerId != BoilerInformation.NOT_SET_VALUE)
            {
                metaData.BoilerId = boiler.BoilerId;
            }

            if (boiler.ManufacturerId != BoilerInformation.NOT_SET_VALUE)
            {
                metaData.ManufacturerId = boiler.ManufacturerId;
            }
        }

        if (doStoreResult)
        {
            model.UpdateMetaData(connection.CacheKey, metaData);
        }

        return metaData;
    }

    private static string Prefer(string? controllerText, string? storedText)
    {
        return string.IsNullOrWhiteSpace(controllerText) ? storedText ?? string.Empty : controllerText.Trim();
    }

    /// <summary>The current boiler and plant status as texts; empty when they cannot be read.</summary>
    private static async Task<(string boilerState, string systemState)> GetStatesAsync(IBoilerConnection connection)
    {
        StatusInfo status = connection.StatusInfo;
        IValueDescriptor? boilerStatus = status?.BoilerStatusValue;
        IValueDescriptor? plantStatus = status?.BoilerPlantStatusValue;
        var valueIds = new List<string>(2);
        valueIds.AddIfNotNull(boilerStatus?.Id);
        valueIds.AddIfNotNull(plantStatus?.Id);
        if (valueIds.Count == 0)
        {
            return (string.Empty, string.Empty);
        }

        GetValuesResponse response = await connection.GetValuesAsync(new GetValuesRequest(valueIds)).ConfigureAwait(false);
        if (!response.WasSuccessful)
        {
            return (string.Empty, string.Empty);
        }

        string Format(IValueDescriptor? descriptor)
        {
            IValue? value = descriptor == null ? null : response.Values.FirstOrDefault(x => x.Id == descriptor.Id);
            return value == null
                ? string.Empty
                : ValueConversionUtil.ToString(new ValueAndDescriptor(descriptor!, connection.CacheKey, value), ViewLocalizationManager.Instance.UiCulture);
        }

        return (Format(boilerStatus), Format(plantStatus));
    }
}
