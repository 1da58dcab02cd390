// Start of the stand-in Umbraco host: Umbraco's steps on start for the package, then what the package left.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Cms.Core.Models;
using UmbracoHost;

StandInHost host = new();
host.Compose();
host.RaiseMigrationPlansExecuted(host.RunMigrations());

foreach (IContent page in host.Pages)
{
    Console.WriteLine($"{page.Name} ({page.ContentType.Alias}): {(page.Published ? "published" : "unpublished")}");
}

foreach (IContent page in host.Pages.Where(page => page.ContentType.Alias == "design"))
{
    Console.WriteLine($"{page.Name} designBlockGrid:");
    Console.WriteLine(JToken.Parse(page.GetValue<string>("designBlockGrid")!).ToString(Formatting.Indented));
}

PropertyGroup? content = host.ContentTypeService.Get("blockGrid")?.PropertyGroups["content"];
Console.WriteLine("blockGrid content group: " + string.Join(", ", content?.PropertyTypes?.OrderBy(type => type.SortOrder).Select(type => $"{type.Alias} {type.SortOrder}") ?? []));
