namespace Visualization.App.Model.Connections.Dao
{
    using System;

    using global::Common;

    using global::Common.Extensions;
    using Communication.Common.Caching;
    using Communication.Common.Data;
    using Communication.Legacy;
    using Communication.Legacy.ProtocolImpl;

    using LiteDB;

    using Version = global::Communication.Common.Data.Version;

    /// <summary>
    /// A search index wrapper for a <see cref="CacheKey"/>.
    /// This is needed as <see cref="Version"/> and <see cref="CacheKey"/> do not support the needed attributes for indexing.
    /// </summary>
    internal class CacheKey : IEquatable<CacheKey>
    {
        /// <summary>
        /// Gets or sets the kind og controller.
        /// </summary>
        [BsonField("ControllerType")]
        public BoilerControllerType ControllerType { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the boiler.
        /// </summary>
        [BsonField("BoilerId")]
        public long BoilerNumber { get; set; }

        /// <summary>
        /// Gets or sets the manufacturer id of the boiler.
        /// </summary>
        [BsonField("ManufacturerId")]
        public long ManufacturerId { get; set; }

        /// <summary>
        /// Gets or sets the major version of the boiler controller software.
        /// </summary>
        [BsonField("Major")]
        [Obsolete("This should not be used for CacheKey comparisons anymore. Only kept for migration of old files.")]
        public int VersionMajor { get; set; }

        /// <summary>
        /// Gets or sets the minor version of the boiler controller software.
        /// </summary>
        [BsonField("Minor")]
        [Obsolete("This should not be used for CacheKey comparisons anymore. Only kept for migration of old files.")]
        public int VersionMinor { get; set; }

        /// <summary>
        /// Gets or sets the build version of the boiler controller software.
        /// </summary>
        [BsonField("Build")]
        [Obsolete("This should not be used for CacheKey comparisons anymore. Only kept for migration of old files.")]
        public int VersionBuild { get; set; }

        /// <summary>
        /// Gets or sets the revision version of the boiler controller software.
        /// </summary>
        [BsonField("Revision")]
        [Obsolete("This should not be used for CacheKey comparisons anymore. Only kept for migration of old files.")]
        public int VersionRevision { get; set; }

        /// <summary>
        /// Converts a Communication <see cref="CacheKey"/> to the database <see cref="CacheKey"/>.
        /// </summary>
        /// <param name="key">The Communication <see cref="CacheKey"/>.</param>
        /// <param name="boilerSoftwareVersion">The software version.</param>
        /// <returns>The database <see cref="CacheKey"/>.</returns>
        [BsonIgnore]
        public static CacheKey FromConnectionCacheKey(global::Communication.Common.Caching.CacheKey key, Version boilerSoftwareVersion)
        {
            // The communication key uses one id slot for both meanings. Only the field that
            // applies is filled, and the other is set to -1. For example, a boiler-id key with id
            // 1234 is stored as BoilerNumber 1234 and ManufacturerId -1.
            return new CacheKey
            {
                ControllerType = key.ControllerType,
                BoilerNumber = key.IsUsingBoilerIdInstead ? key.ManufacturerId : -1,
                ManufacturerId = key.IsUsingBoilerIdInstead ? -1 : key.ManufacturerId,
                VersionMajor = boilerSoftwareVersion.Major,
                VersionMinor = boilerSoftwareVersion.Minor,
                VersionBuild = boilerSoftwareVersion.Build,
                VersionRevision = boilerSoftwareVersion.Revision
            };
        }

        /// <summary>
        /// Converts a database <see cref="CacheKey"/> to the Communication <see cref="global::Communication.Common.Caching.CacheKey"/>.
        /// </summary>
        /// <param name="key">The database <see cref="CacheKey"/>.</param>
        /// <returns>The Communication <see cref="global::Communication.Common.Caching.CacheKey"/>.</returns>
        [BsonIgnore]
        public static global::Communication.Common.Caching.CacheKey? ToConnectionCacheKey(CacheKey key)
        {
            // A null database key maps to a null communication key rather than throwing.
            if (key == null)
            {
                return null;
            }

            var useBoilerId = false;
            // Unless the version check below recognises boiler-id mode, the stored ManufacturerId
            // is passed through unchanged, including a -1.
            var manufacturerId = key.ManufacturerId;

#pragma warning disable CS0612 // Type or member is obsolete
            // Boiler-id mode is not stored as a flag. It is derived again from the controller type
            // and the obsolete version fields, so those fields must still be written and read even
            // though equality should not rely on them.
            if (key.ControllerType == BoilerControllerType.OLD_HOYER_CONTROLLER &&
                LegacySoftwareVersionDeviceTypesMapping.IsSps4000Pp65(new Version(key.VersionMajor, key.VersionMinor, key.VersionBuild, key.VersionRevision)))
#pragma warning restore CS0612 // Type or member is obsolete
            {
                useBoilerId = true;
                // In boiler-id mode the communication key carries the boiler number in its
                // ManufacturerId slot, mirroring how FromConnectionCacheKey split it.
                manufacturerId = key.BoilerNumber;
            }

            return new global::Communication.Common.Caching.CacheKey(key.ControllerType, manufacturerId, useBoilerId);
        }

        /// <inheritdoc/>
        public bool Equals(CacheKey? other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The version fields do not take part, so two keys that differ only in software version
            // are equal. Any field added here must keep GetHashCode's fields a subset of these.
            return this.ControllerType == other.ControllerType &&
                   this.BoilerNumber == other.BoilerNumber &&
                   this.ManufacturerId == other.ManufacturerId;
        }

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type must match, so an instance of a derived type never equals a base
            // instance through this overload.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((CacheKey)obj);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(this.BoilerNumber);

        /// <summary>
        /// Equal operator.
        /// </summary>
        /// <param name="left">The left part.</param>
        /// <param name="right">The right part.</param>
        /// <returns>True, if both values are equal.</returns>
        public static bool operator ==(CacheKey? left, CacheKey? right) => object.Equals(left, right);

        /// <summary>
        /// Not equal operator.
        /// </summary>
        /// <param name="left">The left part.</param>
        /// <param name="right">The right part.</param>
        /// <returns>True, if both values are not equal.</returns>
        public static bool operator !=(CacheKey? left, CacheKey? right) => !object.Equals(left, right);
    }
}
