/*
 * Loads a system schema from a file and returns an ImportResult with a nullable schema.
 */
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.IO;

interface ISystemSchemaDeserializer {
    Task<(ImportResult, ISystemSchema?)> DeserializeSchemaAsync(string filePath, bool doCreateBackupOnException, bool doSaveMigratedFile);
}
