/*
 * Checks the package on StandInHost: the XML import, the block grid built into the Design page,
 * publishing of every page, the reordered blockGrid content group, and guards that leave all of it
 * as installed. Compose gives a host whose migrations a test runs itself, so it can alter pages,
 * the runtime level or the executed plans first. Start runs the migrations and then raises the
 * notification.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Infrastructure.Migrations;
using UmbracoHost;
using Xunit;

namespace PageBuilder.Knowledgebase.Tests;

// Through the package as Umbraco joins it: composer, migration plan and notification, on the stand-in host
public class PostMigrationNotificationHandlerTests
{
    // Element types by the start of their keys
    private const string Styling = "1f80ecc8", BackgroundColor = "76a5d6fd", Header = "9438ebcb", Wrapper = "112b8f89", Image = "7015ac45";
    private const string Text = "02a3471d", Card = "a81f83e9", Button = "b2d24f67", Footer = "2213b5c3";
    /// <summary>
    /// Heading element types, in the order expected in the wrapper's second area.
    /// </summary>
    private static readonly string[] Headings = ["a3023cd8", "5255f233", "47b60f6a", "c960f74d", "66354516", "afcd40ba"];

    [Fact]
    public void Import_creates_the_document_types_and_pages_of_the_content_xml()
    {
        StandInHost host = Compose();
        host.RunMigrations();

        Assert.NotNull(host.ContentTypeService.Get("design"));
        Assert.NotNull(host.ContentTypeService.Get("blockGrid"));
        // Pages appear in the order they were saved, each parent before its children.
        Assert.Equal(["Knowledgebase", "Getting Started", "Design"], host.Pages.Select(page => page.Name));
        Assert.Equal(Page(host, "Knowledgebase").Id, Page(host, "Getting Started").ParentId);
    }

    [Fact]
    public void Conversion_builds_the_design_block_grid_from_the_legacy_values()
    {
        StandInHost host = Start();

        JObject grid = JObject.Parse(Page(host, "Design").GetValue<string>("designBlockGrid")!);
        Dictionary<string, JToken> elements = grid["contentData"]!.ToDictionary(element => (string)element["udi"]!);
        // Maps each layout item to its element through contentUdi and keeps the first eight
        // characters of that element's type key, to compare with the constants above.
        string[] TypesOf(JToken items) => items.Select(item => ((string)elements[(string)item["contentUdi"]!]["contentTypeKey"]!)[..8]).ToArray();
        // Single throws unless exactly one element has a type key with this prefix.
        JToken Element(string type) => elements.Values.Single(element => ((string)element["contentTypeKey"]!).StartsWith(type));

        JToken layout = grid["layout"]![Constants.PropertyEditors.Aliases.BlockGrid]!;
        Assert.Equal([Styling, BackgroundColor, Header, Wrapper, Footer], TypesOf(layout));
        // The fourth layout item, Wrapper, holds four areas: Image; the six headings then Text;
        // Card; and Button.
        Assert.Equal([[Image], [.. Headings, Text], [Card], [Button]], layout[3]!["areas"]!.Select(area => TypesOf(area["items"]!)));
        Assert.Empty(grid["settingsData"]!);

        // The backgroundColor value is itself a JSON string, so it is parsed a second time.
        Assert.Equal("#fafafa", (string?)JObject.Parse((string)Element(BackgroundColor)["backgroundColor"]!)["background"]);
        Assert.Equal("#bcbcbcB2", (string?)Element(Card)["shadowColor"]);
        Assert.Equal("#ffffff", (string?)Element(Button)["secondaryFill"]);
        JObject h1Font = JObject.Parse((string)Element(Headings[0])["font"]!);
        // The first heading's font is a JSON string too; its fields are compared as strings in
        // this order.
        Assert.Equal(["Merriweather", "700", "48", "40", "32"], new[] { "fontFamily", "fontWeight", "fontSizeDesktop", "fontSizeTablet", "fontSizeMobile" }.Select(key => (string?)h1Font[key]));
        Assert.Equal("header-2", (string?)Element(Header)["option"]![0]);
        Assert.Equal("footer-3", (string?)Element(Footer)["option"]![0]);
    }

    [Fact]
    public void Publish_publishes_every_page_of_every_root_branch()
    {
        StandInHost host = Start();

        Assert.All(host.Pages, page => Assert.True(page.Published, page.Name));
    }

    [Fact]
    public void Order_puts_width_switcher_before_content_in_the_block_grid_content_group()
    {
        StandInHost host = Start();

        // After start widthSwitcher comes first, whereas the installed order checked in the guard
        // test puts content first.
        Assert.Equal(["widthSwitcher 0", "content 1"], ContentGroupOrder(host));
    }

    [Theory]
    [InlineData(RuntimeLevel.Upgrade, true)]
    [InlineData(RuntimeLevel.Run, false)]
    public void Guards_change_nothing_when_not_running_or_when_the_import_did_not_run(RuntimeLevel level, bool importRan)
    {
        StandInHost host = Compose();
        IReadOnlyList<ExecutedMigrationPlan> executedPlans = host.RunMigrations();
        // The level changes only after the migrations, so the import has still run and only the
        // notification sees Upgrade.
        host.Level = level;
        host.RaiseMigrationPlansExecuted(importRan
            ? executedPlans
            : [new ExecutedMigrationPlan(executedPlans[0].Plan, string.Empty, "done", true, [new MigrationPlan.Transition(string.Empty, "done", typeof(NoopMigration))])]);

        // Each assertion checks a state as installed: an empty block grid, no page published, and
        // the content group in its original order.
        Assert.Equal(string.Empty, Page(host, "Design").GetValue<string>("designBlockGrid"));
        Assert.All(host.Pages, page => Assert.False(page.Published, page.Name));
        Assert.Equal(["content 0", "widthSwitcher 1"], ContentGroupOrder(host));
    }

    [Fact]
    public void Conversion_leaves_a_block_grid_that_holds_json_and_gives_missing_options_their_default()
    {
        StandInHost host = Compose();
        IReadOnlyList<ExecutedMigrationPlan> executedPlans = host.RunMigrations();
        IContent design = Page(host, "Design");
        // A block grid that already holds JSON is set before the notification and must come back
        // unchanged.
        design.SetValue("designBlockGrid", "{\"layout\":{}}");
        host.ContentService.Save(design);
        // A design page with no values shows which options apply when none are given.
        host.ContentService.Save(new Content("Bare", Constants.System.Root, host.ContentTypeService.Get("design")!));
        host.RaiseMigrationPlansExecuted(executedPlans);

        Assert.Equal("{\"layout\":{}}", Page(host, "Design").GetValue<string>("designBlockGrid"));
        JToken[] options = JObject.Parse(Page(host, "Bare").GetValue<string>("designBlockGrid")!)["contentData"]!
            .Where(element => element["option"] is not null)
            .Select(element => element["option"]![0]!)
            .ToArray();
        // The defaults expected for the missing header and footer options.
        Assert.Equal(["header-1", "footer-1"], options.Select(option => (string?)option));
    }

    private static StandInHost Compose()
    {
        StandInHost host = new();
        host.Compose();
        return host;
    }

    /// <summary>
    /// The full start: composition, migrations, then the notification with the executed plans.
    /// </summary>
    private static StandInHost Start()
    {
        StandInHost host = Compose();
        host.RaiseMigrationPlansExecuted(host.RunMigrations());
        return host;
    }

    private static IContent Page(StandInHost host, string name) => host.Pages.Single(page => page.Name == name);

    private static IEnumerable<string> ContentGroupOrder(StandInHost host) =>
        host.ContentTypeService.Get("blockGrid")!.PropertyGroups["content"]!.PropertyTypes!.OrderBy(type => type.SortOrder).Select(type => $"{type.Alias} {type.SortOrder}");
}
