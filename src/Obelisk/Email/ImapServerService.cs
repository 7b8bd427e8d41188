/*
 * Runs an IMAP listener as a hosted background service. When MailServerOptions enables it,
 * ExecuteAsync binds two TCP listeners on IPAddress.Any, one on Imap.Port and one on
 * Imap.SecurePort, and runs an accept loop for each. Every accepted client gets its own task,
 * which opens a dependency-injection scope, builds an ImapSession over the socket and closes the
 * socket when the session ends. The listeners are kept in fields so StopAsync can stop them, which
 * ends the accept loops, before the base class cancels the stopping token and waits for
 * ExecuteAsync.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Services.Obelisk.Storage;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Obelisk.Email;

public class ImapServerService : BackgroundService {
    private readonly MailServerOptions _options;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ImapServerService> _logger;
    /// <summary>
    /// Set in ExecuteAsync and stopped in StopAsync; still null when IMAP is disabled, which is why
    /// StopAsync uses null-conditional calls.
    /// </summary>
    private TcpListener _tcpListener;
    private TcpListener _secureTcpListener;

    public ImapServerService(
        IOptions<MailServerOptions> options,
        IServiceProvider serviceProvider,
        ILogger<ImapServerService> logger)
    {
        _options = options.Value;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        if (!_options.Imap.Enabled) {
            _logger.LogInformation("IMAP server is disabled");
            return;
        }

        _logger.LogInformation("Starting IMAP server on ports {Port}, {SecurePort}",
            _options.Imap.Port, _options.Imap.SecurePort);

        // Each port is bound on its own, so a port that cannot be bound leaves the other one serving
        var accepting = new List<Task>();
        try {
            // Start IMAP server on main port
            _tcpListener = new TcpListener(IPAddress.Any, _options.Imap.Port);
            _tcpListener.Start();
            _logger.LogInformation("IMAP server listening on port {Port}", _options.Imap.Port);
            accepting.Add(AcceptConnectionsAsync(_tcpListener, false, stoppingToken));
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error starting IMAP server on port {Port}", _options.Imap.Port);
        }

        // Runs even when the first bind failed. If both fail, accepting is empty, Task.WhenAll
        // completes at once and ExecuteAsync returns with no listener running.
        try {
            // Start the "secure" port: it speaks the same plain protocol (no TLS)
            _secureTcpListener = new TcpListener(IPAddress.Any, _options.Imap.SecurePort);
            _secureTcpListener.Start();
            _logger.LogInformation("IMAPS server listening on port {SecurePort}", _options.Imap.SecurePort);
            accepting.Add(AcceptConnectionsAsync(_secureTcpListener, true, stoppingToken));
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error starting IMAP server on port {SecurePort}", _options.Imap.SecurePort);
        }

        // Accept connections on the bound ports
        await Task.WhenAll(accepting);
    }

    private async Task AcceptConnectionsAsync(TcpListener listener, bool isSecure,
        CancellationToken stoppingToken) {
        // The token is checked only between accepts, and a pending accept ends when StopAsync
        // stops the listener. ObjectDisposedException leaves the loop, while any other exception
        // is logged and the loop checks the token again.
        while (!stoppingToken.IsCancellationRequested) {
            try {
                // The client is not awaited here, so one slow session never delays the next
                // accept; the session task owns the TcpClient and closes it.
                var tcpClient = await listener.AcceptTcpClientAsync();

                // Handle client connection in background task
                _ = Task.Run(() => HandleClientAsync(tcpClient, isSecure, stoppingToken), stoppingToken);
            }
            catch (ObjectDisposedException) {
                // Listener was disposed, exit gracefully
                break;
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Error accepting IMAP connection");
            }
        }
    }

    private async Task HandleClientAsync(TcpClient tcpClient, bool isSecure, CancellationToken stoppingToken) {
        var clientEndPoint = tcpClient.Client.RemoteEndPoint?.ToString() ?? "unknown";
        _logger.LogInformation("New IMAP connection from {ClientEndPoint} (Secure: {IsSecure})",
            clientEndPoint, isSecure);

        try {
            // A new scope per connection gives each session its own scoped IImapService and
            // IAttachmentStorageService. They are disposed when the try block ends, before the
            // socket is closed in finally.
            using var scope = _serviceProvider.CreateScope();
            var imapService = scope.ServiceProvider.GetRequiredService<IImapService>();

            var attachmentStorage = scope.ServiceProvider.GetRequiredService<IAttachmentStorageService>();

            var imapSession = new ImapSession(tcpClient, imapService, attachmentStorage, _options, _logger, isSecure);
            await imapSession.HandleAsync(stoppingToken);
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error handling IMAP client {ClientEndPoint}", clientEndPoint);
        }
        finally {
            // Closing is wrapped separately so that a failure while closing is only logged as a
            // warning and cannot escape the background task.
            try {
                tcpClient.Close();
            }
            catch (Exception ex) {
                _logger.LogWarning(ex, "Error closing IMAP client connection");
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken) {
        _logger.LogInformation("Stopping IMAP server");

        // Stopping the listeners first breaks any pending AcceptTcpClientAsync, which is not given
        // the token; base.StopAsync then cancels stoppingToken and waits for ExecuteAsync.
        _tcpListener?.Stop();
        _secureTcpListener?.Stop();

        await base.StopAsync(cancellationToken);
    }
}
