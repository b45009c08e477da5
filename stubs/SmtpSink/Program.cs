// Stand-in for a real mail server: an SMTP sink on a loopback port that accepts AUTH PLAIN and
// LOGIN without TLS and writes every message it receives to a folder as an .eml file.
// Usage: dotnet run --project stubs/SmtpSink -- [port] [folder]   (defaults: 2525 and ./mail)
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

var port = args.Length > 0 ? int.Parse(args[0]) : 2525;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "mail");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
var server = SmtpSink.Start(port, folder, stop.Token);
Console.WriteLine($"SMTP sink listening on 127.0.0.1:{port}, writing messages to {folder}");
await server;

public static class SmtpSink
{
    /// <summary>
    /// Listens on 127.0.0.1 at the port until the token is cancelled.
    /// </summary>
    public static Task Start(int port, string folder, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint
                .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                .AllowUnsecureAuthentication(true)
                .AuthenticationRequired(false))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new EmlFolderStore(folder));
        // Any user name and password are accepted: the sink only collects what a site sends.
        services.Add(new DelegatingUserAuthenticator((_, _) => true));
        return new SmtpServer.SmtpServer(options, services).StartAsync(cancellationToken);
    }

    private class EmlFolderStore : MessageStore
    {
        private readonly string _folder;

        public EmlFolderStore(string folder) => _folder = folder;

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var path = Path.Combine(_folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml");
            await using var file = File.Create(path);
            foreach (var segment in buffer)
            {
                await file.WriteAsync(segment, cancellationToken);
            }
            Console.WriteLine($"Stored {path}");
            return SmtpResponse.Ok;
        }
    }
}
