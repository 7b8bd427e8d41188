using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.Email;

public class ImapSession
{
    private readonly TcpClient _tcpClient;
    private readonly IImapService _imapService;
    private readonly MailServerOptions _options;
    private readonly ILogger _logger;
    private readonly bool _isSecure;
    private readonly Stream _stream;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly string _clientEndPoint;
    private readonly string _tagPrefix;
    private readonly Dictionary<string, Func<ImapCommand, CancellationToken, Task>> _commands;
    private bool _authenticated;
    private string? _currentUser;
    private long? _currentMailboxId;

    public ImapSession(TcpClient tcpClient, IImapService imapService, MailServerOptions options, ILogger logger, bool isSecure)
    {
        _tcpClient = tcpClient;
        _imapService = imapService;
        _options = options;
        _logger = logger;
        _isSecure = isSecure;
        _stream = tcpClient.GetStream();
        _reader = new StreamReader(_stream);
        _writer = new StreamWriter(_stream) { AutoFlush = true };
        _clientEndPoint = tcpClient.Client.RemoteEndPoint?.ToString() ?? "unknown";
        _tagPrefix = Guid.NewGuid().ToString("N")[..8];
        _commands = new Dictionary<string, Func<ImapCommand, CancellationToken, Task>>();
        InitializeCommands();
    }

    private void InitializeCommands()
    {
        _commands["CAPABILITY"] = ProcessCapabilityAsync;
        _commands["NOOP"] = ProcessNoopAsync;
        _commands["LOGOUT"] = ProcessLogoutAsync;
        _commands["AUTHENTICATE"] = ProcessAuthenticateAsync;
        _commands["LOGIN"] = ProcessLoginAsync;
        _commands["SELECT"] = ProcessSelectAsync;
        _commands["EXAMINE"] = ProcessExamineAsync;
        _commands["CREATE"] = ProcessCreateAsync;
        _commands["DELETE"] = ProcessDeleteAsync;
        _commands["RENAME"] = ProcessRenameAsync;
        _commands["SUBSCRIBE"] = ProcessSubscribeAsync;
        _commands["UNSUBSCRIBE"] = ProcessUnsubscribeAsync;
        _commands["LIST"] = ProcessListAsync;
        _commands["LSUB"] = ProcessLsubAsync;
        _commands["STATUS"] = ProcessStatusAsync;
        _commands["APPEND"] = ProcessAppendAsync;
        _commands["CHECK"] = ProcessCheckAsync;
        _commands["CLOSE"] = ProcessCloseAsync;
        _commands["EXPUNGE"] = ProcessExpungeAsync;
        _commands["SEARCH"] = ProcessSearchAsync;
        _commands["FETCH"] = ProcessFetchAsync;
        _commands["STORE"] = ProcessStoreAsync;
        _commands["COPY"] = ProcessCopyAsync;
        _commands["UID"] = ProcessUidAsync;
    }

    public async Task HandleAsync(CancellationToken cancellationToken)
    {
        try
        {
            await SendResponseAsync("*", "OK", "TorroZo IMAP server ready");

            string? line;
            while ((line = await _reader.ReadLineAsync()) != null && !cancellationToken.IsCancellationRequested)
            {
                var command = ParseCommand(line);
                if (command != null)
                {
                    await ProcessCommandAsync(command, cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in IMAP session for {ClientEndPoint}", _clientEndPoint);
        }
    }

    private ImapCommand? ParseCommand(string line)
    {
        var parts = line.Split(' ', 2);
        if (parts.Length < 2) return null;

        var tag = parts[0];
        var commandParts = parts[1].Split(' ');
        var commandName = commandParts[0].ToUpperInvariant();
        var arguments = commandParts.Skip(1).ToArray();

        return new ImapCommand(tag, commandName, arguments);
    }

    private async Task ProcessCommandAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        try
        {
            if (_commands.TryGetValue(command.Name, out var handler))
            {
                await handler(command, cancellationToken);
            }
            else
            {
                await SendResponseAsync(command.Tag, "BAD", "Unknown command");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing IMAP command {CommandName}", command.Name);
            await SendResponseAsync(command.Tag, "BAD", "Internal error");
        }
    }

    private async Task ProcessCapabilityAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        var capabilities = new List<string>
        {
            "IMAP4rev1",
            "UNSELECT",
            "IDLE",
            "NAMESPACE",
            "QUOTA",
            "ID",
            "XLIST",
            "CHILDREN",
            "X-GM-EXT-1",
            "UIDPLUS",
            "CONDSTORE",
            "ESEARCH",
            "SEARCHRES",
            "SORT",
            "THREAD=ORDEREDSUBJECT",
            "THREAD=REFERENCES",
            "MULTIAPPEND",
            "URL-PARTIAL",
            "CATENATE",
            "URLAUTH",
            "BINARY",
            "MOVE",
            "SPECIAL-USE",
            "CREATE-SPECIAL-USE"
        };

        if (_options.Imap.EnableTls && !_isSecure)
        {
            capabilities.Add("STARTTLS");
        }

        if (_options.Imap.RequireAuthentication)
        {
            capabilities.Add("AUTH=PLAIN");
            capabilities.Add("AUTH=LOGIN");
        }

        var capabilityString = string.Join(" ", capabilities);
        await SendResponseAsync("*", "CAPABILITY", capabilityString);
        await SendResponseAsync(command.Tag, "OK", "Capability completed");
    }

    private async Task ProcessNoopAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync(command.Tag, "OK", "NOOP completed");
    }

    private async Task ProcessLogoutAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync("*", "BYE", "TorroZo IMAP server logging out");
        await SendResponseAsync(command.Tag, "OK", "LOGOUT completed");
    }

    private async Task ProcessAuthenticateAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (command.Arguments.Length < 1)
        {
            await SendResponseAsync(command.Tag, "BAD", "AUTHENTICATE requires mechanism");
            return;
        }

        var mechanism = command.Arguments[0].ToUpperInvariant();
        
        if (mechanism == "PLAIN")
        {
            await SendResponseAsync("+", "", "Please provide credentials");
            
            var response = await _reader.ReadLineAsync();
            if (response != null)
            {
                var credentials = System.Convert.FromBase64String(response);
                var authString = Encoding.UTF8.GetString(credentials);
                var parts = authString.Split('\0');
                
                if (parts.Length >= 3)
                {
                    var username = parts[1];
                    var password = parts[2];
                    
                    if (await _imapService.AuthenticateUserAsync(username, password, cancellationToken))
                    {
                        _authenticated = true;
                        _currentUser = username;
                        await SendResponseAsync(command.Tag, "OK", "Authentication successful");
                        return;
                    }
                }
            }
        }

        await SendResponseAsync(command.Tag, "NO", "Authentication failed");
    }

    private async Task ProcessLoginAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (command.Arguments.Length < 2)
        {
            await SendResponseAsync(command.Tag, "BAD", "LOGIN requires username and password");
            return;
        }

        var username = command.Arguments[0];
        var password = command.Arguments[1];

        if (await _imapService.AuthenticateUserAsync(username, password, cancellationToken))
        {
            _authenticated = true;
            _currentUser = username;
            await SendResponseAsync(command.Tag, "OK", "LOGIN completed");
        }
        else
        {
            await SendResponseAsync(command.Tag, "NO", "LOGIN failed");
        }
    }

    private async Task ProcessSelectAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated");
            return;
        }

        if (command.Arguments.Length < 1)
        {
            await SendResponseAsync(command.Tag, "BAD", "SELECT requires mailbox name");
            return;
        }

        var mailboxName = command.Arguments[0].Trim('"');
        var mailbox = await _imapService.GetMailboxByEmailAsync(_currentUser!, cancellationToken);
        
        if (mailbox == null)
        {
            await SendResponseAsync(command.Tag, "NO", "Mailbox not found");
            return;
        }

        _currentMailboxId = null;
        var messageCount = await _imapService.GetMessageCountAsync(0, cancellationToken);
        var unreadCount = await _imapService.GetUnreadCountAsync(0, cancellationToken);

        await SendResponseAsync("*", "FLAGS", "(\\Answered \\Flagged \\Deleted \\Seen \\Draft)");
        await SendResponseAsync("*", "OK", "[PERMANENTFLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft \\*)]");
        await SendResponseAsync("*", $"{messageCount}", "EXISTS");
        await SendResponseAsync("*", $"{unreadCount}", "RECENT");
        await SendResponseAsync("*", "OK", "[UIDVALIDITY 1] UID validity status");
        await SendResponseAsync("*", "OK", "[UIDNEXT 1] Predicted next UID");
        await SendResponseAsync(command.Tag, "OK", "[READ-WRITE] SELECT completed");
    }

    private async Task ProcessExamineAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await ProcessSelectAsync(command, cancellationToken);
    }

    private async Task ProcessCreateAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated");
            return;
        }

        if (command.Arguments.Length < 1)
        {
            await SendResponseAsync(command.Tag, "BAD", "CREATE requires mailbox name");
            return;
        }

        var mailboxName = command.Arguments[0].Trim('"');
        if (_currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "No mailbox selected");
            return;
        }
        
        await _imapService.CreateFolderAsync(_currentMailboxId.Value, mailboxName, null, cancellationToken);
        await SendResponseAsync(command.Tag, "OK", "CREATE completed");
    }

    private async Task ProcessDeleteAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated");
            return;
        }

        if (command.Arguments.Length < 1)
        {
            await SendResponseAsync(command.Tag, "BAD", "DELETE requires mailbox name");
            return;
        }

        var mailboxName = command.Arguments[0].Trim('"');
        
        // Get folder by name and delete
        var folder = await _imapService.GetFolderAsync(_currentMailboxId!.Value, mailboxName, cancellationToken);
        if (folder != null)
        {
            await _imapService.DeleteFolderAsync(long.Parse(folder.Id.ToString()), cancellationToken);
            await SendResponseAsync(command.Tag, "OK", "DELETE completed");
        }
        else
        {
            await SendResponseAsync(command.Tag, "NO", "Mailbox not found");
        }
    }

    private async Task ProcessRenameAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated");
            return;
        }

        if (command.Arguments.Length < 2)
        {
            await SendResponseAsync(command.Tag, "BAD", "RENAME requires old and new mailbox names");
            return;
        }

        var oldName = command.Arguments[0].Trim('"');
        var newName = command.Arguments[1].Trim('"');
        
        // Get folder by old name and rename
        var folder = await _imapService.GetFolderAsync(_currentMailboxId!.Value, oldName, cancellationToken);
        if (folder != null)
        {
            await _imapService.RenameFolderAsync(long.Parse(folder.Id.ToString()), newName, cancellationToken);
            await SendResponseAsync(command.Tag, "OK", "RENAME completed");
        }
        else
        {
            await SendResponseAsync(command.Tag, "NO", "Mailbox not found");
        }
    }

    private async Task ProcessSubscribeAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync(command.Tag, "OK", "SUBSCRIBE completed");
    }

    private async Task ProcessUnsubscribeAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync(command.Tag, "OK", "UNSUBSCRIBE completed");
    }

    private async Task ProcessListAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated");
            return;
        }

        var mailboxes = await _imapService.GetFoldersAsync(_currentMailboxId!.Value, cancellationToken);
        
        foreach (var mailbox in mailboxes)
        {
            await SendResponseAsync("*", "LIST", $"() \"/\" \"{mailbox.Name}\"");
        }

        await SendResponseAsync(command.Tag, "OK", "LIST completed");
    }

    private async Task ProcessLsubAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await ProcessListAsync(command, cancellationToken);
    }

    private async Task ProcessStatusAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated");
            return;
        }

        if (command.Arguments.Length < 2)
        {
            await SendResponseAsync(command.Tag, "BAD", "STATUS requires mailbox name and status items");
            return;
        }

        var mailboxName = command.Arguments[0].Trim('"');
        var messageCount = await _imapService.GetMessageCountAsync(_currentMailboxId!.Value, cancellationToken);
        var unreadCount = await _imapService.GetUnreadCountAsync(_currentMailboxId!.Value, cancellationToken);

        await SendResponseAsync("*", "STATUS", $"\"{mailboxName}\" (MESSAGES {messageCount} UNSEEN {unreadCount})");
        await SendResponseAsync(command.Tag, "OK", "STATUS completed");
    }

    private async Task ProcessAppendAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync(command.Tag, "OK", "APPEND completed");
    }

    private async Task ProcessCheckAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync(command.Tag, "OK", "CHECK completed");
    }

    private async Task ProcessCloseAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        _currentMailboxId = null;
        await SendResponseAsync(command.Tag, "OK", "CLOSE completed");
    }

    private async Task ProcessExpungeAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (_currentMailboxId.HasValue)
        {
            await _imapService.ExpungeMessagesAsync(_currentMailboxId.Value, cancellationToken);
        }
        await SendResponseAsync(command.Tag, "OK", "EXPUNGE completed");
    }

    private async Task ProcessSearchAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated || _currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated or no mailbox selected");
            return;
        }

        var searchCriteria = string.Join(" ", command.Arguments);
        var messages = await _imapService.SearchMessagesAsync(_currentMailboxId.Value, searchCriteria, cancellationToken);
        var messageIds = string.Join(" ", messages.Select(m => m.Id));
        
        await SendResponseAsync("*", "SEARCH", messageIds);
        await SendResponseAsync(command.Tag, "OK", "SEARCH completed");
    }

    private async Task ProcessFetchAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated || _currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated or no mailbox selected");
            return;
        }

        if (command.Arguments.Length < 2)
        {
            await SendResponseAsync(command.Tag, "BAD", "FETCH requires message set and data items");
            return;
        }

        var messageSet = command.Arguments[0];
        var dataItems = command.Arguments[1];

        if (int.TryParse(messageSet, out var messageId))
        {
            var message = await _imapService.GetMessageAsync(_currentMailboxId!.Value, messageId.ToString(), cancellationToken);
            if (message != null)
            {
                await SendResponseAsync("*", $"{messageId}", "FETCH", $"(UID {messageId} FLAGS (\\Seen) INTERNALDATE \"{message.Date:dd-MMM-yyyy HH:mm:ss +0000}\" RFC822.SIZE {message.Size} ENVELOPE (\"{message.Date:dd-MMM-yyyy HH:mm:ss +0000}\" \"{message.Subject}\" ((\"\" NIL \"{message.FromAddress}\" \"{message.FromAddress}\")) ((\"\" NIL \"{message.FromAddress}\" \"{message.FromAddress}\")) ((\"\" NIL \"{message.FromAddress}\" \"{message.FromAddress}\")) ((\"\" NIL \"{message.FromAddress}\" \"{message.FromAddress}\")) NIL NIL NIL \"{message.MessageId}\") BODYSTRUCTURE (\"text\" \"plain\" (\"charset\" \"utf-8\") NIL NIL \"7bit\" {message.Body.Length} NIL NIL NIL))");
            }
        }

        await SendResponseAsync(command.Tag, "OK", "FETCH completed");
    }

    private async Task ProcessStoreAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated || _currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated or no mailbox selected");
            return;
        }

        if (command.Arguments.Length < 3)
        {
            await SendResponseAsync(command.Tag, "BAD", "STORE requires message set, data item name, and value");
            return;
        }

        var messageSet = command.Arguments[0];
        var dataItemName = command.Arguments[1];
        var dataItemValue = command.Arguments[2];

        if (int.TryParse(messageSet, out var messageId) && dataItemName.ToUpperInvariant() == "FLAGS"
            && await _imapService.GetMessageAsync(_currentMailboxId.Value, messageId.ToString(), cancellationToken) != null)
        {
            if (dataItemValue.Contains("\\Seen"))
            {
                await _imapService.MarkAsReadAsync(messageId, true, cancellationToken);
            }
            else if (dataItemValue.Contains("\\Deleted"))
            {
                await _imapService.MarkAsDeletedAsync(messageId, true, cancellationToken);
            }
        }

        await SendResponseAsync(command.Tag, "OK", "STORE completed");
    }

    private async Task ProcessCopyAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated || _currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated or no mailbox selected");
            return;
        }

        if (command.Arguments.Length < 2)
        {
            await SendResponseAsync(command.Tag, "BAD", "COPY requires message set and mailbox name");
            return;
        }

        var messageSet = command.Arguments[0];
        var destinationMailbox = command.Arguments[1].Trim('"');

        if (int.TryParse(messageSet, out var messageId))
        {
            var sourceMessage = await _imapService.GetMessageAsync(_currentMailboxId!.Value, messageId.ToString(), cancellationToken);
            var destMailbox = await _imapService.GetFolderAsync(_currentMailboxId!.Value, destinationMailbox, cancellationToken);
            if (sourceMessage != null && destMailbox != null)
            {
                await _imapService.CopyMessageAsync(messageId, long.Parse(destMailbox.Id.ToString()), cancellationToken);
            }
        }

        await SendResponseAsync(command.Tag, "OK", "COPY completed");
    }

    private async Task ProcessUidAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (command.Arguments.Length == 0)
        {
            await SendResponseAsync(command.Tag, "BAD", "UID requires command");
            return;
        }

        var uidCommand = command.Arguments[0].ToUpperInvariant();
        var uidCommandObj = new ImapCommand(command.Tag, uidCommand, command.Arguments.Skip(1).ToArray());
        
        if (_commands.TryGetValue(uidCommand, out var handler))
        {
            await handler(uidCommandObj, cancellationToken);
        }
        else
        {
            await SendResponseAsync(command.Tag, "BAD", "Unknown UID command");
        }
    }

    private async Task SendResponseAsync(string tag, string status, string message, params string[] additional)
    {
        var response = $"{tag} {status} {message}";
        if (additional.Length > 0)
        {
            response += " " + string.Join(" ", additional);
        }

        await _writer.WriteLineAsync(response);
        _logger.LogDebug("IMAP Response: {Response}", response);
    }
}

public class ImapCommand
{
    public string Tag { get; }
    public string Name { get; }
    public string[] Arguments { get; }

    public ImapCommand(string tag, string name, string[] arguments)
    {
        Tag = tag;
        Name = name;
        Arguments = arguments;
    }
}
