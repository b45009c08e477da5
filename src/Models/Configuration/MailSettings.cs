namespace Application.Common.Umbraco.Models.Configuration;

/// <summary>
///     Settings specific to mail lib
/// </summary>
public class MailSettings {
  /// <summary>
  ///     The configuration key used in IConfiguration
  /// </summary>
  public const string ConfigurationKey = "Application:Mail";

  /// <summary>
  /// Path to the directory containing mail templates
  /// </summary>
  public string TemplatePath { get; set; }

  /// <summary>
  /// Minimum interval between submissions (seconds)
  /// </summary>
  public long SubmissionDelay { get; set; }

  /// <summary>File types that are accepted when tracking mail attachments</summary>
  public string[] AttachmentFileTypes { get; set; } = StaticAttachmentFileTypes.Split(',');

  /// <summary>Maximum attachment size in bytes</summary>
  public int AttachmentMaxBytes { get; set; } = 9437184; // 9 MB
  
  /// <summary>
  /// Source for the default AttachmentFileTypes; entries are split on commas, so spaces would
  /// become part of the names.
  /// </summary>
  internal const string StaticAttachmentFileTypes = "jpg,jpeg,png,gif,doc,docx,pdf,txt,xls,xlsx";
}
