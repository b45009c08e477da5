/*
 * Creates the _EmailLog database table once, at application start, through an Umbraco migration
 * plan. When the starting notification arrives, the handler builds a one-step plan named
 * "EmailLogDb". It runs the plan synchronously with an Upgrader, which uses the key-value service
 * to track how far the plan has run. The single step builds the table from the column attributes
 * on EmailLogSchema, and skips creation when the table already exists.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Migrations;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Migrations.Upgrade;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;
using Umbraco.Cms.Infrastructure.Scoping;
using NPoco;
using System;
using Umbraco.Cms.Infrastructure.Migrations.Expressions.Create.Table;

namespace Application.Common.Umbraco.Migrations;

public class EmailLogDbMigration : INotificationHandler<UmbracoApplicationStartingNotification> {
  private readonly IMigrationPlanExecutor _migrationPlanExecutor;
  private readonly IScopeProvider _scopeProvider;
  private readonly IKeyValueService _keyValueService;
  private readonly IRuntimeState _runtimeState;

  public EmailLogDbMigration(
      IScopeProvider scopeProvider,
      IMigrationPlanExecutor migrationPlanExecutor,
      IKeyValueService keyValueService,
      IRuntimeState runtimeState) {
    _migrationPlanExecutor = migrationPlanExecutor;
    _scopeProvider = scopeProvider;
    _keyValueService = keyValueService;
    _runtimeState = runtimeState;
  }

  public IRuntimeState RuntimeState => _runtimeState;

  public void Handle(UmbracoApplicationStartingNotification notification) {
    // Migrations need a runnable database, so at lower levels such as Install or Upgrade the
    // handler does nothing.
    if (_runtimeState.Level < RuntimeLevel.Run) return;

    var migrationPlan = new MigrationPlan("EmailLogDb");

    // The step name becomes the plan state stored once the step succeeds; from the empty start
    // state there is exactly one transition.
    migrationPlan.From(string.Empty)
        .To<EmailLogCreateTable>(nameof(EmailLogCreateTable));

    var upgrader = new Upgrader(migrationPlan);
    // Handle is synchronous, so it blocks here until the async upgrade completes.
    upgrader.ExecuteAsync(_migrationPlanExecutor, _scopeProvider, _keyValueService).GetAwaiter().GetResult();
  }
}

/// <summary>
/// The one migration step of the plan; the TableExists check keeps it from failing when the table
/// is already there.
/// </summary>
public class EmailLogCreateTable : AsyncMigrationBase {
  #region INIT

  public EmailLogCreateTable(IMigrationContext context) : base(context) { }

  #endregion

  #region Overrides of AsyncMigrationBase

  protected override Task MigrateAsync() {
    Logger.LogDebug("Running migration '{MigrationStep}'", nameof(EmailLogCreateTable));

    if (!TableExists("_EmailLog")) {
      // The table name, columns, nullability and identity key all come from the attributes on
      // EmailLogSchema; Do() executes the statement.
      Create.Table<EmailLogSchema>().Do();
    } else {
      Logger.LogDebug("The database table '{DbTable}' already exists, skipping", "_EmailLog");
    }
    return Task.CompletedTask;
  }

  #endregion
}

/// <summary>
/// Used only to create the table: every text column allows null, and message is NVARCHAR(MAX).
/// </summary>
[TableName("_EmailLog")]
[PrimaryKey("id", AutoIncrement = true)]
[ExplicitColumns]
public class EmailLogSchema {
  [Column("id")]
  [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
  public int Id { get; set; }

  [Column("type")]
  [NullSetting(NullSetting = NullSettings.Null)]
  public string Type { get; set; }

  [Column("url")]
  [NullSetting(NullSetting = NullSettings.Null)]
  public string Url { get; set; }

  [Column("from")]
  [NullSetting(NullSetting = NullSettings.Null)]
  public string From { get; set; }

  [Column("fromName")]
  [NullSetting(NullSetting = NullSettings.Null)]
  public string FromName { get; set; }

  [Column("to")]
  [NullSetting(NullSetting = NullSettings.Null)]
  public string To { get; set; }

  [Column("cc")]
  [NullSetting(NullSetting = NullSettings.Null)]
  public string Cc { get; set; }

  [Column("bcc")]
  [NullSetting(NullSetting = NullSettings.Null)]
  public string Bcc { get; set; }

  [Column("subject")]
  [NullSetting(NullSetting = NullSettings.Null)]
  public string Subject { get; set; }

  [Column("message")]
  [NullSetting(NullSetting = NullSettings.Null)]
  [SpecialDbType(SpecialDbTypes.NVARCHARMAX)]
  public string Message { get; set; }

  /// <summary>
  /// The column is not nullable; each instance takes the local time at construction, and the
  /// property has no setter.
  /// </summary>
  [Column("created")]
  public DateTime Created { get; } = DateTime.Now;
}
