/*
 * Writes OPC server settings to a target path or an open StreamWriter and reports the outcome as
 * an ExportResult.
 */
using Plugin.OPC.Server.Configuration;
using System.IO;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;

namespace Visualization.App.Model.Plugins.OpcServer.IO;

interface IOpcServerSettingsSerializer {
    Task<ExportResult> SerializeAsync(ExtendedOpcServerSettings settings, string targetFilePath);
    Task<ExportResult> SerializeAsync(ExtendedOpcServerSettings settings, StreamWriter stream);
}
