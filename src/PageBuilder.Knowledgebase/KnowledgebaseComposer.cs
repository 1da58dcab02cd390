/*
 * Registers PostMigrationNotificationHandler for MigrationPlansExecutedNotification, which Umbraco
 * publishes once migration plans, this package's included, have run.
 */
using PageBuilder.Knowledgebase.Migrations;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Infrastructure.Migrations.Notifications;

namespace PageBuilder.Knowledgebase;

public class KnowledgebaseComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        builder.AddNotificationHandler<MigrationPlansExecutedNotification, PostMigrationNotificationHandler>();
    }
}
