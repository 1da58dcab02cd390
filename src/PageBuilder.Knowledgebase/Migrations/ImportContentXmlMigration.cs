/*
 * Runs as a package migration that installs the package data embedded alongside this type. It also
 * declares, for Newtonsoft, the shape of a block grid value. A layout lists items that point at
 * element data by UDI and can nest further items in keyed areas. Each element carries its property
 * values as extension data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Packaging;

namespace PageBuilder.Knowledgebase.Migrations;

/// <summary>
/// The migration's only step is the import; KnowledgebaseMigrationPlan schedules it.
/// </summary>
public class ImportContentXmlMigration : AsyncPackageMigrationBase
{
    /// <summary>
    /// Every argument passes straight to the base class, which carries out the import.
    /// </summary>
    public ImportContentXmlMigration(
        IPackagingService packagingService,
        IMediaService mediaService,
        MediaFileManager mediaFileManager,
        MediaUrlGeneratorCollection mediaUrlGenerators,
        IShortStringHelper shortStringHelper,
        IContentTypeBaseServiceProvider contentTypeBaseServiceProvider,
        IMigrationContext context,
        IOptions<PackageMigrationSettings> packageMigrationsSettings)
        : base(packagingService, mediaService, mediaFileManager, mediaUrlGenerators, shortStringHelper, contentTypeBaseServiceProvider, context, packageMigrationsSettings)
    {
    }

    protected override Task MigrateAsync()
    {
        // FromEmbeddedResource finds the package data through this type, and Do carries out the
        // import synchronously, so a completed task is returned.
        ImportPackage.FromEmbeddedResource<ImportContentXmlMigration>().Do();

        return Task.CompletedTask;
    }

    // Umbraco's block grid value, as the post migration handler writes it into designBlockGrid
    public class BlockGridData(BlockGridLayout layout, BlockGridElementData[] contentData)
    {
        [JsonProperty("layout")]
        public BlockGridLayout Layout { get; } = layout;

        [JsonProperty("contentData")]
        public BlockGridElementData[] ContentData { get; } = contentData;

        /// <summary>
        /// Settings are never filled: the value is always an empty array.
        /// </summary>
        [JsonProperty("settingsData")]
        public BlockGridElementData[] SettingsData { get; } = [];
    }

    public class BlockGridLayout(BlockGridLayoutItem[] items)
    {
        /// <summary>
        /// Layout items sit under the Block Grid editor alias, the same key the tests read them
        /// back from.
        /// </summary>
        [JsonProperty(Constants.PropertyEditors.Aliases.BlockGrid)]
        public BlockGridLayoutItem[] Items { get; } = items;
    }

    /// <summary>
    /// contentUdi is matched against the Udi of an entry in ContentData; the spans size the item in
    /// grid columns and rows.
    /// </summary>
    public class BlockGridLayoutItem(Udi contentUdi, int columnSpan, int rowSpan)
    {
        [JsonProperty("contentUdi")]
        public Udi ContentUdi { get; } = contentUdi;

        [JsonProperty("columnSpan")]
        public int ColumnSpan { get; } = columnSpan;

        [JsonProperty("rowSpan")]
        public int RowSpan { get; } = rowSpan;

        /// <summary>
        /// Areas are empty unless an initializer sets them to nest items.
        /// </summary>
        [JsonProperty("areas")]
        public BlockGridArea[] Areas { get; init; } = [];
    }

    public class BlockGridArea
    {
        [JsonProperty("key")]
        public Guid Key { get; init; }

        [JsonProperty("items")]
        public BlockGridLayoutItem[] Items { get; init; } = [];
    }

    public class BlockGridElementData
    {
        [JsonProperty("contentTypeKey")]
        public Guid ContentTypeKey { get; init; }

        /// <summary>
        /// Udi stays null unless set, and Newtonsoft's default settings then write it as null.
        /// </summary>
        [JsonProperty("udi")]
        public Udi? Udi { get; init; }

        // Each entry is written as a property of the element itself
        [JsonExtensionData]
        public Dictionary<string, object?> Data { get; init; } = new();
    }
}
