using System.Collections.Concurrent;
using System.IO;
using Common.Util;
using Communication.Common.Caching;
using Communication.Common.Caching.MetaData;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Settings;

namespace Visualization.App.Model.ProtocolMetaData;

/// <summary>
/// The operator data per boiler: read once from the store and then shared in memory, so every view
/// of one boiler edits the same object. A boiler without stored data gets the default country.
/// </summary>
internal class ProtocolMetaDataModel : IProtocolMetaDataModel
{
    private readonly ConcurrentDictionary<CacheKey, IProtocolMetaData> _metaData = new();
    private readonly IProtocolMetaDataDao _dao;

    /// <param name="dao">The store; null keeps the data in "metadata.db" under the cache root.</param>
    public ProtocolMetaDataModel(IProtocolMetaDataDao dao)
    {
        _dao = dao ?? new ProtocolMetaDataDao(new LiteDbConnectionString(
            Path.Combine(CacheDirectoryUtil.CacheRootDir, "metadata.db"), false, true));
    }

    public IProtocolMetaData GetMetaData(CacheKey key)
    {
        return _metaData.GetOrAdd(key, k => _dao.GetMetaData(k.GetIdString()) ?? new ProtocolMetaData
        {
            BoilerId = k.IsUsingBoilerIdInstead ? k.ManufacturerId : 0,
            ManufacturerId = k.IsUsingBoilerIdInstead ? 0 : k.ManufacturerId,
            CustomerCountry = GetApplicationSettings()?.DefaultProtocolMetaDataCountry ?? string.Empty,
        });
    }

    public void UpdateMetaData(CacheKey key, IProtocolMetaData metaData)
    {
        metaData.UpdateTimestamp = DateTime.Now;
        _metaData[key] = metaData;
        _dao.Upsert(key.GetIdString(), metaData);
    }

    public void SetDefaultCountryValue(string country)
    {
        ApplicationSettings settings = GetApplicationSettings();
        if (settings == null)
        {
            return;
        }

        settings.DefaultProtocolMetaDataCountry = country;
        settings.SaveSettings();
    }

    private static ApplicationSettings GetApplicationSettings()
    {
        return SimpleIoc.Default.IsRegistered<ISettingsModel>()
            ? SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings as ApplicationSettings
            : null;
    }
}
