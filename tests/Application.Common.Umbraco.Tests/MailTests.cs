/*
 * Sends mail through the site's EmailService and checks what the SMTP sink receives. SentAsync
 * compares the sink's folder before and after an action and parses only the new files as
 * MimeMessage. LogRows counts the rows the service wrote to _EmailLog for a given subject. The
 * tests cover how recipients are split, attachment sources, the sender fallback, argument checks,
 * body wrapping, templates and workflows. All of them share the booted site of the Site
 * collection, so the folder comparison, not an empty folder, keeps each test's mail apart.
 */
using Application.Common.Models;
using Application.Common.Umbraco.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MimeKit;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Infrastructure.Scoping;

namespace Application.Common.Umbraco.Tests;

[Collection("Site")]
public class MailTests
{
    private readonly SiteFixture _site;

    public MailTests(SiteFixture site) => _site = site;

    /// <summary>
    /// Resolved from the site's container on every use. The test with its own SMTP settings builds
    /// a separate instance instead of using this one.
    /// </summary>
    private EmailService Email => _site.Services.GetRequiredService<EmailService>();

    /// <summary>
    /// The messages that reach the SMTP sink while the action runs.
    /// </summary>
    private async Task<List<MimeMessage>> SentAsync(Func<Task> send)
    {
        // The snapshot is taken before send runs, so mail left in the shared folder by earlier
        // tests is never returned.
        var before = Directory.GetFiles(_site.MailFolder).ToHashSet();
        await send();
        // New files are sorted by name before loading. Tests that index sent[0] and sent[1]
        // therefore rely on the sink naming its files in the order the messages arrive.
        return Directory.GetFiles(_site.MailFolder).Where(f => !before.Contains(f)).Order().Select(f => MimeMessage.Load(f)).ToList();
    }

    private int LogRows(string subject)
    {
        // autoComplete: true lets the scope close without an explicit Complete call. The query
        // only reads.
        using var scope = _site.Services.GetRequiredService<IScopeProvider>().CreateScope(autoComplete: true);
        return scope.Database.ExecuteScalar<int>("SELECT COUNT(*) FROM _EmailLog WHERE subject = @0", subject);
    }

    [Fact]
    public async Task SendEmailDeliversToEveryListedRecipientWithAttachmentsAndLogsIt()
    {
        var file = Path.Combine(_site.Root, "report.txt");
        await File.WriteAllTextAsync(file, "from a file");
        var stream = new MemoryStream("from a stream"u8.ToArray());
        // The stream is left at its end, yet the test expects its whole text in the attachment, so
        // the service must read it from the start.
        stream.Position = stream.Length;
        var part = new MimePart("text", "plain") { Content = new MimeContent(new MemoryStream("from a part"u8.ToArray())), FileName = "part.txt" };
        // missing.txt points at a file that was never written. The assertion below expects only
        // three attachments, so a missing file is dropped rather than failing the send.
        var attachments = new Dictionary<string, MailAttachmentSource>
        {
            ["file.txt"] = new FilePathSource { FilePath = file },
            ["stream.txt"] = new StreamSource { Stream = stream },
            ["part"] = new MimePartSource { MimePart = part },
            ["missing.txt"] = new FilePathSource { FilePath = Path.Combine(_site.Root, "missing.txt") }
        };

        // A null from with fromName Website must fall back to the configured address, as the From
        // assertion shows. The To list mixes ';' and ',' and ends with a separator, and cc holds
        // one invalid entry. Only well-formed addresses are kept, and empty pieces are ignored.
        var sent = await SentAsync(() => Email.SendEmailAsync(null, "Website", "ann@example.test; bob@example.test,", "Report",
            "<p>Hello</p>", cc: "not an address, cat@example.test", attachments: attachments));

        var message = Assert.Single(sent);
        Assert.Equal("\"Website\" <website@example.test>", message.From.ToString());
        Assert.Equal(new[] { "ann@example.test", "bob@example.test" }, message.To.Mailboxes.Select(m => m.Address));
        Assert.Equal("cat@example.test", Assert.Single(message.Cc.Mailboxes).Address);
        Assert.Equal(new[] { "from a file", "from a stream", "from a part" },
            message.Attachments.OfType<MimePart>().Select(p => new StreamReader(p.Content.Open()).ReadToEnd()));
        // Exactly one log row is written for the sent message, found here by its subject.
        Assert.Equal(1, LogRows("Report"));
    }

    [Fact]
    public async Task SendEmailThroughAServerWithoutCredentialsSkipsAuthentication()
    {
        var smtp = _site.Services.GetRequiredService<IOptions<GlobalSettings>>().Value.Smtp!;
        // Copies the site's From, Host, Port and socket options, but no user name or password.
        var settings = new GlobalSettings { Smtp = new SmtpSettings { From = smtp.From, Host = smtp.Host, Port = smtp.Port, SecureSocketOptions = smtp.SecureSocketOptions } };
        // ActivatorUtilities uses the IOptions<GlobalSettings> passed here ahead of the
        // container's registration. It resolves the service's other dependencies from the site.
        var email = ActivatorUtilities.CreateInstance<EmailService>(_site.Services, Options.Create(settings));

        // With no credentials, and with both from and fromName null, the message still arrives, so
        // sending does not need authentication.
        var sent = await SentAsync(() => email.SendEmailAsync(null, null, "ann@example.test", "Relay", "<p>Hi</p>"));

        Assert.Equal("Relay", Assert.Single(sent).Subject);
    }

    [Fact]
    public async Task SendEmailRejectsMissingFieldsAndSendsNothingWithoutAValidRecipient()
    {
        // A null from is accepted in other tests, but a whitespace one throws. A blank recipient,
        // an empty subject and a whitespace body throw as well, all as ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => Email.SendEmailAsync(" ", null, "ann@example.test", "S", "B"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => Email.SendEmailAsync(null, null, " ", "S", "B"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => Email.SendEmailAsync(null, null, "ann@example.test", "", "B"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => Email.SendEmailAsync(null, null, "ann@example.test", "S", " "));

        // Neither piece of the recipient list is an address. The call returns without throwing,
        // sends nothing and writes no log row.
        var sent = await SentAsync(() => Email.SendEmailAsync(null, null, "nobody; also nobody", "Nobody", "<p>B</p>"));
        Assert.Empty(sent);
        Assert.Equal(0, LogRows("Nobody"));
    }

    [Fact]
    public async Task OptimizeBodyHtmlWrapsOnlyABodyThatIsNotYetADocument()
    {
        // Both sends run inside one action, so the result holds two messages in sending order.
        var sent = await SentAsync(async () =>
        {
            await Email.SendEmailAsync(null, null, "ann@example.test", "A & B", "<p>Part</p>", optimizeBodyHtml: true);
            await Email.SendEmailAsync(null, null, "ann@example.test", "Whole", "<html><body>Whole</body></html>", optimizeBodyHtml: true);
        });

        // The fragment is wrapped in a full document whose title is the HTML-encoded subject, A
        // &amp; B.
        Assert.Contains("<title>A &amp; B</title>", sent[0].HtmlBody);
        Assert.Contains("<body><p>Part</p></body>", sent[0].HtmlBody);
        // A body that is already an html document is sent unchanged.
        Assert.Equal("<html><body>Whole</body></html>", sent[1].HtmlBody);
    }

    [Fact]
    public async Task TemplatedMailFillsTheTemplateWithAbsolutePathsAndInlineCss()
    {
        _site.SetRequest();
        var sent = await SentAsync(() => Email.SendEmailWithTemplateAsync(null, null, "ann@example.test", "Welcome",
            "<p>Your <a href=\"/account\">account</a></p>"));

        var html = Assert.Single(sent).HtmlBody;
        Assert.Contains("<title>Welcome</title>", html);
        // The regex accepts the colour with or without a space and a trailing semicolon, so either
        // form of the inlined style passes.
        Assert.Matches("<h1 style=\"color: ?#1b264f;?\">Welcome</h1>", html);
        Assert.Contains("src=\"https://site.test/images/logo.png\"", html);
        Assert.Contains("href=\"https://site.test/account\"", html);
    }

    [Fact]
    public async Task TemplatedMailReadsAGivenTemplatePathAndFailsWithoutATemplate()
    {
        var template = Path.Combine(_site.Root, "other-template.html");
        // {{MailHeading}} takes the subject, {{MailBody}} takes the body, and {{Greeting}} comes
        // from messageVariables.
        await File.WriteAllTextAsync(template, "<html><body><h2>{{MailHeading}}</h2><p>{{Greeting}}</p>{{MailBody}}</body></html>");

        var sent = await SentAsync(() => Email.SendEmailWithTemplateAsync(null, null, "ann@example.test", "Other", "<p>Body</p>",
            templatePath: template, messageVariables: new Dictionary<string, string> { ["Greeting"] = "Hi Ann" }));

        Assert.Contains("<h2>Other</h2><p>Hi Ann</p><p>Body</p>", Assert.Single(sent).HtmlBody);
        // Assert.ThrowsAsync<Exception> matches only the exact type, so a missing template must
        // raise a plain Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => Email.SendEmailWithTemplateAsync(null, null, "ann@example.test", "S", "B",
            templatePath: "~/Views/Mail/Missing.html"));
    }

    [Fact]
    public async Task WorkflowsSendOneMailEachWithPlaceholdersAndEmphasisedHeading()
    {
        // The first workflow takes its sender and recipient from placeholders. The second has
        // fixed addresses and a FromName.
        var workflows = new[]
        {
            new EmailWorkflowFields { From = "{{Site}}", To = "{{Email}}", Subject = "Thanks {{Name}}", Heading = "Hello [{{Name}}]", Body = "<p>We got it, {{Name}}.</p>" },
            new EmailWorkflowFields { From = "website@example.test", FromName = "Form", To = "office@example.test", Subject = "New form", Heading = "From [{{Name}}]", Body = "<p>{{Email}}</p>" }
        };
        var variables = new Dictionary<string, string> { ["Site"] = "website@example.test", ["Email"] = "ann@example.test", ["Name"] = "Ann" };

        var part = new MimePart("text", "plain") { Content = new MimeContent(new MemoryStream("from a part"u8.ToArray())), FileName = "part.txt" };
        // Both messages expect the same attachments, so each source must be readable once per
        // message. That includes the stream, which is not rewound here.
        var attachments = new Dictionary<string, MailAttachmentSource>
        {
            ["stream.txt"] = new StreamSource { Stream = new MemoryStream("from a stream"u8.ToArray()) },
            ["part"] = new MimePartSource { MimePart = part }
        };

        var sent = await SentAsync(() => Email.ProcessEmailWorkflowsAsync(variables, workflows, attachments: attachments, useDefaultTemplate: true));

        Assert.Equal(2, sent.Count);
        Assert.Equal(("ann@example.test", "Thanks Ann"), (sent[0].To.Mailboxes.Single().Address, sent[0].Subject));
        // The square brackets in the heading become an em element once {{Name}} is replaced.
        // useDefaultTemplate puts the heading into the default template's h1.
        Assert.Contains("Hello <em>Ann</em></h1>", sent[0].HtmlBody);
        Assert.Contains("<p>We got it, Ann.</p>", sent[0].HtmlBody);
        Assert.Equal(("office@example.test", "Form"), (sent[1].To.Mailboxes.Single().Address, sent[1].From.Mailboxes.Single().Name));
        Assert.Contains("<p>ann@example.test</p>", sent[1].HtmlBody);
        Assert.All(sent, m => Assert.Equal(new[] { "from a stream", "from a part" },
            m.Attachments.OfType<MimePart>().Select(p => new StreamReader(p.Content.Open()).ReadToEnd())));
        // This workflow sets neither From nor Heading, and the call throws ArgumentNullException
        // instead of sending.
        await Assert.ThrowsAsync<ArgumentNullException>(() => Email.ProcessEmailWorkflowsAsync(variables,
            new[] { new EmailWorkflowFields { To = "ann@example.test", Subject = "S", Body = "B" } }));
    }
}
