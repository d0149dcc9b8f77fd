/*
 * Holds the metadata header of an imported or exported file: file type, controller and boiler
 * details, and customer data. Instances are immutable except for FileValidationResult. They come
 * from three places: the nested Builder (chained setters, then Build), CreateEmpty (from a data
 * source category), or CreateBuilder(header), which copies an existing header into a new builder.
 * The private constructor turns null strings into empty strings and a null address into a new
 * Address. Equality and hashing cover every stored field except FileValidationResult.
 */
using Common;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Data;
using System;
using System.Globalization;
using System.Text;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Address = Communication.Common.Api.Requests.Info.Address;
using Version = Communication.Common.Data.Version;

namespace Visualization.App.Model.Common.ImportExport;

internal class FileHeader : IEquatable<FileHeader>
{
    /// <summary>
    /// Day.month.year with 24-hour time, all separators literal under the invariant culture.
    /// Builder.SetTimestamp(DateTime) writes this format, and TryGetTimestampAsDatetime tries it
    /// first, so timestamps written by the builder parse back on the first attempt.
    /// </summary>
    public const string DEFAULT_TIMESTAMP_FORMAT = "dd.MM.yyyy HH:mm:ss";

    public FileType? FileType { get; }
    public int? FileTypeVersion { get; }
    public string ExporterSoftwareInfo { get; }
    public long? CustomerId { get; }
    /// <summary>
    /// "D9" left-pads with zeros to at least nine digits, so 12345 becomes "000012345". Longer
    /// numbers are unchanged, and a null id gives null instead of an empty string.
    /// </summary>
    public string? FormattedCustomerId => CustomerId?.ToString("D9");
    public string Timestamp { get; }
    public Version ControllerSoftwareVersion { get; }
    public BoilerControllerType? ControllerType { get; }
    public string BoilerState { get; }
    public string SystemState { get; }
    public long? OrderId { get; }
    public long? BoilerId { get; }
    public string? FormattedBoilerId => BoilerId?.ToString("D9");
    public long? ManufacturerId { get; }
    public string? FormattedManufacturerId => ManufacturerId?.ToString("D9");
    public string Material { get; }
    public int? WaterVolumeContent { get; }
    public string BoilerName { get; }
    public string BoilerType { get; }
    public string SoftwareLock { get; }
    public string Issuer { get; }
    public string CustomerLastName { get; }
    public string CustomerFirstName { get; }
    /// <summary>
    /// Last name comes first. When both names are empty the result is a single space, not an empty
    /// string.
    /// </summary>
    public string CustomerName => CustomerLastName + " " + CustomerFirstName;
    public Address CustomerAddress { get; }
    /// <summary>
    /// Only mutable member. It is left out of Equals and GetHashCode, so two headers differing only
    /// here compare equal. CreateBuilder(header) does not carry it over.
    /// </summary>
    public FileValidationResult FileValidationResult { get; set; }

    /// <summary>
    /// The technician argument is stored as Issuer. String and address arguments are normalized so
    /// their properties are never null afterwards. Nullable numbers, enums and
    /// ControllerSoftwareVersion keep a null value as given.
    /// </summary>
    private FileHeader(FileType? fileType, int? fileTypeVersion, string exporterSoftwareInfo, long? customerId, string timestamp, Version controllerSoftwareVersion, BoilerControllerType? controllerType, string boilerState, string systemState, long? orderId, long? boilerId, long? manufacturerId, string material, int? waterVolumeContent, string boilerName, string boilerType, string softwareLock, string technician, string customerLastName, string customerFirstName, Address customerAddress)
    {
        FileType = fileType;
        FileTypeVersion = fileTypeVersion;
        ExporterSoftwareInfo = exporterSoftwareInfo ?? string.Empty;
        CustomerId = customerId;
        Timestamp = timestamp ?? string.Empty;
        ControllerSoftwareVersion = controllerSoftwareVersion;
        ControllerType = controllerType;
        BoilerState = boilerState ?? string.Empty;
        SystemState = systemState ?? string.Empty;
        OrderId = orderId;
        BoilerId = boilerId;
        ManufacturerId = manufacturerId;
        Material = material ?? string.Empty;
        WaterVolumeContent = waterVolumeContent;
        BoilerName = boilerName ?? string.Empty;
        BoilerType = boilerType ?? string.Empty;
        SoftwareLock = softwareLock ?? string.Empty;
        Issuer = technician ?? string.Empty;
        CustomerLastName = customerLastName ?? string.Empty;
        CustomerFirstName = customerFirstName ?? string.Empty;
        CustomerAddress = customerAddress ?? new Address();
    }

    public static FileHeader CreateEmpty(ImportedDataSourceInfo.Category? dataSourceCategory)
    {
        // Maps each handled category to its file type. A null category, or any category not
        // listed, leaves the header without a FileType.
        FileType? fileType = dataSourceCategory switch
        {
            ImportedDataSourceInfo.Category.TrendRecording => Common.ImportExport.FileType.TrendRecording,
            ImportedDataSourceInfo.Category.ErrorLog => Common.ImportExport.FileType.ErrorLog,
            ImportedDataSourceInfo.Category.ConfigurationIbn => Common.ImportExport.FileType.SystemConfigurationIbn,
            ImportedDataSourceInfo.Category.ConfigurationCfg => Common.ImportExport.FileType.SystemConfigurationCfg,
            ImportedDataSourceInfo.Category.MultiDataSourceArchive => Common.ImportExport.FileType.SystemConfigurationIbnZipArchive,
            _ => null,
        };
        // Every other value is null, so the constructor produces empty strings, a default Address
        // and null numeric fields.
        return new FileHeader(fileType, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
    }

    public static Builder CreateBuilder() => new();

    /// <summary>
    /// Produces a builder holding the header's current values, so a caller can change a few fields
    /// and build a new header.
    /// </summary>
    public static Builder CreateBuilder(FileHeader header)
    {
        // A null header yields a blank builder; building it gives a header with no file type and
        // all strings empty.
        if (header == null)
            return new Builder();

        var builder = CreateBuilder();

        // Nullable values are passed on only when present, because the setters take non-nullable
        // arguments; absent ones stay null in the builder.
        if (header.FileType != null)
            builder.SetFileType((FileType)header.FileType);
        if (header.FileTypeVersion != null)
            builder.SetFileTypeVersion((int)header.FileTypeVersion);
        if (header.CustomerId != null)
            builder.SetCustomerId((long)header.CustomerId);
        if (header.ControllerType != null)
            builder.SetControllerType((BoilerControllerType)header.ControllerType);
        if (header.OrderId != null)
            builder.SetOrderId((long)header.OrderId);
        if (header.BoilerId != null)
            builder.SetBoilerId((long)header.BoilerId);
        if (header.ManufacturerId != null)
            builder.SetManufacturerId((long)header.ManufacturerId);
        if (header.WaterVolumeContent != null)
            builder.SetWaterVolumeContent((int)header.WaterVolumeContent);
        // The address goes through Clone instead of handing the same reference to the builder.
        if (header.CustomerAddress != null)
            builder.SetCustomerAddress((Address)header.CustomerAddress.Clone());

        // Strings are passed unconditionally because the constructor already replaced nulls with
        // empty strings. ControllerSoftwareVersion is passed as-is, including null.
        builder.SetExporterSoftwareInfo(header.ExporterSoftwareInfo);
        builder.SetTimestamp(header.Timestamp);
        builder.SetControllerSoftwareVersion(header.ControllerSoftwareVersion);
        builder.SetBoilerState(header.BoilerState);
        builder.SetSystemState(header.SystemState);
        builder.SetMaterial(header.Material);
        builder.SetBoilerName(header.BoilerName);
        builder.SetBoilerType(header.BoilerType);
        builder.SetSoftwareLock(header.SoftwareLock);
        builder.SetIssuer(header.Issuer);
        builder.SetCustomerName(header.CustomerLastName, header.CustomerFirstName);

        return builder;
    }

    /// <summary>
    /// Parses Timestamp by trying fixed patterns in order and returning the first match. On an
    /// empty value, no match or an exception, the result is false and the output stays at the Unix
    /// epoch. Under the invariant culture, '/' in a pattern stands for the date separator, which is
    /// '/', and ':' for the time separator.
    /// </summary>
    public bool TryGetTimestampAsDatetime(out DateTime timestamp)
    {
        timestamp = DateTime.UnixEpoch;
        if (string.IsNullOrWhiteSpace(Timestamp))
            return false;
        try
        {
            // Wraps TryParseExact so each attempt yields a nullable value, null meaning that
            // pattern did not match. Trimming plus AllowWhiteSpaces tolerates stray spaces around
            // and inside the value.
            Func<string, DateTime?> tryParse = new(pattern =>
            {
                return DateTime.TryParseExact(
                    Timestamp.Trim(),
                    pattern,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out DateTime result) ?
                        result :
                        null;
            });
            var datetime = tryParse(DEFAULT_TIMESTAMP_FORMAT);
            if (datetime != null)
            {
                timestamp = (DateTime)datetime;
                return true;
            }
            // Without seconds: a value with only hours and minutes fails the default pattern and
            // matches here, with seconds set to zero.
            datetime = tryParse("dd.MM.yyyy HH:mm");
            if (datetime != null)
            {
                timestamp = (DateTime)datetime;
                return true;
            }
            // Dash-separated time variants, matching timestamps written with '-' instead of ':'.
            datetime = tryParse("dd.MM.yyyy HH-mm-ss");
            if (datetime != null)
            {
                timestamp = (DateTime)datetime;
                return true;
            }
            datetime = tryParse("dd.MM.yyyy HH-mm");
            if (datetime != null)
            {
                timestamp = (DateTime)datetime;
                return true;
            }
            // Date-only values parse to midnight of that day.
            datetime = tryParse("dd.MM.yyyy");
            if (datetime != null)
            {
                timestamp = (DateTime)datetime;
                return true;
            }
            datetime = tryParse("dd/MM/yyyy");
            if (datetime != null)
            {
                timestamp = (DateTime)datetime;
                return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Writes one "Name=value" line per stored property, with null shown as an empty value.
    /// FileValidationResult and the computed properties (formatted ids, CustomerName) are not
    /// included.
    /// </summary>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(FileType)).Append("=").AppendLine(FileType == null ? "" : FileType.ToString());
        stringBuilder.Append(nameof(FileTypeVersion)).Append("=").AppendLine(FileTypeVersion == null ? string.Empty : FileTypeVersion.ToString() ?? "");
        stringBuilder.Append(nameof(ExporterSoftwareInfo)).Append("=").AppendLine(ExporterSoftwareInfo ?? string.Empty);
        stringBuilder.Append(nameof(CustomerId)).Append("=").AppendLine(CustomerId == null ? string.Empty : CustomerId.ToString() ?? "");
        stringBuilder.Append(nameof(Timestamp)).Append("=").AppendLine(Timestamp ?? string.Empty);
        stringBuilder.Append(nameof(ControllerSoftwareVersion)).Append("=").AppendLine((ControllerSoftwareVersion?.ToString()) ?? string.Empty);
        stringBuilder.Append(nameof(ControllerType)).Append("=").AppendLine($"{ControllerType}" ?? string.Empty);
        stringBuilder.Append(nameof(BoilerState)).Append("=").AppendLine(BoilerState ?? string.Empty);
        stringBuilder.Append(nameof(SystemState)).Append("=").AppendLine(SystemState ?? string.Empty);
        stringBuilder.Append(nameof(OrderId)).Append("=").AppendLine(OrderId == null ? string.Empty : OrderId.ToString() ?? "");
        stringBuilder.Append(nameof(BoilerId)).Append("=").AppendLine(BoilerId == null ? string.Empty : BoilerId.ToString() ?? "");
        stringBuilder.Append(nameof(ManufacturerId)).Append("=").AppendLine(ManufacturerId == null ? string.Empty : ManufacturerId.ToString() ?? "");
        stringBuilder.Append(nameof(Material)).Append("=").AppendLine(Material ?? string.Empty);
        stringBuilder.Append(nameof(WaterVolumeContent)).Append("=").AppendLine(WaterVolumeContent == null ? string.Empty : WaterVolumeContent.ToString() ?? "");
        stringBuilder.Append(nameof(BoilerName)).Append("=").AppendLine(BoilerName ?? string.Empty);
        stringBuilder.Append(nameof(BoilerType)).Append("=").AppendLine(BoilerType ?? string.Empty);
        stringBuilder.Append(nameof(SoftwareLock)).Append("=").AppendLine(SoftwareLock ?? string.Empty);
        stringBuilder.Append(nameof(Issuer)).Append("=").AppendLine(Issuer ?? string.Empty);
        stringBuilder.Append(nameof(CustomerLastName)).Append("=").AppendLine(CustomerLastName ?? string.Empty);
        stringBuilder.Append(nameof(CustomerFirstName)).Append("=").AppendLine(CustomerFirstName ?? string.Empty);
        stringBuilder.Append(nameof(CustomerAddress)).Append("=").AppendLine((CustomerAddress?.ToString()) ?? string.Empty);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Compares the same stored fields that GetHashCode combines. Strings use ordinal equality
    /// through ==. The version and address go through static object.Equals, which treats two nulls
    /// as equal and otherwise relies on those types' own Equals.
    /// </summary>
    public bool Equals(FileHeader other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(this, other)) return true;
        return FileType == other.FileType
               && FileTypeVersion == other.FileTypeVersion
               && ExporterSoftwareInfo == other.ExporterSoftwareInfo
               && CustomerId == other.CustomerId
               && Timestamp == other.Timestamp
               && Equals(ControllerSoftwareVersion, other.ControllerSoftwareVersion)
               && ControllerType == other.ControllerType
               && BoilerState == other.BoilerState
               && SystemState == other.SystemState
               && OrderId == other.OrderId
               && BoilerId == other.BoilerId
               && ManufacturerId == other.ManufacturerId
               && Material == other.Material
               && WaterVolumeContent == other.WaterVolumeContent
               && BoilerName == other.BoilerName
               && BoilerType == other.BoilerType
               && SoftwareLock == other.SoftwareLock
               && Issuer == other.Issuer
               && CustomerLastName == other.CustomerLastName
               && CustomerFirstName == other.CustomerFirstName
               && Equals(CustomerAddress, other.CustomerAddress);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        // Requires the exact runtime type, so an instance of a derived type is never equal to a
        // plain FileHeader through this overload.
        if (obj.GetType() != GetType())
            return false;

        return Equals((FileHeader)obj);
    }

    /// <summary>
    /// Combines the same fields Equals compares, in the same order, so equal headers hash alike.
    /// Changing FileValidationResult does not change the hash.
    /// </summary>
    public override int GetHashCode()
    {
        var hc = new HashCode();
        hc.Add(FileType);
        hc.Add(FileTypeVersion);
        hc.Add(ExporterSoftwareInfo);
        hc.Add(CustomerId);
        hc.Add(Timestamp);
        hc.Add(ControllerSoftwareVersion);
        hc.Add(ControllerType);
        hc.Add(BoilerState);
        hc.Add(SystemState);
        hc.Add(OrderId);
        hc.Add(BoilerId);
        hc.Add(ManufacturerId);
        hc.Add(Material);
        hc.Add(WaterVolumeContent);
        hc.Add(BoilerName);
        hc.Add(BoilerType);
        hc.Add(SoftwareLock);
        hc.Add(Issuer);
        hc.Add(CustomerLastName);
        hc.Add(CustomerFirstName);
        hc.Add(CustomerAddress);
        return hc.ToHashCode();
    }

    /// <summary>
    /// Static object.Equals returns true for two nulls and false when only one side is null;
    /// otherwise it calls Equals(object), which reaches the typed Equals.
    /// </summary>
    public static bool operator ==(FileHeader left, FileHeader right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(FileHeader left, FileHeader right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// Mutable accumulator whose fields start as null. Each setter returns the same builder for
    /// chaining, and Build may be called repeatedly, each call producing a new header from the
    /// current field values.
    /// </summary>
    public class Builder
    {
        private FileType? _fileType;
        private int? _fileTypeVersion;
        private string _exporterSoftwareInfo;
        private long? _customerId;
        private string _timestamp;
        private Version? _controllerSoftwareVersion;
        private BoilerControllerType? _controllerType;
        private string _boilerState;
        private string _systemState;
        private long? _orderId;
        private long? _boilerId;
        private long? _manufacturerId;
        private string _material;
        private int? _waterVolumeContent;
        private string _boilerName;
        private string _boilerType;
        private string _softwareLock;
        /// <summary>
        /// Holds the value given to SetIssuer; it becomes the header's Issuer.
        /// </summary>
        private string _technician;
        private string _customerLastName;
        private string _customerFirstName;
        private Address _customerAddress;
        private FileValidationResult _fileValidationResult;

        public Builder SetFileType(FileType value)
        {
            _fileType = value;
            return this;
        }

        public Builder SetFileTypeVersion(int value)
        {
            _fileTypeVersion = value;
            return this;
        }

        public Builder SetExporterSoftwareInfo(string value)
        {
            _exporterSoftwareInfo = value;
            return this;
        }

        public Builder SetCustomerId(long value)
        {
            _customerId = value;
            return this;
        }

        public Builder SetBoilerId(long value)
        {
            _boilerId = value;
            return this;
        }

        /// <summary>
        /// Returns the raw stored value, which is null until a timestamp is set, unlike the empty
        /// string a built header would show.
        /// </summary>
        public string? GetTimestamp()
        {
            return _timestamp;
        }

        public Builder SetTimestamp(string value)
        {
            _timestamp = value;
            return this;
        }

        /// <summary>
        /// Uses the invariant culture so the result does not depend on the machine's culture.
        /// Fractions of a second and the DateTime kind are lost in the string.
        /// </summary>
        public Builder SetTimestamp(DateTime value)
        {
            _timestamp = value.ToString(DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
            return this;
        }

        public Builder SetControllerSoftwareVersion(Version value)
        {
            _controllerSoftwareVersion = value;
            return this;
        }

        public Builder SetControllerType(BoilerControllerType value)
        {
            _controllerType = value;
            return this;
        }

        public Builder SetBoilerState(string value)
        {
            _boilerState = value;
            return this;
        }

        public Builder SetSystemState(string value)
        {
            _systemState = value;
            return this;
        }

        public Builder SetOrderId(long value)
        {
            _orderId = value;
            return this;
        }

        public Builder SetManufacturerId(long value)
        {
            _manufacturerId = value;
            return this;
        }

        public Builder SetMaterial(string value)
        {
            _material = value;
            return this;
        }

        public Builder SetWaterVolumeContent(int value)
        {
            _waterVolumeContent = value;
            return this;
        }

        public Builder SetBoilerName(string value)
        {
            _boilerName = value;
            return this;
        }

        public Builder SetBoilerType(string value)
        {
            _boilerType = value;
            return this;
        }

        public Builder SetSoftwareLock(string value)
        {
            _softwareLock = value;
            return this;
        }

        public Builder SetIssuer(string value)
        {
            _technician = value;
            return this;
        }

        /// <summary>
        /// Sets both names together. A null for either ends up as an empty string once built.
        /// </summary>
        public Builder SetCustomerName(string lastName, string firstName)
        {
            _customerLastName = lastName;
            _customerFirstName = firstName;
            return this;
        }

        public Builder SetCustomerAddress(Address address)
        {
            _customerAddress = address;
            return this;
        }

        public Builder SetFileValidationResult(FileValidationResult fileValidationResult)
        {
            _fileValidationResult = fileValidationResult;
            return this;
        }

        /// <summary>
        /// The validation result is not a constructor parameter, so it is assigned through an
        /// object initializer right after construction.
        /// </summary>
        public FileHeader Build()
        {
            return new FileHeader(_fileType, _fileTypeVersion, _exporterSoftwareInfo, _customerId,
                _timestamp, _controllerSoftwareVersion, _controllerType, _boilerState, _systemState, _orderId,
                _boilerId, _manufacturerId, _material, _waterVolumeContent, _boilerName, _boilerType,
                _softwareLock, _technician, _customerLastName, _customerFirstName, _customerAddress)
            { FileValidationResult = _fileValidationResult };
        }
    }
}
