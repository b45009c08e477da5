using MimeKit;

namespace Application.Common.Models;

/// <summary>
/// Where the content of a mail attachment comes from.
/// </summary>
public abstract class MailAttachmentSource
{
}

/// <summary>
/// A file on disk, opened and released by the mail service.
/// </summary>
public class FilePathSource : MailAttachmentSource
{
    public string FilePath { get; set; } = "";
}

/// <summary>
/// A seekable stream that stays owned by the caller.
/// </summary>
public class StreamSource : MailAttachmentSource
{
    public Stream Stream { get; set; } = Stream.Null;
}

/// <summary>
/// A MIME part attached as it is.
/// </summary>
public class MimePartSource : MailAttachmentSource
{
    public MimePart MimePart { get; set; } = new();
}
