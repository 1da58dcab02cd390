// Stand-in for the Umbraco CMS host, which can't run on these machines. It does Umbraco's part for the package and
// no more: in-memory services (each save stores a copy, as a database would), the package's composers, its package
// migration plans run through their own migrations, and MigrationPlansExecutedNotification raised through Umbraco's
// EventAggregator. Its IPackagingService creates the document types and pages of the package XML it is handed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Packaging;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Services.OperationStatus;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Migrations.Notifications;
using Umbraco.Cms.Infrastructure.Scoping;

namespace UmbracoHost;

public class StandInHost
{
    private readonly Assembly _package = Assembly.Load("PageBuilder.Knowledgebase");
    private readonly IShortStringHelper _shortStringHelper = new DefaultShortStringHelper(Options.Create(new RequestHandlerSettings()));
    private readonly Dictionary<int, IContent> _pages = new();
    private readonly Dictionary<string, IContentType> _contentTypes = new();
    private readonly ServiceCollection _services = new();
    private IServiceProvider? _serviceProvider;
    private int _lastId = 1000;

    public StandInHost()
    {
        ContentService = StandIn.Create<IContentService>(new()
        {
            ["GetRootContent"] = _ => Pages.Where(page => page.ParentId == Constants.System.Root).ToList(),
            ["GetPagedOfType"] = args =>
            {
                // The filter and ordering arguments are ignored here, unlike Umbraco, which
                // applies both to the query.
                List<IContent> ofType = Pages.Where(page => page.ContentTypeId == (int)args[0]!).ToList();
                args[3] = (long)ofType.Count;
                return ofType.Skip((int)((long)args[1]! * (int)args[2]!)).Take((int)args[2]!).ToList();
            },
            ["Save"] = args =>
            {
                // Saving raises no notifications and never fails here, unlike Umbraco's Save.
                Save((IContent)args[0]!);
                return OperationResult.Succeed(new EventMessages());
            },
            ["PublishBranch"] = args => PublishBranch((IContent)args[0]!, (PublishBranchFilter)args[1]!),
        });
        ContentTypeService = StandIn.Create<IContentTypeService>(new()
        {
            ["Get"] = args => _contentTypes.GetValueOrDefault((string)args[0]!)?.DeepClone(),
            ["UpdateAsync"] = args =>
            {
                // The copy is stored without validation and the user key is ignored, unlike
                // Umbraco, which validates the type and can report other statuses.
                IContentType contentType = (IContentType)args[0]!;
                _contentTypes[contentType.Alias] = (IContentType)contentType.DeepClone();
                return Task.FromResult(Attempt.Succeed(ContentTypeOperationStatus.Success));
            },
        });
    }

    /// <summary>
    /// Settable and starting at Run, whereas Umbraco's runtime works out its own level on boot.
    /// </summary>
    public RuntimeLevel Level { get; set; } = RuntimeLevel.Run;

    public IContentService ContentService { get; }

    public IContentTypeService ContentTypeService { get; }

    public IEnumerable<IContent> Pages => _pages.Values.Select(page => (IContent)page.DeepClone()).ToList();

    // Umbraco's composition: the package's composers, then the services that Umbraco itself registers
    public void Compose()
    {
        IUmbracoBuilder builder = StandIn.Create<IUmbracoBuilder>(new() { ["get_Services"] = _ => _services });
        // Composers run in the order reflection lists them, unlike Umbraco, which sorts them by
        // ComposeBefore and ComposeAfter and skips disabled ones.
        foreach (Type composer in FindTypes<IComposer>())
        {
            ((IComposer)Activator.CreateInstance(composer)!).Compose(builder);
        }

        IDisposable suppression = StandIn.Create<IDisposable>(new() { ["Dispose"] = _ => null });
        IScopedNotificationPublisher notifications = StandIn.Create<IScopedNotificationPublisher>(new() { ["Suppress"] = _ => suppression });
        IScope scope = StandIn.Create<IScope>(new()
        {
            ["get_Notifications"] = _ => notifications,
            ["get_SqlContext"] = _ => null,
            ["Dispose"] = _ => null,
        });

        _services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        _services.AddSingleton(StandIn.Create<IRuntimeState>(new() { ["get_Level"] = _ => Level }));
        _services.AddSingleton(ContentService);
        _services.AddSingleton(ContentTypeService);
        _services.AddSingleton(StandIn.Create<IScopeProvider>(new() { ["CreateScope"] = _ => scope }));
        _services.AddSingleton(StandIn.Create<IPackagingService>(new() { ["InstallCompiledPackageData"] = args => Install((XDocument)args[0]!) }));
        _services.AddSingleton(StandIn.Create<IMediaService>(new()));
        _services.AddSingleton(StandIn.Create<IContentTypeBaseServiceProvider>(new()));
        _services.AddSingleton(_shortStringHelper);
        _services.AddSingleton(new MediaUrlGeneratorCollection(() => []));
        _services.AddSingleton(Options.Create(new PackageMigrationSettings()));
        _services.AddSingleton(provider => new MediaFileManager(
            StandIn.Create<IFileSystem>(new()),
            StandIn.Create<IMediaPathScheme>(new()),
            NullLogger<MediaFileManager>.Instance,
            _shortStringHelper,
            provider,
            new Lazy<Umbraco.Cms.Core.Scoping.ICoreScopeProvider>(() => StandIn.Create<Umbraco.Cms.Core.Scoping.ICoreScopeProvider>(new()))));
        _serviceProvider = _services.BuildServiceProvider();
    }

    // Umbraco's package migrations: each plan from its initial state, through its own migrations
    public IReadOnlyList<ExecutedMigrationPlan> RunMigrations()
    {
        List<ExecutedMigrationPlan> executedPlans = new();
        foreach (Type planType in FindTypes<PackageMigrationPlan>())
        {
            PackageMigrationPlan plan = (PackageMigrationPlan)Activator.CreateInstance(planType)!;
            List<MigrationPlan.Transition> completedTransitions = new();
            string state = plan.InitialState;
            // Every plan starts from its initial state on each call, unlike Umbraco, which resumes
            // from the state it stored for the plan and skips plans already at their final state.
            while (plan.Transitions.GetValueOrDefault(state) is MigrationPlan.Transition transition)
            {
                bool buildingExpression = false;
                IMigrationContext context = StandIn.Create<IMigrationContext>(new()
                {
                    ["get_Logger"] = _ => NullLogger<IMigrationContext>.Instance,
                    ["get_BuildingExpression"] = _ => buildingExpression,
                    ["set_BuildingExpression"] = args => buildingExpression = (bool)args[0]!,
                });
                new MigrationBuilder(_serviceProvider!).Build(transition.MigrationType, context).RunAsync().GetAwaiter().GetResult();
                completedTransitions.Add(transition);
                state = transition.TargetState;
            }

            executedPlans.Add(new ExecutedMigrationPlan(plan, plan.InitialState, state, true, completedTransitions));
        }

        return executedPlans;
    }

    public void RaiseMigrationPlansExecuted(IReadOnlyList<ExecutedMigrationPlan> executedPlans)
    {
        new EventAggregator(type => _serviceProvider!.GetService(type)!).Publish(new MigrationPlansExecutedNotification(executedPlans));
    }

    private IEnumerable<Type> FindTypes<T>() => _package.GetTypes().Where(type => typeof(T).IsAssignableFrom(type) && !type.IsAbstract);

    private void Save(IContent page)
    {
        if (!page.HasIdentity)
        {
            page.Id = ++_lastId;
        }

        _pages[page.Id] = (IContent)page.DeepClone();
    }

    // Saves the page it is handed, as Umbraco does, then publishes it and its saved descendants; unpublished
    // descendants only with IncludeUnpublished
    private List<PublishResult> PublishBranch(IContent page, PublishBranchFilter filter)
    {
        Save(page);
        List<IContent> branch = [_pages[page.Id]];
        for (int i = 0; i < branch.Count; i++)
        {
            branch.AddRange(_pages.Values.Where(child => child.ParentId == branch[i].Id));
        }

        List<PublishResult> results = new();
        // Cultures are ignored and every chosen item reports success, unlike Umbraco, which
        // validates each page and can fail.
        foreach (IContent item in branch.Where(item => item.Id == page.Id || item.Published || filter.HasFlag(PublishBranchFilter.IncludeUnpublished)))
        {
            item.Published = true;
            results.Add(new PublishResult(PublishResultType.SuccessPublish, null, item));
        }

        return results;
    }

    private InstallationSummary Install(XDocument package)
    {
        List<IContentType> contentTypes = new();
        foreach (XElement documentType in package.Root!.Elements("DocumentTypes").Elements("DocumentType"))
        {
            ContentType contentType = new(_shortStringHelper, Constants.System.Root) { Id = ++_lastId, Alias = (string)documentType.Element("Info")!.Element("Alias")! };
            foreach (XElement property in documentType.Elements("GenericProperties").Elements("GenericProperty"))
            {
                string editor = (string)property.Element("Type")!;
                // Storage is derived from the editor alias here, whereas Umbraco's import takes it
                // from the data type the property refers to.
                ValueStorageType storage = editor == Constants.PropertyEditors.Aliases.Boolean ? ValueStorageType.Integer : ValueStorageType.Ntext;
                XElement group = property.Element("Tab")!;
                contentType.AddPropertyType(
                    new PropertyType(_shortStringHelper, editor, storage, (string)property.Element("Alias")!) { SortOrder = (int)property.Element("SortOrder")! },
                    (string)group.Attribute("Alias")!,
                    group.Value);
            }

            _contentTypes[contentType.Alias] = contentType;
            contentTypes.Add(contentType);
        }

        List<IContent> pages = new();
        foreach (XElement document in package.Root.Elements("Documents").Elements("DocumentSet").Elements())
        {
            ImportDocument(document, null, pages);
        }

        return new InstallationSummary((string)package.Root.Element("info")!.Element("package")!.Element("name")!)
        {
            DocumentTypesInstalled = contentTypes,
            ContentInstalled = pages,
        };
    }

    private void ImportDocument(XElement document, IContent? parent, List<IContent> pages)
    {
        IContentType contentType = _contentTypes[document.Name.LocalName];
        string name = (string)document.Attribute("nodeName")!;
        Content page = parent is null ? new Content(name, Constants.System.Root, contentType) : new Content(name, parent, contentType);
        page.Key = (Guid)document.Attribute("key")!;
        page.SortOrder = (int)document.Attribute("sortOrder")!;
        foreach (XElement value in document.Elements().Where(element => element.Attribute("isDoc") is null))
        {
            page.SetValue(value.Name.LocalName, value.Value);
        }

        Save(page);
        pages.Add(page);
        foreach (XElement child in document.Elements().Where(element => element.Attribute("isDoc") is not null))
        {
            ImportDocument(child, page, pages);
        }
    }
}
