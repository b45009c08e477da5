namespace Application.Common.Models;

/// <summary>
/// One mail of a workflow. Address fields may hold lists separated by commas or semicolons, and
/// every text field may hold {{Key}} placeholders.
/// </summary>
public class EmailWorkflowFields
{
    public string? From { get; set; }
    public string? FromName { get; set; }
    public string? To { get; set; }
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string? ReplyTo { get; set; }
    public string? Subject { get; set; }

    /// <summary>
    /// Text in [brackets] is shown in emphasis.
    /// </summary>
    public string? Heading { get; set; }
    public string? Body { get; set; }
}
