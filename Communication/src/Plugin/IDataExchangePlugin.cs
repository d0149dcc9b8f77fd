using Communication.Common.Values.Service;
using Communication.Connection;

namespace Communication.Plugin;

/// <summary>
/// A plug-in that publishes the values of the open connections to other systems.
/// </summary>
public interface IDataExchangePlugin
{
    /// <summary>Raised when a value of the plug-in's status map changes.</summary>
    event EventHandler<(string key, object value)>? StatusChanged;

    /// <summary>Reads one value of the plug-in's status map.</summary>
    object GetStatusValue(string key);

    /// <summary>Starts the plug-in with the resolver for texts and the converter for values.</summary>
    Task StartAsync(ILanguageFileResolver languageFileResolver, IValueConversionUtil valueConversionUtil);

    /// <summary>Stops the plug-in and drops all published connections.</summary>
    Task StopAsync(bool doForce = false);

    /// <summary>Publishes one connection.</summary>
    Task AddConnectionAsync(IBoilerConnection connection);

    /// <summary>Withdraws one published connection.</summary>
    Task RemoveConnectionAsync(string? connectionId);
}
