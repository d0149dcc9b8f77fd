/*
 * Writes one schema page or a list of pages to a target file path and reports an ExportResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.IO;

interface ISystemSchemaSerializer {
    Task<ExportResult> SerializeSchemaPageAsync(ISchemaPage page, string targetFilePath);
    Task<ExportResult> SerializeSchemaPagesAsync(IReadOnlyList<ISchemaPage> pages, string targetFilePath);
}
