/*
 * Reads OPC server settings from a path or a StreamReader and returns an ImportResult with
 * nullable settings; the path overload's flags govern backups on exceptions and saving migrated
 * files.
 */
using Plugin.OPC.Server.Configuration;
using System.IO;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;

namespace Visualization.App.Model.Plugins.OpcServer.IO;

interface IOpcServerSettingsDeserializer {
    Task<(ImportResult, ExtendedOpcServerSettings?)> DeserializeAsync(string filePath, bool doCreateBackupOnException, bool doSaveMigratedFile);
    Task<(ImportResult, ExtendedOpcServerSettings?)> DeserializeAsync(StreamReader streamReader);
}
