using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.State;
using Logging;

namespace Communication.REST.ModelApi.Data;

/// <summary>
/// This implementation of <see cref="ITemplateParserFactory"/> holds all implemented
/// template instance parsers and their versions.
/// </summary>
public class ModelApiDtoConverterFactory : ITemplateParserFactory
{
    /// <summary>
    /// Gets the latest version of the data schema and the parser, which is understood by this library/executable.
    /// </summary>
    public static Version LatestDataVersion { get; } = new Version(1, 2, 3);

    /// <summary>
    /// Gets the minimum supported version of the data schema and the parser, which is understood by this library/executable.
    /// </summary>
    public static Version MinimumDataVersion { get; } = new Version(1, 0, 0);

    /// <summary>
    /// Creates and initializes a <see cref="IModelApiDtoConverter"/> for the requested version.
    /// </summary>          
    public async Task<ITemplateParser?> GetTemplateParserAsync(Version version)
    {
        // Callers of the public interface give no context, so a fresh one with the default logger
        // is used.
        var dummyContext = new Context(Logging.Logger.Default());
        return await GetConverterAsync(version, dummyContext).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null only when the chosen converter fails to initialize; a version that is not
    /// supported throws instead.
    /// </summary>
    internal static async Task<IModelApiDtoConverter?> GetConverterAsync(Version version, Context context)
    {
        if (version == null)
        {
            throw new ArgumentNullException(nameof(version));
        }

        // ToString(3) needs Build to be set, so a Version built from major and minor only, such as
        // 1.1, is formatted with two parts.
        var reqVersion = version.ToString(version.Build >= 0 ? 3 : 2);
        context.Logger.Debug($"[{nameof(ModelApiDtoConverterFactory)}.{nameof(GetConverterAsync)}] Requesting template parser version {reqVersion}");

        IModelApiDtoConverter? dtoConverterImpl = null;

        // Only major and minor are compared, so 1.2.0 and 1.2.9 both get the 1.2.3 converter, and
        // only that converter is given the version requested.
        if (EqualsMajorMinor(version, LatestDataVersion))
        {
            dtoConverterImpl = new Data.v1_2_3.ModelApiDtoConverter(context, version);
        }
        else if (EqualsMajorMinor(version, new Version(1, 1)))
        {
            // A request for 1.1.x uses the 1.1.2 converter whatever its patch number.
            dtoConverterImpl = new Data.v1_1_2.ModelApiDtoConverter(context);
        }
        else if (EqualsMajorMinor(version, MinimumDataVersion))
        {
            dtoConverterImpl = new Data.v1_0_1.ModelApiDtoConverter(context);
        }

        if (dtoConverterImpl == null)
        {
            context.Logger.Fatal($"[{nameof(ModelApiDtoConverterFactory)}.{nameof(GetConverterAsync)}] Template parser version {reqVersion} not supported.");
            throw new VersionNotSupportedException("Model API data version " + reqVersion + " not supported.",
                MinimumDataVersion, LatestDataVersion, version);
        }

        // Initialization failure is logged as fatal but reported as null, not an exception;
        // callers must check the result.
        if (!await dtoConverterImpl.InitializeAsync().ConfigureAwait(false))
        {
            context.Logger.Fatal("[ModelApiDtoConverterFactory.GetConverterAsync] Template parser could not be initialized.");
            return null;
        }

        // The converter's own Version is logged, and it can differ from the requested one in its
        // patch number.
        context.Logger.Info($"[{nameof(ModelApiDtoConverterFactory)}.{nameof(GetConverterAsync)}] Using template parser version {dtoConverterImpl.Version.ToString(dtoConverterImpl.Version.Build >= 0 ? 3 : 2)}");

        return dtoConverterImpl;
    }

    private static bool EqualsMajorMinor(Version v1, Version v2)
    {
        return v1.Major == v2.Major && v1.Minor == v2.Minor;
    }
}
