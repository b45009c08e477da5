/*
 * Maps rows of the _EmailLog table for NPoco. ExplicitColumns limits mapping to properties that
 * carry a Column attribute, and id is the auto-increment primary key.
 */
using NPoco;
using System;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace Application.Common.Umbraco.Models.Database;

[TableName("_EmailLog")]
[PrimaryKey("id", AutoIncrement = true)]
[ExplicitColumns]
public class EmailLog {
  [Column("id")]
  [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
  public int Id { get; set; }

  [Column("type")]
  public string Type { get; set; }

  [Column("url")]
  public string Url { get; set; }

  [Column("from")]
  public string From { get; set; }

  [Column("fromName")]
  public string FromName { get; set; }

  [Column("to")]
  public string To { get; set; }

  [Column("cc")]
  public string Cc { get; set; }

  [Column("bcc")]
  public string Bcc { get; set; }

  [Column("subject")]
  public string Subject { get; set; }

  [Column("message")]
  [SpecialDbType(SpecialDbTypes.NTEXT)]
  public string Message { get; set; }

  /// <summary>
  /// Filled with the local time when the instance is constructed; the property has no setter.
  /// </summary>
  [Column("created")]
  public DateTime Created { get; } = DateTime.Now;
}
