/*
 * Builds and sends HTML email over SMTP. It also records each send in the database. The two public
 * builders fill a template or a workflow body, substitute placeholders, make paths absolute and
 * inline the CSS, then pass the result to SendEmailAsync. SendEmailAsync checks its arguments,
 * builds a MailMessage from comma- or semicolon-separated address lists and the supplied
 * attachments, logs the message and sends it with an SmtpClient configured from the global SMTP
 * settings. Attachments the caller owns survive the send, so one attachment dictionary can serve
 * several workflows in a row.
 */
using System.Net.Mail;
using System.Text;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PreMailer.Net;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Mail;
using Application.Common.Extensions;
using Application.Common.Helpers;
using Application.Common.Models;
using Application.Common.Umbraco.Models.Configuration;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Infrastructure.Scoping;
using File = Umbraco.Cms.Core.Models.File;
using Application.Common.Umbraco.Models.Database;

namespace Application.Common.Services;
/// <summary>
/// Holds no state of its own beyond the injected services and the two settings objects read once in
/// the constructor.
/// </summary>
public class EmailService
{
    private readonly ILogger<EmailService> _logger;
    private readonly GlobalSettings _globalSettings;
    private readonly MailSettings _mailSettings;
    private readonly AppHelperService _appHelperService;
    private readonly FileHelperService _fileHelperService;
    private readonly IScopeProvider _scopeProvider;

    public EmailService(ILogger<EmailService> logger,
        IOptions<GlobalSettings> globalSettings,
        IOptions<MailSettings> mailSettings,
        AppHelperService appHelperService,
        FileHelperService fileHelperService,
        IScopeProvider scopeProvider)
    {
        _logger = logger;
        // Both settings values are captured here, so every call uses the same SMTP and template
        // configuration.
        _globalSettings = globalSettings.Value;
        _mailSettings = mailSettings.Value;
        _appHelperService = appHelperService;
        _fileHelperService = fileHelperService;
        _scopeProvider = scopeProvider;
    }

    /// <summary>
    /// Handles each workflow on its own and mutates the caller's workflow objects through
    /// ReplacePlaceholders. A send that throws ends the loop, and later workflows are not sent.
    /// </summary>
    public virtual async Task ProcessEmailWorkflowsAsync(
        Dictionary<string, string> messageVariables,
        IEnumerable<EmailWorkflowFields> emailWorkflows,
        string? emailType = null,
        Dictionary<string, object?>? attachments = null,
        string? formUrl = null,
        string? templatePath = null,
        bool useDefaultTemplate = false, object? formModel = null, bool saveLog = true)
    {
        // Worked out once, before the loop, and shared by every workflow's path rewriting.
        string absoluteUrl = _appHelperService.GetAbsoluteUrl(false, false);

        foreach (EmailWorkflowFields workflow in emailWorkflows)
        {
            // The blank check runs before substitution. A field that becomes empty only after
            // substitution still reaches SendEmailAsync, which then sends nothing if no valid To
            // address remains.
            if (String.IsNullOrWhiteSpace(workflow.FromName) ||
                String.IsNullOrWhiteSpace(workflow.From) ||
                String.IsNullOrWhiteSpace(workflow.To) ||
                String.IsNullOrWhiteSpace(workflow.Subject))
                continue;

            // Runs first so that the Subject and Body inserted into the template below already
            // carry the substituted values.
            ReplacePlaceholders(workflow, messageVariables);

            // A template is loaded when useDefaultTemplate is set or a path is given. If the path
            // is null, GetMailTemplateAsync falls back to the configured template. Otherwise the
            // workflow body itself becomes the whole message, and the token replacements below
            // change it only if it contains those tokens.
            string? mailBody = useDefaultTemplate || templatePath != null
                ? await GetMailTemplateAsync(templatePath)
                : workflow.Body;

            // A null body throws, which also stops any remaining workflows.
            if (mailBody == null)
            {
                throw new Exception("Email body can't be empty");
            }

            StringBuilder sb = new StringBuilder(mailBody);

            // Fills the template's title, heading and body slots before the second placeholder
            // pass. That way, variables written directly into the template file are also replaced.
            mailBody = sb
                .Replace("{{MailTitle}}", workflow.Subject)
                .Replace("{{MailHeading}}", workflow.Heading.ReplaceBrackets("em").ToString())
                .Replace("{{MailBody}}", workflow.Body)
                .ToString();

            mailBody = MailUtils.ReplacePlaceholders(mailBody, messageVariables, false);
            mailBody = MailUtils.AddAbsolutePaths(mailBody, absoluteUrl);

            // PreMailer copies style rules into inline style attributes. The false argument keeps
            // the original style elements in place.
            mailBody = PreMailer.Net.PreMailer.MoveCssInline(mailBody, false).Html;

            // optimizeBodyHtml is false because the body is already a full template document.
            await SendEmailAsync(workflow.From, workflow.FromName, workflow.To, workflow.Subject, mailBody,
                workflow.Cc, workflow.Bcc, workflow.ReplyTo, emailType, attachments, formUrl, false, formModel, saveLog);
        }
    }

    /// <summary>
    /// Always loads a template and uses the subject for both the title and the heading. Here
    /// messageVariables are applied before subject and body are inserted, so placeholders inside
    /// those two arguments stay as literal text.
    /// </summary>
    public virtual async Task SendEmailWithTemplateAsync(
        string from,
        string fromName,
        string to,
        string subject,
        string body,
        string? templatePath = null,
        string? cc = null,
        string? bcc = null,
        string? emailType = null,
        Dictionary<string, object?>? attachments = null,
        string? formUrl = null,
        string? replyTo = null,
        object? formModel = null,
        bool saveLog = true,
        Dictionary<string, string>? messageVariables = null)
    {
        string? mailBody = await GetMailTemplateAsync(templatePath);

        if (mailBody == null)
        {
            throw new Exception("Email body can't be empty");
        }

        if(messageVariables?.Any()==true)
        {
            mailBody = MailUtils.ReplacePlaceholders(mailBody, messageVariables, false);
        }
        
        mailBody = mailBody.Replace("{{MailTitle}}", subject).Replace("{{MailHeading}}", subject).Replace("{{MailBody}}", body);
        
        mailBody = MailUtils.AddAbsolutePaths(mailBody, _appHelperService.GetAbsoluteUrl(false, false));

        mailBody = PreMailer.Net.PreMailer.MoveCssInline(mailBody, false).Html;

        await SendEmailAsync(from, fromName, to, subject, mailBody, cc, bcc, replyTo, emailType, attachments, formUrl, false, formModel, saveLog);
    }

    /// <summary>
    /// Only null is rejected below; empty or blank strings pass the checks.
    /// </summary>
    public virtual async Task SendEmailAsync(
        string? from,
        string fromName,
        string to,
        string subject,
        string body,
        string? cc = null,
        string? bcc = null,
        string? replyTo = null,
        string? emailType = null,
        Dictionary<string, object?>? attachments = null,
        string? formUrl = null,
        bool optimizeBodyHtml = false,
        object? formModel = null, bool saveLog = true)
    {
        if (from == null)
        {
            throw new ArgumentNullException("Sender address can't be empty");
        }

        if (to == null)
        {
            throw new ArgumentNullException("Recipient address can't be empty");
        }

        if (subject == null)
        {
            throw new ArgumentNullException("Subject can't be empty");
        }

        if (body == null)
        {
            throw new ArgumentNullException("Email body can't be empty");
        }

        // With no model supplied, the raw arguments become the model. After this point formModel
        // is never null, so the log always stores serialized JSON.
        if (formModel == null)
        {
            formModel = new
            {
                From = from,
                FromName = fromName,
                To = to,
                Subject = subject,
                Body = body,
                Cc = cc,
                Bcc = bcc,
                ReplyTo = replyTo,
                EmailType = emailType,
                FormUrl = formUrl
            };
        }

        var message = new MailMessage();

        try
        {
            // When the mailbox cannot be turned into an address, the configured SMTP sender is
            // used instead.
            from = MailUtils.MailboxToEmailAddress(from);

            if (from == null)
            {
                from = _globalSettings.Smtp?.From;
            }

            message.From = new MailAddress(from, fromName);

            char[] separators = new[] { ',', ';' };
            to = to.Trim();
            cc = cc?.Trim();
            bcc = bcc?.Trim();

            foreach (var email in to.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                if (MailUtils.IsValidMailAddress(email))
                {
                    message.To.Add(new MailAddress(email));
                }
            }

            foreach (var email in replyTo?.Split(separators, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>())
            {
                if (MailUtils.IsValidMailAddress(email))
                {
                    message.ReplyToList.Add(new MailAddress(email));
                }
            }

            foreach (var email in cc?.Split(separators, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>())
            {
                if (MailUtils.IsValidMailAddress(email))
                {
                    message.CC.Add(new MailAddress(email));
                }
            }

            foreach (var email in bcc?.Split(separators, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>())
            {
                if (MailUtils.IsValidMailAddress(email))
                {
                    message.Bcc.Add(new MailAddress(email));
                }
            }

            // Each key becomes the attachment's file name. Null values and values of any other
            // type are skipped.
            if (attachments?.Any() == true)
            {
                foreach (var attachment in attachments)
                {
                    if (attachment.Value == null)
                    {
                        continue;
                    }

                    if (attachment.Value is string s)
                    {
                        // A string value is taken as a file path that the Attachment opens.
                        // Disposing the message closes it.
                        var fileAttachment = new Attachment(s, "application/octet-stream")
                        {
                            Name = attachment.Key
                        };

                        message.Attachments.Add(fileAttachment);
                    }
                    else if (attachment.Value is Stream stream)
                    {
                        // Rewinds the stream because an earlier workflow's send may have read it
                        // to the end.
                        stream.Position = 0;

                        message.Attachments.Add(new Attachment(stream, attachment.Key, "application/octet-stream"));
                    }
                    else if (attachment.Value is Attachment attachmentItem)
                    {
                        message.Attachments.Add(attachmentItem);
                    }
                }
            }

            // Wraps a fragment that contains no "<html" in a minimal XHTML document, with the
            // HTML-encoded subject as its title. Both builders in this class pass false.
            if (optimizeBodyHtml)
            {
                if (body.IndexOf("<html", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    var htmlBuilder = string.Empty;
                    htmlBuilder += "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">";
                    htmlBuilder += "<html xmlns=\"http://www.w3.org/1999/xhtml\">";
                    htmlBuilder += "<head>";
                    htmlBuilder += "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />";
                    htmlBuilder += "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />";
                    htmlBuilder += "<title>" + HttpUtility.HtmlEncode(subject) + "</title>";
                    htmlBuilder += "<style type=\"text/css\"></style>";
                    htmlBuilder += "</head>";
                    htmlBuilder += "<body>" + body + "</body>";
                    htmlBuilder += "</html>";

                    body = htmlBuilder;
                }
            }

            message.Subject = subject;
            message.SubjectEncoding = Encoding.UTF8;
            message.Body = body;
            message.BodyEncoding = Encoding.UTF8;
            message.IsBodyHtml = true;

            // With no valid recipient, nothing is logged, nothing is sent and no error is raised.
            if (message.To.Any())
            {
                if (saveLog)
                {
                    try
                    {
                        // Because autoComplete is off, the insert is committed only by Complete.
                        // If the insert throws, the scope is disposed uncommitted and the error is
                        // only logged, so the send still goes ahead.
                        using (var scope = _scopeProvider.CreateScope(autoComplete: false))
                        {
                            var emailLog = new EmailLog()
                            {
                                Type = emailType,
                                Url = formUrl,
                                From = from,
                                FromName = fromName,
                                To = to,
                                Cc = cc,
                                Bcc = bcc,
                                Subject = subject,
                                Message = formModel != null ? SerializeModelToJson(formModel) : body,
                            };

                            // The log row is written before sending, so it exists even when SMTP
                            // delivery then fails.
                            await scope.Database.InsertAsync(emailLog);

                            scope.Complete();
                        }
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "Failed to save email log to database");
                    }
                }

                // A new client is created for each message and disposed when the method returns.
                using var smtpClient = new SmtpClient();

                try
                {
                    ConfigureSmtpClient(smtpClient);
                    await smtpClient.SendMailAsync(message);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Failed to send email");
                    // Rethrows so callers see delivery failures. In ProcessEmailWorkflowsAsync
                    // this also ends the loop.
                    throw;
                }
            }
        }
        finally
        {
            // Streams and Attachment objects the caller handed in are taken out first, so that
            // disposing the message closes only the files opened here and the next workflow can
            // send them again.
            foreach (var attachment in message.Attachments.Where(a => attachments?.ContainsValue(a) == true || attachments?.ContainsValue(a.ContentStream) == true).ToList())
            {
                message.Attachments.Remove(attachment);
            }

            message?.Dispose();
        }
    }

    /// <summary>
    /// A missing host aborts with an exception. SSL is always enabled, and the port and credentials
    /// come straight from the settings.
    /// </summary>
    private void ConfigureSmtpClient(SmtpClient smtpClient)
    {
        if (_globalSettings.Smtp?.Host == null)
        {
            throw new Exception("Missing SMTP settings");
        }

        smtpClient.Host = _globalSettings.Smtp.Host;
        smtpClient.Port = _globalSettings.Smtp.Port;
        smtpClient.Credentials = new System.Net.NetworkCredential(_globalSettings.Smtp.Username, _globalSettings.Smtp.Password);
        smtpClient.EnableSsl = true;
    }

    private string SerializeModelToJson(object model)
    {
        return ParseUtils.SerializeToJsonString(RemoveUploadsFromModel(model));
    }

    /// <summary>
    /// Sets every public property typed as IFormFile or Stream, including subtypes, to null, so
    /// upload content does not reach the JSON log. It changes and returns the caller's own object,
    /// not a copy.
    /// </summary>
    private object RemoveUploadsFromModel(object model)
    {
        var properties = model.GetType().GetProperties();

        foreach (var property in properties)
        {
            if (typeof(IFormFile).IsAssignableFrom(property.PropertyType) || typeof(Stream).IsAssignableFrom(property.PropertyType))
            {
                property.SetValue(model, null);
            }
        }

        return model;
    }

    /// <summary>
    /// Overwrites all eight fields on the workflow instance. Processing the same objects a second
    /// time substitutes into text that has already been replaced.
    /// </summary>
    private void ReplacePlaceholders(EmailWorkflowFields workflow, Dictionary<string, string> messageVariables)
    {
        workflow.Subject = MailUtils.ReplacePlaceholders(workflow.Subject, messageVariables, false);
        workflow.Body = MailUtils.ReplacePlaceholders(workflow.Body, messageVariables, false);
        workflow.To = MailUtils.ReplacePlaceholders(workflow.To, messageVariables, false);
        workflow.ReplyTo = MailUtils.ReplacePlaceholders(workflow.ReplyTo, messageVariables, false);
        workflow.Cc = MailUtils.ReplacePlaceholders(workflow.Cc, messageVariables, false);
        workflow.Bcc = MailUtils.ReplacePlaceholders(workflow.Bcc, messageVariables, false);
        workflow.From = MailUtils.ReplacePlaceholders(workflow.From, messageVariables, false);
        workflow.FromName = MailUtils.ReplacePlaceholders(workflow.FromName, messageVariables, false);
    }

    /// <summary>
    /// A null, empty or whitespace path falls back to the configured TemplatePath. A null result is
    /// passed back unchanged for the callers to reject.
    /// </summary>
    public virtual async Task<string?> GetMailTemplateAsync(string? mailTemplatePath = null)
    {
        string? mailBody;

        if (!string.IsNullOrWhiteSpace(mailTemplatePath))
        {
            mailBody = await _fileHelperService.GetFileContentAsync(mailTemplatePath);
        }
        else
        {
            mailBody = await _fileHelperService.GetFileContentAsync(_mailSettings.TemplatePath);
        }

        return mailBody;
    }
}
