/*
 * Converts the older per-property design settings on "design" pages into one block grid value once
 * the content import migration has completed, then publishes all content and reorders two
 * properties on the "blockGrid" content type. Handle runs only when the runtime level is Run and
 * HasMigrationRun finds ImportContentXmlMigration among the completed transitions. For each page
 * not yet converted, it parses the old JSON properties and normalises their colours with
 * AddHashToColors. It then builds a layout and matching element data linked by shared generated
 * keys, with MapFontObject shaping the typography entries. All saves, publishes and the type
 * update happen inside one scope whose notifications are suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Persistence.Querying;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;
using static PageBuilder.Knowledgebase.Migrations.ImportContentXmlMigration;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Migrations.Notifications;

namespace PageBuilder.Knowledgebase.Migrations;

public partial class PostMigrationNotificationHandler : INotificationHandler<MigrationPlansExecutedNotification>
{
    /// <summary>
    /// Services supplied through the constructor; the runtime state gates Handle, and the content
    /// services do every read and write.
    /// </summary>
    private readonly IRuntimeState _runtimeState;
    private readonly IContentService _contentService;
    private readonly IContentTypeService _contentTypeService;
    private readonly IScopeProvider _scopeProvider;
    private readonly ILogger<PostMigrationNotificationHandler> _logger;

    /// <summary>
    /// Only stores its dependencies; all the work happens in Handle.
    /// </summary>
    public PostMigrationNotificationHandler(
        IRuntimeState runtimeState,
        IContentService contentService,
        IContentTypeService contentTypeService,
        IScopeProvider scopeProvider,
        ILogger<PostMigrationNotificationHandler> logger)
    {
        _runtimeState = runtimeState;
        _contentService = contentService;
        _contentTypeService = contentTypeService;
        _scopeProvider = scopeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Runs after migration plans execute and returns early unless the site is fully running and
    /// the import migration ran in this batch. Its three stages must stay in this order: pages are
    /// saved first, then the whole tree is published so the saved values go live, then the content
    /// type is updated.
    /// </summary>
    public void Handle(MigrationPlansExecutedNotification notification)
    {
        // At any runtime level other than Run, the handler does nothing.
        if (_runtimeState.Level != RuntimeLevel.Run)
        {
            return;
        }

        // Converts and publishes only in the batch where ImportContentXmlMigration completed;
        // later batches without it are ignored.
        if (!HasMigrationRun(notification.ExecutedPlans))
        {
            return;
        }

        using IScope scope = _scopeProvider.CreateScope(autoComplete: true);

        using IDisposable suppression = scope.Notifications.Suppress();

        // Update Styling property on design page (content) node data

        IContentType? contentType = _contentTypeService.Get("design");

        // The scope above completes automatically when disposed, and its notifications are
        // suppressed, so the saves and publishes below run without content notifications. If no
        // "design" type exists, conversion is skipped but publishing and the type update still
        // run.
        if (contentType is not null)
        {
            // Page index 0 with size int.MaxValue loads every page of the type in one call. The
            // empty query adds no filter, and the total count is discarded.
            IEnumerable<IContent> pages = _contentService.GetPagedOfType(
                contentType.Id,
                0L,
                int.MaxValue,
                out _,
                new Query<IContent>(scope.SqlContext));

            // Each page is converted and saved on its own; the saved values stay unpublished until
            // the publish step below.
            foreach (IContent item in pages)
            {
                // Pages whose designBlockGrid already holds JSON are skipped, so running again
                // leaves converted pages unchanged. A missing value is treated as an empty string
                // and therefore converted.
                if (!(item.GetValue<string>("designBlockGrid") ?? string.Empty).DetectIsJson())
                {
                    // Import data from styling property
                    string? cornerRadius = item.GetValue<string>("cornerRadius");
                    // All the old values are read as raw JSON strings here and parsed below; a
                    // missing property becomes null.
                    string? dropShadow = item.GetValue<string>("dropShadow");
                    string? headerConfigurable = item.GetValue<string>("headerOptions");
                    string? footerConfigurable = item.GetValue<string>("footerOptions");

                    string? colorPaletteJson = item.GetValue<string>("colorPalette");
                    string? baselineColors = item.GetValue<string>("baselineColors");
                    string? stylingJson = item.GetValue<string>("styling");
                    string? fontData = item.GetValue<string>("fonts");
                    string? typographyJson = item.GetValue<string>("typography");

                    // These four values go into the header element exactly as stored, without
                    // parsing; only showHeaderOnScroll gets a default (true) when absent.
                    object? showHeaderOnScroll = item.GetValue("showHeaderOnScroll");
                    object? logo = item.GetValue("logo");
                    object? logoHover = item.GetValue("logoHover");
                    object? useCrop = item.GetValue("useCrop");

                    // Each missing property falls back to an empty array or object, so its lookups
                    // below give null. A stored value of the wrong JSON shape makes Parse throw
                    // and stops the handler.
                    JArray colorPalette = JArray.Parse(colorPaletteJson ?? "[]");

                    JObject baseline = JObject.Parse(baselineColors ?? "{}");
                    // Mutates the parsed baseline in place, so every colour read from it below
                    // already carries a leading '#'.
                    AddHashToColors(baseline);

                    // The styling array is stored whole in the styling element, after its colours
                    // get the '#' prefix.
                    JArray styling = JArray.Parse(stylingJson ?? "[]");

                    // AddHashToColors does not descend into arrays, so each styling entry is
                    // passed in on its own.
                    foreach (var stylingJsonSegment in styling)
                    {
                        AddHashToColors(stylingJsonSegment);
                    }

                    // Font entries become the savedFonts list of the background colour element.
                    JArray fonts = JArray.Parse(fontData ?? "[]");

                    // Typography entries are found by their "element" value (h1 to h6, text,
                    // button) and shaped by MapFontObject.
                    JArray typography = JArray.Parse(typographyJson ?? "[]");                   

                    // Corner radius and drop shadow maps are read under the keys
                    // "picturesAndVideo", "cards" and "buttons".
                    JObject cornerRadiusMap = JObject.Parse(cornerRadius ?? "{}");
                    JObject dropShadowMap = JObject.Parse(dropShadow ?? "{}");

                    // Only the "RazorView" value of each map is used, to pick the header or footer
                    // option.
                    JObject headerConfigurableMap = JObject.Parse(headerConfigurable ?? "{}");
                    JObject footerConfigurableMap = JObject.Parse(footerConfigurable ?? "{}");

                    // Create new block grid value                    
                    Dictionary<string, Guid> keySet = new()
                    {
                        { "header",Guid.NewGuid() },
                        { "styling",Guid.NewGuid() },
                        { "backgroundColor",Guid.NewGuid() },
                        { "content",Guid.NewGuid() },
                        { "image",Guid.NewGuid() },
                        { "heading1Block" ,Guid.NewGuid() },
                        { "heading2Block",Guid.NewGuid() },
                        { "heading3Block",Guid.NewGuid() },
                        { "heading4Block",Guid.NewGuid() },
                        { "heading5Block",Guid.NewGuid() },
                        { "heading6Block",Guid.NewGuid() },
                        { "textBlock",Guid.NewGuid() },
                        { "card",Guid.NewGuid() },
                        { "buttons",Guid.NewGuid() },
                        { "footer",Guid.NewGuid() },
                    };
                    // Layouts
                    BlockGridLayoutItem[] layoutArray =
                    [
                        // Styling
                        new BlockGridLayoutItem(Udi.Create("element", keySet["styling"]), columnSpan: 6, rowSpan: 1),

                        // Background Color
                        new BlockGridLayoutItem(Udi.Create("element", keySet["backgroundColor"]), columnSpan: 6 ,rowSpan: 1),

                        // Header
                        new BlockGridLayoutItem(Udi.Create("element", keySet["header"]), columnSpan: 12, rowSpan: 1),

                        // Wrapper
                        new BlockGridLayoutItem(Udi.Create("element", keySet["content"]), columnSpan: 12, rowSpan: 1)  {
                           Areas = [
                                new BlockGridArea{
                                     // The wrapper's four areas use fixed keys, so every converted
                                     // page gets the same area keys. They hold the image, the
                                     // headings and text, the card, and the buttons.
                                     Key = Guid.Parse("be6b9f87-ec85-4f30-ae34-eae684763855"),
                                     Items = [new BlockGridLayoutItem(Udi.Create("element", keySet["image"]), columnSpan: 5, rowSpan: 1)]
                                 },
                                 new BlockGridArea{
                                     Key = Guid.Parse("dc1eba87-aab6-4d74-b7f1-ab355010713b"),
                                     Items = [
                                         new BlockGridLayoutItem(Udi.Create("element", keySet["heading1Block"]), columnSpan: 7, rowSpan: 1),
                                         new BlockGridLayoutItem(Udi.Create("element", keySet["heading2Block"]), columnSpan: 7, rowSpan: 1),
                                         new BlockGridLayoutItem(Udi.Create("element", keySet["heading3Block"]), columnSpan: 7, rowSpan: 1),
                                         new BlockGridLayoutItem(Udi.Create("element", keySet["heading4Block"]), columnSpan: 7, rowSpan: 1),
                                         new BlockGridLayoutItem(Udi.Create("element", keySet["heading5Block"]), columnSpan: 7, rowSpan: 1),
                                         new BlockGridLayoutItem(Udi.Create("element", keySet["heading6Block"]), columnSpan: 7, rowSpan: 1),
                                         new BlockGridLayoutItem(Udi.Create("element", keySet["textBlock"]), columnSpan: 7, rowSpan: 1)
                                         ]
                                 },
                                 new BlockGridArea{
                                     Key = Guid.Parse("1de60405-9a88-44c9-83c4-b678bf8a606b"),
                                     Items = [new BlockGridLayoutItem(Udi.Create("element", keySet["card"]), columnSpan: 5, rowSpan: 1)]
                                 },
                                 new BlockGridArea{
                                     Key = Guid.Parse("2a744c29-f72c-4018-9ec6-432aee56cbbb"),
                                     Items = [new BlockGridLayoutItem(Udi.Create("element", keySet["buttons"]), columnSpan: 7, rowSpan: 1),]
                                 }
                             ]
                        },

                        // Footer
                        new BlockGridLayoutItem(Udi.Create("element", keySet["footer"]), columnSpan: 12, rowSpan: 1)
                    ];

                    // Wraps the five top-level layout items: styling and background colour at span
                    // 6 each, then header, wrapper and footer at span 12.
                    BlockGridLayout layout = new(layoutArray);

                    // Each element's Udi is built from the same keySet entry as its layout item,
                    // which is what links layout and data. The wrapper element carries no data.
                    // Shadow colours add an alpha byte as two hex digits, round(255 × (1 −
                    // opacity/100)). For example, colour "5b5b5b" with opacity 25 gives 191.25,
                    // rounded to 191, so "#5b5b5bBF". A missing opacity counts as 0 and gives
                    // "FF". A non-integer opacity makes int.Parse throw.
                    BlockGridElementData[] blockElements =
                    [
                         // Styling
                        new BlockGridElementData
                        {
                            // The styling array is stored as a JArray, while the background colour
                            // value below is a JSON string made with ToString.
                            ContentTypeKey = Guid.Parse("1f80ecc8-064f-40f5-978e-fa7975e3fdd1"), // elementStyling
                            Udi = Udi.Create("element", keySet["styling"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "styling", styling },
                            },
                        },

                        // Background Color
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("76a5d6fd-0ec1-4b62-a5ae-dde5ee81c546"), // elementBackgroundColor
                            Udi = Udi.Create("element", keySet["backgroundColor"]),
                            Data = new Dictionary<string, object?>{
                                {
                                    "backgroundColor",
                                    new JObject
                                    {
                                        { "background", baseline["content"]?["background"]?.ToString() },
                                        { "colorPalette", new JArray(colorPalette.OfType<JObject>().Select(p =>
                                            {
                                                // Adds the '#' prefix to the palette entry in place.
                                                // Entries that are not objects are dropped by
                                                // OfType.
                                                AddHashToColors(p);

                                                // Only each entry's "value" is kept, and blank ones
                                                // are removed; {"value": null} yields "" and is
                                                // filtered out. Each savedFonts id joins family,
                                                // weight and style with dashes, e.g.
                                                // "Roboto-400-normal"; missing parts leave empty
                                                // segments.
                                                return p["value"]?.ToString() ?? string.Empty;
                                            }).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray()) },
                                        { "savedFonts", new JArray(fonts.Select(f =>
                                            new JObject
                                            {
                                                { "id", $"{f["fontFamily"]}-{f["fontWeight"]}-{f["fontStyle"]}" },
                                                {"text", f["fontFamily"]?.ToString()},
                                                {"fontFamily", f["fontFamily"]?.ToString()},
                                                {"fontWeight", f["fontWeight"]?.ToString()},
                                                {"fontStyle", f["fontStyle"]?.ToString()},
                                                {"fontCategory", f["fontCategory"]?.ToString()}
                                            }).ToArray()) }
                                    }.ToString()
                                }
                            }
                        },

                        // Header
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("9438ebcb-4907-44ea-8ec0-accf5d337ec4"), // elementHeader
                            Udi = Udi.Create("element", keySet["header"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "option", new string[] { HeaderFooterOption().Replace(headerConfigurableMap["RazorView"]?.ToString() ?? string.Empty, "$1-$2").NullOrWhiteSpaceAsNull()  ?? "header-1" } },
                                { "showHeaderOnScroll" , showHeaderOnScroll ?? true },
                                { "background" , baseline["header"]?["background"]?.ToString() ?? "#ffffff" },
                                { "dropdownBackground" , baseline["header"]?["dropdownBackground"]?.ToString() ?? "#ffffff" },
                                { "dropdownBackgroundHover" , baseline["header"]?["dropdownBackgroundHover"]?.ToString() ?? "#ffffff" },
                                { "link" , baseline["header"]?["link"]?.ToString() ?? "#5b5b5b" },
                                { "linkHover" , baseline["header"]?["linkHover"]?.ToString() ?? "#174a71" },
                                { "logo", logo },
                                { "logoHover", logoHover },
                                { "useCrop", useCrop },
                            }
                        },

                        // Content
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("112b8f89-3422-4ba5-93c5-06f55b055750"), // elementContent
                            Udi = Udi.Create("element", keySet["content"]),
                        },

                         // Image
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("7015ac45-f2a7-4099-992a-e765b1a24ee4"), // elementImage
                            Udi = Udi.Create("element", keySet["image"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "shadowColor", "#" + (dropShadowMap["picturesAndVideo"]?["color"]?.ToString().TrimStart('#') ?? "5b5b5b") + ((int)Math.Round(255d * (1d - int.Parse(dropShadowMap["picturesAndVideo"]?["opacity"]?.ToString() ?? "0") / 100d))).ToString("X2") },
                                { "shadowOffsetX", dropShadowMap["picturesAndVideo"]?["offsetX"] ?? 0 },
                                { "shadowOffsetY", dropShadowMap["picturesAndVideo"]?["offsetY"] ?? 0 },
                                { "shadowBlurRadius", dropShadowMap["picturesAndVideo"]?["blurRadius"] ?? 0 },
                                { "imageBorderRadius", cornerRadiusMap["picturesAndVideo"] ?? 0 },
                            }
                        },
                        // Headers
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("a3023cd8-9070-428b-85b3-d77f41303874"), // elementH1
                            Udi = Udi.Create("element", keySet["heading1Block"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "colorH1", baseline["content"]?["h1"]?.ToString() },
                                { "font", MapFontObject(typography.FirstOrDefault(t => t["element"]?.ToString() == "h1") as JObject).ToString() }
                            }
                        },
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("5255f233-9c10-4004-9c91-0e7402714df8"), // elementH2
                            Udi = Udi.Create("element", keySet["heading2Block"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "colorH2", baseline["content"]?["h2"]?.ToString() },
                                { "font", MapFontObject(typography.FirstOrDefault(t => t["element"]?.ToString() == "h2") as JObject).ToString() }
                            }
                        },
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("47b60f6a-6b51-40de-95c2-ab4225ff8008"), // elementH3
                            Udi = Udi.Create("element", keySet["heading3Block"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "colorH3", baseline["content"]?["h3"]?.ToString() },
                                { "font", MapFontObject(typography.FirstOrDefault(t => t["element"]?.ToString() == "h3") as JObject).ToString() }
                            }
                        },
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("c960f74d-349d-4010-bf21-630b6644b037"), // elementH4
                            Udi = Udi.Create("element", keySet["heading4Block"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "colorH4", baseline["content"]?["h4"]?.ToString() },
                                { "font", MapFontObject(typography.FirstOrDefault(t => t["element"]?.ToString() == "h4") as JObject).ToString() }
                            }
                        },
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("66354516-3f24-4694-beda-a838e7c4ffb1"), // elementH5
                            Udi = Udi.Create("element", keySet["heading5Block"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "colorH5", baseline["content"]?["h5"]?.ToString() },
                                { "font", MapFontObject(typography.FirstOrDefault(t => t["element"]?.ToString() == "h5") as JObject).ToString() }
                            }
                        },
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("afcd40ba-95c4-4c81-b9a3-646e88604450"), // elementH6
                            Udi = Udi.Create("element", keySet["heading6Block"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "colorH6", baseline["content"]?["h6"]?.ToString() },
                                { "font", MapFontObject(typography.FirstOrDefault(t => t["element"]?.ToString() == "h6") as JObject).ToString() }
                            }
                        },
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("02a3471d-9ab6-4542-b64c-146e06f0dd02"), // elementText
                            Udi = Udi.Create("element", keySet["textBlock"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "colorTextPrimary", baseline["content"]?["primary"]?.ToString() },
                                { "colorTextSecondary", baseline["content"]?["secondary"]?.ToString() },
                                { "borderColor", baseline["content"]?["border"]?.ToString() },
                                { "linkColor", baseline["content"]?["link"]?.ToString() },
                                { "linkHoverColor", baseline["content"]?["linkHover"]?.ToString() },
                                { "font", MapFontObject(typography.FirstOrDefault(t => t["element"]?.ToString() == "text") as JObject).ToString()  },
                            }
                        },
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("a81f83e9-e368-4598-b924-eba0ac639895"), // elementCard
                            Udi = Udi.Create("element", keySet["card"]),
                            Data = new Dictionary<string, object?>
                            {
                                { "shadowColor", "#" + (dropShadowMap["cards"]?["color"]?.ToString().TrimStart('#') ?? "bcbcbc") + ((int)Math.Round(255d * (1d - int.Parse(dropShadowMap["cards"]?["opacity"]?.ToString() ?? "0") / 100d))).ToString("X2") },
                                { "shadowOffsetX", dropShadowMap["cards"]?["offsetX"] ?? 0 },
                                { "shadowOffsetY", dropShadowMap["cards"]?["offsetY"] ?? 0 },
                                { "shadowBlurRadius", dropShadowMap["cards"]?["blurRadius"] ?? 0 },
                                { "cardBorderRadius", cornerRadiusMap["cards"] ?? 0 },
                            }
                        },
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("b2d24f67-6123-4e7a-a5da-c7fbbd8e610f"), // elementButton
                            Udi = Udi.Create("element", keySet["buttons"]),
                            Data = new Dictionary<string, object?>{
                                {"font", MapFontObject(typography.FirstOrDefault(t => t["element"]?.ToString() == "button") as JObject).ToString()  },
                                { "buttonBorderRadius", cornerRadiusMap["buttons"] ?? 0 },
                                { "primaryText", baseline["button"]?["text"]?.ToString() },
                                { "primaryTextHover", baseline["button"]?["textHover"]?.ToString() },
                                { "primaryFill", baseline["button"]?["fill"]?.ToString() },
                                { "primaryFillHover", baseline["button"]?["fillHover"]?.ToString() },
                                { "primaryStroke", baseline["button"]?["stroke"]?.ToString() },
                                { "primaryStrokeHover", baseline["button"]?["strokeHover"]?.ToString() },
                                { "secondaryText",		baseline["buttonSecondary"]?["text"]?.ToString() },
                                { "secondaryTextHover",	baseline["buttonSecondary"]?["textHover"]?.ToString() },
                                { "secondaryFill",		baseline["buttonSecondary"]?["fill"]?.ToString() },
                                { "secondaryFillHover",	baseline["buttonSecondary"]?["fillHover"]?.ToString() },
                                { "secondaryStroke",	baseline["buttonSecondary"]?["stroke"]?.ToString() },
                                { "secondaryStrokeHover",baseline["buttonSecondary"]?["strokeHover"]?.ToString() },
                            }
                        },
                        // Footer
                        new BlockGridElementData
                        {
                            ContentTypeKey = Guid.Parse("2213b5c3-e2b8-4288-932c-8661c3f8e616"), // elementFooter
                            Udi = Udi.Create("element", keySet["footer"]),
                             Data = new Dictionary<string, object?>{
                                { "option", new string[] {  HeaderFooterOption().Replace(footerConfigurableMap["RazorView"]?.ToString() ?? string.Empty, "$1-$2").NullOrWhiteSpaceAsNull() ?? "footer-1" } },
                                { "background" , baseline["footer"]?["background"]?.ToString() ?? "#000000" },
                                { "title" , baseline["footer"]?["title"]?.ToString() ?? "#f3f6f4" },
                                { "link" , baseline["footer"]?["link"]?.ToString() ?? "#f3f6f4" },
                                { "linkHover" , baseline["footer"]?["linkHover"]?.ToString() ?? "#2986cc" },
                                { "copyrightMessage" , baseline["footer"]?["copyrightMessage"]?.ToString() ?? "#f3f6f4" },
                            }
                        },
                    ];

                    // Serialises the layout and element array together into the JSON string stored
                    // in designBlockGrid.
                    item.SetValue("designBlockGrid",
                        JsonConvert.SerializeObject(new BlockGridData(layout, blockElements)));
                    // The page is saved only here; publishing happens later for the whole tree.
                    _contentService.Save(item);
                }

            }
        }

        // Runs whenever the gates pass, even if no page was converted.
        IEnumerable<IContent> contents = _contentService.GetRootContent();
        foreach (IContent item in contents)
        {
            // Publishes each root's whole branch for all cultures ("*"), including items that were
            // never published, so the converted design values go live.
            _contentService.PublishBranch(item, PublishBranchFilter.IncludeUnpublished, ["*"]);
        }

        // The remaining step reorders two properties in the "content" group of the "blockGrid"
        // type.
        IContentType? blockGridContentType = _contentTypeService.Get("blockGrid");

        if (blockGridContentType is not null)
        {
            // If the group is missing, both lookups below give null and neither sort order
            // changes, but the type is still updated.
            PropertyTypeCollection? contentPropertyTypes = blockGridContentType.PropertyGroups.FirstOrDefault(x => x.Alias == "content")?.PropertyTypes;

            // widthSwitcher is moved to the top of the group.
            IPropertyType? widthSwitcher = contentPropertyTypes?.FirstOrDefault(x => x.Alias =="widthSwitcher");
            // Each property is changed only if it exists.
            if (widthSwitcher is not null)
            {
                // Sort order 0 puts widthSwitcher first in the group.
                widthSwitcher.SortOrder = 0;
            }

            // content is placed directly after widthSwitcher.
            IPropertyType? contentProperty = contentPropertyTypes?.FirstOrDefault(x => x.Alias == "content");
            // Skipped when the content property is absent.
            if (contentProperty is not null)
            {
                // Sort order 1 puts content right after widthSwitcher.
                contentProperty.SortOrder = 1;
            }

            // The async update is awaited synchronously under the super user key, because Handle
            // is synchronous; the returned result is not inspected.
            _contentTypeService.UpdateAsync(blockGridContentType, Constants.Security.SuperUserKey).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Returns true as soon as any completed transition in any executed plan has
    /// ImportContentXmlMigration as its migration type. With no plans or no transitions it returns
    /// false.
    /// </summary>
    private static bool HasMigrationRun(IEnumerable<ExecutedMigrationPlan> executedMigrationPlans)
    {
        // Every transition of every executed plan is scanned, not only the last one.
        foreach (ExecutedMigrationPlan plan in executedMigrationPlans)
        {
            // Only completed transitions are checked.
            foreach (MigrationPlan.Transition transition in plan.CompletedTransitions)
            {
                // The match is on the exact type, so a subclass of ImportContentXmlMigration does
                // not count.
                if (transition.MigrationType == typeof(ImportContentXmlMigration))
                {
                    // Stops at the first match.
                    return true;
                }
            }
        }

        // Reached only when no plan contains the import migration.
        return false;
    }

    /// <summary>
    /// Prefixes '#' to every string value that lacks one, recursing through nested objects and
    /// editing the token in place. Arrays, numbers and nulls are left alone, including strings
    /// inside arrays. For example, {"header":{"link":"5b5b5b","linkHover":"#fff"}} becomes
    /// {"header":{"link":"#5b5b5b","linkHover":"#fff"}}.
    /// </summary>
    private static void AddHashToColors(JToken token)
    {
        // Only objects are recursed; an array token matches neither branch.
        if (token.Type == JTokenType.Object)
        {
            // Each property's value is visited, whatever its key, so non-colour strings get the
            // prefix too.
            foreach (JProperty property in ((JObject)token).Properties())
            {
                // The recursion goes as deep as the objects are nested.
                AddHashToColors(property.Value);
            }
        }
        else if (token.Type == JTokenType.String)
        {
            // The token's string value is read, so it can be checked for the prefix.
            string value = token.ToString();
            // Values that already start with '#' are kept, so running the method twice does not
            // double the prefix.
            if (!value.StartsWith('#'))
            {
                ((JValue)token).Value = "#" + value;
            }
        }
    }

    /// <summary>
    /// Flattens one typography entry into font fields plus three size fields. With null input it
    /// returns an empty object, whose ToString gives "{}".
    /// </summary>
    private static JObject MapFontObject(JObject? typographyItem)
    {
        // A missing typography entry, for example no "h4" item, lands here.
        if (typographyItem is null)
        {
            // Callers still call ToString on the result, so an object is returned rather than
            // null.
            return new JObject();
        }
        // A missing or non-object "font" leaves the four font fields below null, while the sizes
        // are still copied.
        JObject? font = typographyItem["font"] as JObject;

        // Sizes come from the entry itself ("desktop", "tablet", "mobile"), not from the nested
        // font object.
        return new JObject
        {
            { "fontFamily", font?["fontFamily"] },
            { "fontWeight", font?["fontWeight"] },
            { "fontStyle", font?["fontStyle"] },
            { "fontCategory", font?["fontCategory"] },
            { "fontSizeDesktop", typographyItem["desktop"] },
            { "fontSizeTablet", typographyItem["tablet"] },
            { "fontSizeMobile", typographyItem["mobile"] }
        };
    }


    /// <summary>
    /// Inserts a dash between a letter and the digits that follow it, which turns a RazorView name
    /// into an option id. For example, "header2" becomes "header-2". Only the matched part changes,
    /// so "Header1" becomes "Header-1". A blank result falls back to "header-1" or "footer-1".
    /// </summary>
    [GeneratedRegex("([a-zA-Z])(\\d+)")]
    private static partial Regex HeaderFooterOption();
}
