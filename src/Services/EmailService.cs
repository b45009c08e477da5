/*
 * Builds HTML emails and sends them over SMTP with MailKit, optionally writing a record of each
 * send to the database. ProcessEmailWorkflowsAsync and SendEmailWithTemplateAsync fill an HTML
 * template with subject, heading, body and placeholder values, pass it through
 * MailUtils.AddAbsolutePaths with the site's absolute URL, and inline its CSS with PreMailer
 * before handing it to SendEmailAsync. SendEmailAsync resolves the sender, parses the recipient
 * lists, adds attachments from files, streams or MIME parts, and inserts an EmailLog row when
 * asked. It then connects, authenticates if a username is configured, sends and disconnects.
 */
#nullable enable
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NPoco;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Web;
using Umbraco.Extensions;
using PreMailer.Net;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Infrastructure.Scoping;
using Application.Common.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Models.Membership;
using System.Text;
using MailKit.Security;
using System.Linq;
using Umbraco.Cms.Web.Common.DependencyInjection;
using Application.Common.Models;
using Application.Common.Umbraco.Models.Database;
using Application.Common.Umbraco.Models.Configuration;
using Application.Common.Helpers;
using Application.Common.Extensions;
using System.Reflection;

namespace Application.Common.Umbraco.Services
{
    public class EmailService
    {
        private readonly ILogger<EmailService> _logger;
        /// <summary>
        /// Supplies the SMTP host, port, credentials and socket option, and the sender address used
        /// when a call passes no sender.
        /// </summary>
        private readonly GlobalSettings _globalSettings;
        /// <summary>
        /// Read here only for the default template path used when no template path is given.
        /// </summary>
        private readonly MailSettings _mailSettings;
        private readonly AppHelperService _appHelperService;
        private readonly FileHelperService _fileHelperService;
        /// <summary>
        /// Provides the database scope through which EmailLog rows are inserted.
        /// </summary>
        private readonly IScopeProvider _scopeProvider;
        
        public EmailService(ILogger<EmailService> logger, IOptions<GlobalSettings> globalSettings, IOptions<MailSettings> mailSettings, 
            AppHelperService appHelperService, FileHelperService fileHelperService, IScopeProvider scopeProvider)
        {
            _logger = logger;
            _globalSettings = globalSettings.Value;
            _mailSettings = mailSettings.Value;
            _appHelperService = appHelperService;
            _fileHelperService = fileHelperService;
            _scopeProvider = scopeProvider;
        }

        /// <summary>
        /// Sends one email per workflow, in order, awaiting each send before the next. An exception
        /// from any step ends the loop, so later workflows are not sent.
        /// </summary>
        public virtual async Task ProcessEmailWorkflowsAsync(Dictionary<string, string> messageVariables, IEnumerable<EmailWorkflowFields> emailWorkflows, string? emailType = null, Dictionary<string, MailAttachmentSource>? attachments = null, string? formUrl = null, string? templatePath = null, bool useDefaultTemplate = false, object? formModel = null, bool saveLog = true)
        {
            // Computed once and reused for every workflow.
            var absoluteUrl = _appHelperService.GetAbsoluteUrl(optimizeImages: false);

            foreach (var workflow in emailWorkflows)
            {
                // These emptiness checks run on the raw fields, before placeholders are replaced.
                if (string.IsNullOrWhiteSpace(workflow.From))
                {
                    throw new ArgumentNullException("Sender address can't be empty");
                }

                if (string.IsNullOrWhiteSpace(workflow.To))
                {
                    throw new ArgumentNullException("Recipient address can't be empty");
                }

                if (string.IsNullOrWhiteSpace(workflow.Subject))
                {
                    throw new ArgumentNullException("Subject can't be empty");
                }
                
                // Changes the caller's workflow object in place, so its subject, body, addresses
                // and names hold substituted values from here on.
                ReplacePlaceholders(workflow, messageVariables);

                // A template is loaded when useDefaultTemplate is true or a path is given; with
                // the flag set and a null path, the configured template is used. Otherwise the
                // workflow body itself is the whole document, and the markers below are replaced
                // inside it.
                var body = useDefaultTemplate || templatePath != null ? await GetMailTemplateAsync(templatePath) : workflow.Body;

                if (string.IsNullOrWhiteSpace(body))
                {
                    throw new Exception("Email body can't be empty");
                }

                var html = new StringBuilder(body);
                html = html.Replace("{{MailTitle}}", workflow.Subject);
                html = html.Replace("{{MailHeading}}", workflow.Heading.ReplaceBrackets("em").ToString());
                html = html.Replace("{{MailBody}}", workflow.Body);

                var mailBody = html.ToString();
                // A second placeholder pass over the assembled document, so placeholders written
                // in the template or the heading are filled as well as those in the workflow
                // fields.
                mailBody = MailUtils.ReplacePlaceholders(mailBody, messageVariables);
                mailBody = MailUtils.AddAbsolutePaths(mailBody, absoluteUrl);
                // PreMailer moves CSS rules from style blocks into inline style attributes; a null
                // result becomes an empty string, which SendEmailAsync rejects.
                mailBody = PreMailer.Net.PreMailer.MoveCssInline(mailBody).Html ?? "";
                
                // An empty attachments dictionary is passed as null, and optimizeBodyHtml is
                // false, so the body goes out exactly as built here.
                await SendEmailAsync(workflow.From, workflow.FromName, workflow.To, workflow.Subject, mailBody, workflow.Cc, workflow.Bcc, workflow.ReplyTo, emailType, attachments?.Count > 0 ? attachments : null, formUrl, false, formModel, saveLog);
            }
        }

        /// <summary>
        /// Always loads a template, the configured one when templatePath is blank. Unlike the
        /// workflow path, messageVariables are applied before body is inserted, so placeholders
        /// inside body are left as they are, and the subject serves as both title and heading.
        /// </summary>
        public virtual async Task SendEmailWithTemplateAsync(string? from, string? fromName, string to, string subject, string body, string? templatePath = null, string? cc = null, string? bcc = null, string? emailType = null, Dictionary<string, MailAttachmentSource>? attachments = null, string? formUrl = null, string? replyTo = null, object? formModel = null, bool saveLog = true, Dictionary<string, string>? messageVariables = null)
        {
            var mailTemplate = await GetMailTemplateAsync(templatePath);
            
            if (string.IsNullOrWhiteSpace(mailTemplate))
            {
                throw new Exception("Email body can't be empty");
            }

            if (messageVariables?.Any() == true)
                mailTemplate = MailUtils.ReplacePlaceholders(mailTemplate, messageVariables);
            
            mailTemplate = mailTemplate.Replace("{{MailTitle}}", subject);
            mailTemplate = mailTemplate.Replace("{{MailHeading}}", subject);
            mailTemplate = mailTemplate.Replace("{{MailBody}}", body);
            mailTemplate = MailUtils.AddAbsolutePaths(mailTemplate, _appHelperService.GetAbsoluteUrl(optimizeImages: false));
            mailTemplate = PreMailer.Net.PreMailer.MoveCssInline(mailTemplate).Html ?? "";
                
            await SendEmailAsync(from, fromName, to, subject, mailTemplate, cc, bcc, replyTo, emailType, attachments?.Count > 0 ? attachments : null, formUrl, false, formModel, saveLog);
        }
        
        /// <summary>
        /// Sends an email message using the configured smtp settings
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public virtual async Task SendEmailAsync(string? from, string? fromName, string to, string subject, string body, string? cc = null, string? bcc = null, string? replyTo = null, string? emailType = null, Dictionary<string, MailAttachmentSource>? attachments = null, string? formUrl = null, bool optimizeBodyHtml = false, object? formModel = null, bool saveLog = true)
        {
            // Only null falls back to the configured sender; an empty or unparseable value goes on
            // to fail the check below.
            if (from == null)
            {
                from = _globalSettings.Smtp?.From;
            }

            if (!MailUtils.TryParseMailboxAddress(from, out var fromMailboxAddress))
            {
                throw new ArgumentNullException("Sender address can't be empty");
            }

            if (string.IsNullOrWhiteSpace(to))
            {
                throw new ArgumentNullException("Recipient address can't be empty");
            }

            if (string.IsNullOrWhiteSpace(subject))
            {
                throw new ArgumentNullException("Subject can't be empty");
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                throw new ArgumentNullException("Email body can't be empty");
            }

            // Without a caller model, the call's own arguments are what the log row stores as
            // JSON.
            if (formModel == null)
            {
                formModel = new
                {
                    From = from,
                    FromName = fromName,
                    To = to,
                    Subject = subject,
                    body = body,
                    Cc = cc,
                    Bcc = bcc,
                    ReplyTo = replyTo,
                    EmailType = emailType,
                    FormUrl = formUrl
                };
            }

            using var message = new MimeMessage();
            var builder = new BodyBuilder();

            if (!string.IsNullOrWhiteSpace(fromName))
            {
                // The given name overrides any display name the address was parsed with.
                fromMailboxAddress.Name = fromName;
            }
            message.From.Add(fromMailboxAddress);

            var separators = new char[] { ',', ';' };

            to = to.Trim();
            cc = cc?.Trim();
            bcc = bcc?.Trim();
            
            foreach (var rec in to.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries that fail to parse are skipped without error; a message whose To list
                // ends up empty is handled further down.
                if (MailUtils.TryParseMailboxAddress(rec, out var mailboxAddress))
                {
                    message.To.Add(mailboxAddress);
                }
            }

            foreach (var rec in replyTo?.Split(separators, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>())
            {
                if (MailUtils.TryParseMailboxAddress(rec, out var mailboxAddress))
                {
                    message.ReplyTo.Add(mailboxAddress);
                }
            }

            foreach (var rec in cc?.Split(separators, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>())
            {
                if (MailUtils.TryParseMailboxAddress(rec, out var mailboxAddress))
                {
                    message.Cc.Add(mailboxAddress);
                }
            }
            
            foreach (var rec in bcc?.Split(separators, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>())
            {
                if (MailUtils.TryParseMailboxAddress(rec, out var mailboxAddress))
                {
                    message.Bcc.Add(mailboxAddress);
                }
            }

            // Holds only file streams opened here; StreamSource streams belong to the caller and
            // stay open.
            var streamsToDispose = new List<Stream>();
            if (attachments?.Count > 0)
            {
                foreach (var (key, value) in attachments)
                {
                    switch (value)
                    {
                        // A path that does not exist matches no case, so that attachment is
                        // dropped without error. The dictionary key becomes the attachment's file
                        // name.
                        case FilePathSource filePathSource when File.Exists(filePathSource.FilePath):
                            FileStream fileStream = new FileStream(filePathSource.FilePath, FileMode.Open, FileAccess.Read);
                            streamsToDispose.Add(fileStream);
                            await builder.Attachments.AddAsync(key, fileStream);
                            break;
                        case StreamSource streamSource:
                            // Rewound because the caller's stream may already have been read, for
                            // example by an earlier workflow that sent the same attachment.
                            streamSource.Stream.Position = 0;
                            await builder.Attachments.AddAsync(key, streamSource.Stream);
                            break;
                        case MimePartSource mimePartSource:
                            // The caller's own part instance is added, and the removal steps
                            // further down look up this same instance.
                            builder.Attachments.Add(mimePartSource.MimePart);
                            break;
                    }
                }
            }

            // The body is wrapped only when the flag is set and the text is not yet a whole
            // document (has no <html). Both public callers pass false, so this runs only through
            // direct calls.
            if (optimizeBodyHtml && !body.Contains("<html", StringComparison.OrdinalIgnoreCase)) 
            {
                var optimizedBody = string.Empty;
                optimizedBody += "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">";
                optimizedBody += "<html xmlns=\"http://www.w3.org/1999/xhtml\">";
                optimizedBody += "<head>";
                optimizedBody += "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />";
                optimizedBody += "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />";
                optimizedBody += $"<title>{HttpUtility.HtmlEncode(subject)}</title>";
                optimizedBody += "<style type=\"text/css\"></style>";
                optimizedBody += "</head>";
                optimizedBody += $"<body>{body}</body>";
                optimizedBody += "</html>";
                body = optimizedBody;
            }
            
            // Only an HTML body is set; no plain-text alternative is added.
            builder.HtmlBody = body;
            
            message.Subject = subject;
            message.Body = builder.ToMessageBody();

            // With no valid recipient, nothing is logged or sent and no exception is thrown.
            // Opened files are still released, and the caller's MIME parts are taken out of the
            // message so that disposing it leaves them to the caller.
            if (!message.To.Any())
            {
                foreach (var stream in streamsToDispose)
                {
                    await stream.DisposeAsync();
                }

                foreach (var mimePartSource in attachments?.Values.OfType<MimePartSource>() ?? Array.Empty<MimePartSource>())
                {
                    ((Multipart)message.Body).Remove(mimePartSource.MimePart);
                }

                return;
            }
            
            // The log row is written before the SMTP send, so a row exists even when sending then
            // fails. A failed insert is only logged, and the send still goes ahead.
            if (saveLog)
            {
                try
                {
                    using (var scope = _scopeProvider.CreateScope())
                    {
                        var emailLog = new EmailLog
                        {
                            Type = emailType,
                            Url = formUrl,
                            From = from,
                            FromName = fromName,
                            To = to,
                            Cc = cc,
                            Bcc = bcc,
                            Subject = subject,
                            Message = SerializeModelToJson(formModel)
                        };

                        // Complete marks the scope's work to be kept when the scope is disposed.
                        await scope.Database.InsertAsync<EmailLog>(emailLog);
                        scope.Complete();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to save email log to database");
                }
            }
            
            try
            {
                // Thrown inside the try so it is logged and rethrown like a connection failure,
                // with the attachment cleanup in finally still running.
                if (_globalSettings.Smtp?.Host == null)
                {
                    throw new Exception("Missing SMTP settings");
                }
                
                using (var client = new SmtpClient())
                {
                    var options = ConvertToMailKitSecureSocketOptions(_globalSettings.Smtp.SecureSocketOptions);
                    
                    await client.ConnectAsync(_globalSettings.Smtp.Host, _globalSettings.Smtp.Port, options);
                    // Authentication runs only when a username is configured, as a local relay takes none.
                    if (!string.IsNullOrEmpty(_globalSettings.Smtp.Username))
                        await client.AuthenticateAsync(_globalSettings.Smtp.Username, _globalSettings.Smtp.Password);
                    await client.SendAsync(message);
                    // Passing true sends QUIT to the server before the connection is closed.
                    await client.DisconnectAsync(true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send email");
                // Rethrown with its original stack after logging, so callers such as the workflow
                // loop stop at this message.
                throw;
            }
            finally
            {
                // Opened attachment files are released whether the send succeeds or fails, and the
                // caller's MIME parts are taken out of the message, so that the next workflow can
                // send them again.
                foreach (var stream in streamsToDispose)
                {
                    await stream.DisposeAsync();
                }

                foreach (var mimePartSource in attachments?.Values.OfType<MimePartSource>() ?? Array.Empty<MimePartSource>())
                {
                    ((Multipart)message.Body).Remove(mimePartSource.MimePart);
                }
            }
        }
        
        /// <summary>
        /// Maps the Umbraco socket option to the MailKit value of the same name; any value not
        /// listed falls back to Auto.
        /// </summary>
        private MailKit.Security.SecureSocketOptions ConvertToMailKitSecureSocketOptions(global::Umbraco.Cms.Core.Configuration.Models.SecureSocketOptions options)
        {
            return options switch
            {
                global::Umbraco.Cms.Core.Configuration.Models.SecureSocketOptions.StartTls => MailKit.Security.SecureSocketOptions.StartTls,
                global::Umbraco.Cms.Core.Configuration.Models.SecureSocketOptions.None => MailKit.Security.SecureSocketOptions.None,
                global::Umbraco.Cms.Core.Configuration.Models.SecureSocketOptions.SslOnConnect => MailKit.Security.SecureSocketOptions.SslOnConnect,
                global::Umbraco.Cms.Core.Configuration.Models.SecureSocketOptions.StartTlsWhenAvailable => MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable,
                global::Umbraco.Cms.Core.Configuration.Models.SecureSocketOptions.Auto => MailKit.Security.SecureSocketOptions.Auto,
                _ => MailKit.Security.SecureSocketOptions.Auto
            };
        }
        
        /// <summary>
        /// Stream and upload properties are cleared first, so the stored JSON holds form fields and
        /// not upload contents.
        /// </summary>
        private string? SerializeModelToJson(object? model)
        {
            return ParseUtils.SerializeToJsonString(RemoveUploadsFromModel(model));
        }

        /// <summary>
        /// Sets matching properties to null on the object passed in, not on a copy. Only the
        /// declared property type is checked, so a property typed object that holds a stream is
        /// kept.
        /// </summary>
        private object? RemoveUploadsFromModel(object? model)
        {
            foreach (var propertyInfo in model.GetType().GetProperties())
            {
                if (typeof(IFormFile).IsAssignableFrom(propertyInfo.PropertyType) || typeof(Stream).IsAssignableFrom(propertyInfo.PropertyType))
                {
                    propertyInfo.SetValue(model, null);
                }
            }
            return model;
        }
        
        /// <summary>
        /// Every address field, the sender included, can take values from messageVariables. Heading
        /// is not changed here, since the later pass over the whole document covers it.
        /// </summary>
        private void ReplacePlaceholders(EmailWorkflowFields workflow, Dictionary<string, string> messageVariables)
        {
            workflow.Subject = MailUtils.ReplacePlaceholders(workflow.Subject, messageVariables);
            workflow.Body = MailUtils.ReplacePlaceholders(workflow.Body, messageVariables);
            workflow.To = MailUtils.ReplacePlaceholders(workflow.To, messageVariables);
            workflow.ReplyTo = MailUtils.ReplacePlaceholders(workflow.ReplyTo, messageVariables);
            workflow.Cc = MailUtils.ReplacePlaceholders(workflow.Cc, messageVariables);
            workflow.Bcc = MailUtils.ReplacePlaceholders(workflow.Bcc, messageVariables);
            workflow.From = MailUtils.ReplacePlaceholders(workflow.From, messageVariables);
            workflow.FromName = MailUtils.ReplacePlaceholders(workflow.FromName, messageVariables);
        }

        /// <summary>
        /// A null, empty or whitespace path falls back to the configured template path; the result
        /// is the file text returned by FileHelperService.
        /// </summary>
        public virtual async Task<string> GetMailTemplateAsync(string? mailTemplatePath = null)
        {
            return string.IsNullOrWhiteSpace(mailTemplatePath) ? await _fileHelperService.GetFileContentAsync(_mailSettings.TemplatePath) : await _fileHelperService.GetFileContentAsync(mailTemplatePath);
        }
    }
}
