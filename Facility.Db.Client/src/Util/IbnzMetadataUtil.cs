/*
 * Finds the first JSON entry in an .ibnz zip whose root object carries the export meta-data type
 * and turns its few string fields into a MetaData record. ExtractMetaDataFromIbnz walks the
 * entries, ToMetaData builds the record, and GetString reads each field.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Facility.Db.Client.Api;

namespace Facility.Db.Client.Util;

/// <summary>
/// Reads the <see cref="MetaData"/> of an .ibnz archive from the export meta-data file the controller adds to its
/// file exports: a JSON entry with "_Type": "FileExportMetaData" and the fields ExportTimeStamp (ISO 8601),
/// JobNumber, CustomerData.CustomerId, FacilityId and BelsaviaId.
/// </summary>
public static class IbnzMetadataUtil
{
    private const string EXPORT_META_DATA_TYPE = "FileExportMetaData";

    /// <exception cref="InvalidDataException">The archive is no zip or holds no export meta-data.</exception>
    public static MetaData ExtractMetaDataFromIbnz(Stream ibnzStream, string contentId, FileInfo fileInfo)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed.
        using var archive = new ZipArchive(ibnzStream, ZipArchiveMode.Read, leaveOpen: true);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Only .json entries are parsed, in archive order, and the first one with the export
            // type wins; a .json entry that is not valid JSON stops the search with the parser's
            // exception.
            if (!entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using Stream entryStream = entry.Open();
            using JsonDocument document = JsonDocument.Parse(entryStream);
            JsonElement root = document.RootElement;
            // Entries whose root is an array or a value, or that carry another type, are skipped.
            if (root.ValueKind == JsonValueKind.Object && GetString(root, "_Type") == EXPORT_META_DATA_TYPE)
            {
                return ToMetaData(root, contentId, fileInfo);
            }
        }

        throw new InvalidDataException($"The archive '{fileInfo.Name}' holds no {EXPORT_META_DATA_TYPE}.");
    }

    private static MetaData ToMetaData(JsonElement root, string contentId, FileInfo fileInfo)
    {
        // A time without an offset is read as UTC; a missing or unparsable one falls back to the
        // file's last write time, and either way it ends as Unix milliseconds.
        DateTimeOffset created = DateTimeOffset.TryParse(GetString(root, "ExportTimeStamp"), CultureInfo.InvariantCulture,
                                                         DateTimeStyles.AssumeUniversal, out var exported)
            ? exported
            : new DateTimeOffset(fileInfo.LastWriteTimeUtc);

        string? jobNumber = GetString(root, "JobNumber");
        // A CustomerData that is missing or not an object gives no customer info, as a missing
        // JobNumber gives no job info.
        string? customerId = root.TryGetProperty("CustomerData", out JsonElement customer) && customer.ValueKind == JsonValueKind.Object
            ? GetString(customer, "CustomerId")
            : null;

        // Only the two ids come from the file; every other facility field stays null.
        var facilityInfo = new FacilityInfo(boilerPowerType: null, boilerType: null, facilityId: GetString(root, "FacilityId"),
                                            belsaviaId: GetString(root, "BelsaviaId"), hardwareVersion: null, installedKbg: null,
                                            installedRbgs: null, isConnectEnabled: null, isOtaEnabled: null, productCode: null,
                                            softwareVersion: null);
        var jobInfo = jobNumber == null ? null : new JobInfo(null, null, null, IssuerType._0, jobNumber);
        var customerInfo = customerId == null ? null : new CustomerInfo { CustomerId = customerId };

        return new MetaData(contentId, ContentTypeEnum._0, created.ToUnixTimeMilliseconds(), customerInfo, facilityInfo,
                            fileInfo.Name, jobInfo, partnerInfo: null);
    }

    private static string? GetString(JsonElement element, string name)
    {
        // Missing fields and non-string values both read as null: a JobNumber given as the number
        // 42 gives no job info.
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
