/*
 * Wraps the raw bytes of a package-type system configuration. The bytes are required and left out
 * of JSON serialization, and the source controller type is always SCU_EVO.
 */
using System;
using Communication.Common.Data.Configuration;
using Common;
using Newtonsoft.Json;

namespace Communication.REST.Data;

public class IbnZipConfiguration : ISystemConfiguration
{
    public ISystemConfiguration.ConfigurationType Type => ISystemConfiguration.ConfigurationType.Package;

    [JsonIgnore]
    public byte[] FileBytes { get; }
    public string OriginalFileName { get; init; }

    public BoilerControllerType? SourceControllerType => BoilerControllerType.SCU_EVO;


    public IbnZipConfiguration(byte[] fileBytes)
    {
        FileBytes = fileBytes ?? throw new ArgumentNullException(nameof(fileBytes));
    }
}
