/*
 * Tests saving and loading of system schema files. In the first test a page with one value item is
 * added to a live source's schema, saved, loaded back and removed again. In the second test an
 * unversioned schema file is read twice to check how the deserializer migrates it and backs it up.
 */
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.IO;
using Visualization.App.Model.SystemSchema.PageData;
using LegacyController;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// The system schema of a live source saved to its file and loaded back.
/// </summary>
public class SystemSchemaTests : IDisposable
{
    private readonly LegacyControllerServer _controller = new();

    public void Dispose() => _controller.Dispose();

    [Fact]
    public async Task SavedSchema_LoadsBackWithItsPagesAndItems()
    {
        var manager = AppServices.Get<IDataSourceManager>();
        var result = await manager.OpenConnectionAsync(LiveSourceTests.Arguments(_controller.Start()), AppServices.Get<ILanguageManager>(), null);
        Assert.True(result.WasSuccessful, result.ResultCode.ToString());
        var source = AppServices.Get<ISystemSchemaModel>().GetSchemaSource(result.DataSourceInfo.SourceId);
        // A GUID in the name keeps the page apart from pages already in the source's schema file.
        string pageName = "Page " + Guid.NewGuid();
        try
        {
            var page = source.GetSchema().AddNewSchemaPage(pageName);
            page.AddItem(new SchemaValueItem("value-1", source.CacheKey, "Flow", "Boiler / Flow", new List<SchemaItemFormatSettings> { new(FormatSettingsKind.Default) },
                Model.SystemSchema.PageData.ValueType.Float));
            await source.SaveSchemaToFileAsync();

            await source.LoadSchemaAsync();

            var loaded = Assert.Single(source.GetSchema().GetPages(), x => x.PageName == pageName);
            // Loading must build new page objects, so the page found is a different instance with
            // the same name.
            Assert.NotSame(page, loaded);
            Assert.Equal("value-1", Assert.Single(loaded.ValueItems).ValueId);
            // The test page is deleted and the schema saved again, so the file is left without it.
            source.GetSchema().DeleteSchemaPage(loaded);
            await source.SaveSchemaToFileAsync();
        }
        finally
        {
            await manager.CloseDataSourceAsync(result.DataSourceInfo.SourceId, true, true);
        }
    }

    [Fact]
    public async Task UnversionedSchemaFile_IsSavedMigrated_SoTheNextLoadMakesNoOtherBackup()
    {
        string directory = Directory.CreateTempSubdirectory("schema-tests").FullName;
        string file = Path.Combine(directory, "Schema.csch");
        // A minimal schema with no version information and a single empty page.
        File.WriteAllText(file, "<SystemSchema><Pages><SchemaPage /></Pages></SystemSchema>");
        var deserializer = new SystemSchemaXmlDeserializer();

        // The first read migrates the file and leaves a backup. The second read must find the file
        // already migrated, so the directory ends up with exactly the file and one .backup copy.
        await deserializer.DeserializeSchemaAsync(file, true, true);
        var (result, schema) = await deserializer.DeserializeSchemaAsync(file, true, true);

        string[] files = Directory.GetFiles(directory);
        Directory.Delete(directory, true);
        Assert.True(result.WasSuccessful, result.ResultCode.ToString());
        Assert.Single(schema.GetPages());
        Assert.Equal(new[] { file, file + ".backup" }, files.Order());
    }
}
