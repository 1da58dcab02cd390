/*
 * Names the package's migration plan and gives it one step, ImportContentXmlMigration, whose fixed
 * Guid is the state it reaches.
 */
using System;
using Umbraco.Cms.Core.Packaging;

namespace PageBuilder.Knowledgebase.Migrations;

public class KnowledgebaseMigrationPlan : PackageMigrationPlan
{
    public KnowledgebaseMigrationPlan()
        : base("PageBuilder.Knowledgebase")
    {
    }

    protected override void DefinePlan()
    {
        To<ImportContentXmlMigration>(new Guid("5d1f3c52-8a0e-4b9e-9f0c-2f7a6c41e0b3"));
    }
}
