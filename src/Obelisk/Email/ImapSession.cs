/*
 * Serves one IMAP client connection over a TCP stream. HandleAsync sends the greeting, reads
 * command lines, turns each into an ImapCommand with Tokenize and dispatches it by name through
 * the _commands table to a handler that writes untagged and tagged replies. Handlers share session
 * state (login status, the account's mailbox id, the selected folder, read-only mode and the
 * UID-command flag), so LOGIN or AUTHENTICATE must come before folder commands, and SELECT or
 * EXAMINE before SEARCH, FETCH, STORE and COPY. For each such command the selected folder's
 * messages are reloaded and sorted by UID, so a message's sequence number is its position in that
 * list. FETCH rebuilds each message as MIME text with MimeKit, adding attachment content read from
 * attachment storage, and sends bodies as counted literals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Utils;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Services.Obelisk.Storage;

namespace TorroZo.Services.Obelisk.Email;

public class ImapSession
{
    private readonly TcpClient _tcpClient;
    private readonly IImapService _imapService;
    private readonly IAttachmentStorageService _attachmentStorage;
    private readonly MailServerOptions _options;
    private readonly ILogger _logger;
    private readonly bool _isSecure;
    private readonly Stream _stream;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly string _clientEndPoint;
    private readonly string _tagPrefix;
    /// <summary>
    /// Maps an upper-case command name to its handler; ParseCommand and ProcessUidAsync upper-case
    /// names before looking them up here.
    /// </summary>
    private readonly Dictionary<string, Func<ImapCommand, CancellationToken, Task>> _commands;
    /// <summary>
    /// Set only by a successful LOGIN or AUTHENTICATE and never cleared within the session.
    /// </summary>
    private bool _authenticated;
    private string? _currentUser;
    /// <summary>
    /// Id of the logged-in user's mailbox, filled at login and again by SELECT; CREATE, DELETE,
    /// RENAME, LIST, STATUS and APPEND refuse to run while it is null.
    /// </summary>
    private long? _currentMailboxId;
    /// <summary>
    /// Folder chosen by the last SELECT or EXAMINE; CLOSE clears it, and SEARCH, FETCH, STORE and
    /// COPY refuse to run without it.
    /// </summary>
    private long? _selectedFolderId;
    /// <summary>
    /// True after EXAMINE, false after SELECT; it only stops FETCH of BODY[...] from setting \Seen.
    /// </summary>
    private bool _readOnly;
    /// <summary>
    /// True only while a handler runs under a UID command, so message sets are read as UIDs and
    /// answers carry UIDs.
    /// </summary>
    private bool _useUid;

    public ImapSession(TcpClient tcpClient, IImapService imapService, IAttachmentStorageService attachmentStorage, MailServerOptions options, ILogger logger, bool isSecure)
    {
        _tcpClient = tcpClient;
        _imapService = imapService;
        _attachmentStorage = attachmentStorage;
        _options = options;
        _logger = logger;
        _isSecure = isSecure;
        // Reader and writer below share this one stream, and SendFetchAsync also writes literal
        // bytes to it directly.
        _stream = tcpClient.GetStream();
        _reader = new StreamReader(_stream, Encoding.Latin1); // one char per octet, so {n} literals read exactly n octets
        // AutoFlush keeps writer text from being buffered behind bytes that SendFetchAsync writes
        // straight to _stream.
        _writer = new StreamWriter(_stream) { AutoFlush = true, NewLine = "\r\n" };
        _clientEndPoint = tcpClient.Client.RemoteEndPoint?.ToString() ?? "unknown";
        // Eight hex characters taken from a new GUID.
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

    /// <summary>
    /// Runs until the client closes the stream (ReadLineAsync gives null), cancellation is seen
    /// after a line is read, or LOGOUT is processed. Any exception ends the session and is only
    /// logged.
    /// </summary>
    public async Task HandleAsync(CancellationToken cancellationToken)
    {
        try
        {
            await SendResponseAsync("*", "OK", "TorroZo IMAP server ready");

            string? line;
            while ((line = await _reader.ReadLineAsync()) != null && !cancellationToken.IsCancellationRequested)
            {
                var command = ParseCommand(line);
                // Lines that ParseCommand rejects get no reply at all.
                if (command != null)
                {
                    await ProcessCommandAsync(command, cancellationToken);
                    if (command.Name == "LOGOUT") break; // the server closes the connection after the tagged OK
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in IMAP session for {ClientEndPoint}", _clientEndPoint);
        }
    }

    /// <summary>
    /// Splits "tag rest" at the first space. A line with no space, such as a bare tag, yields null.
    /// The first token after the tag is upper-cased as the command name, and the rest stay as
    /// written, so "a1 login Bob pw" becomes tag a1, name LOGIN, arguments [Bob, pw].
    /// </summary>
    private ImapCommand? ParseCommand(string line)
    {
        var parts = line.Split(' ', 2);
        if (parts.Length < 2) return null;

        var tag = parts[0];
        var commandParts = Tokenize(parts[1]);
        var commandName = commandParts.FirstOrDefault()?.ToUpperInvariant() ?? string.Empty;
        var arguments = commandParts.Skip(1).ToArray();

        return new ImapCommand(tag, commandName, arguments);
    }

    /// <summary>
    /// Unknown names get BAD. An exception from a handler is logged and answered with BAD "Internal
    /// error" under the same tag, so the session keeps reading commands.
    /// </summary>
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
        // Only what this session handles: clients use every extension advertised
        var capabilities = new List<string>
        {
            "IMAP4rev1"
        };

        // AUTH=PLAIN is listed only when the configured IMAP options require authentication. LOGIN
        // is handled either way.
        if (_options.Imap.RequireAuthentication)
        {
            capabilities.Add("AUTH=PLAIN");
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

    /// <summary>
    /// Supports only the PLAIN mechanism. After a "+" continuation, the next line must be base64 of
    /// "authzid NUL user NUL password" (the SASL PLAIN layout), so parts[1] and parts[2] are the
    /// user and password. Any other mechanism, a closed stream, fewer than three parts or rejected
    /// credentials all end in NO.
    /// </summary>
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
                        // The account's mailbox id is resolved right after login, because the
                        // folder commands check it rather than _authenticated alone.
                        _currentMailboxId = await GetMailboxIdAsync(cancellationToken);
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

        // Tokenize has already removed quotes, so LOGIN "a b" "p w" arrives here as a b and p w.
        var username = command.Arguments[0];
        var password = command.Arguments[1];

        if (await _imapService.AuthenticateUserAsync(username, password, cancellationToken))
        {
            _authenticated = true;
            _currentUser = username;
            _currentMailboxId = await GetMailboxIdAsync(cancellationToken);
            await SendResponseAsync(command.Tag, "OK", "LOGIN completed");
        }
        else
        {
            await SendResponseAsync(command.Tag, "NO", "LOGIN failed");
        }
    }

    /// <summary>
    /// Shared by SELECT and EXAMINE; command.Name tells them apart. The account mailbox is looked
    /// up again from the user, then the folder is looked up by name within it. A missing folder
    /// leaves _selectedFolderId null, so a failed SELECT also drops any earlier selection.
    /// </summary>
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

        _currentMailboxId = long.Parse(mailbox.Id.ToString());
        var folder = await _imapService.GetFolderAsync(_currentMailboxId.Value, mailboxName, cancellationToken);
        _selectedFolderId = folder == null ? null : long.Parse(folder.Id.ToString());
        // Set before the folder check, so a failed EXAMINE still leaves the session read-only for
        // a later selection.
        _readOnly = command.Name == "EXAMINE";
        if (_selectedFolderId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "Mailbox not found");
            return;
        }

        var messageCount = await _imapService.GetMessageCountAsync(_selectedFolderId.Value, cancellationToken);
        var messages = await GetSelectedMessagesAsync(cancellationToken);
        // FindIndex gives -1 when every message has \Seen, so firstUnseen is 0 and the UNSEEN line
        // is skipped. If the third message is the first unseen one, the index is 2 and the answer
        // says UNSEEN 3.
        var firstUnseen = messages.FindIndex(m => !GetFlags(m).Contains(EmailFlags.Seen)) + 1;

        await SendResponseAsync("*", "FLAGS", "(\\Answered \\Flagged \\Deleted \\Seen \\Draft)");
        await SendResponseAsync("*", "OK", "[PERMANENTFLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft \\*)]");
        await SendResponseAsync("*", $"{messageCount}", "EXISTS");
        await SendResponseAsync("*", "0", "RECENT");
        if (firstUnseen > 0)
        {
            await SendResponseAsync("*", "OK", $"[UNSEEN {firstUnseen}] First unseen message");
        }
        // UIDVALIDITY is fixed at 1, and RECENT above is always 0.
        await SendResponseAsync("*", "OK", "[UIDVALIDITY 1] UID validity status");
        // Messages are sorted by UID, so the last one holds the highest UID. With UIDs 4, 9 and
        // 12, UIDNEXT is 13; an empty folder gives 1.
        await SendResponseAsync("*", "OK", $"[UIDNEXT {(messages.Count == 0 ? 1 : Uid(messages[^1]) + 1)}] Predicted next UID");
        await SendResponseAsync(command.Tag, "OK", command.Name == "EXAMINE" ? "[READ-ONLY] EXAMINE completed" : "[READ-WRITE] SELECT completed");
    }

    private async Task ProcessExamineAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await ProcessSelectAsync(command, cancellationToken);
    }

    /// <summary>
    /// Creates a folder with the given name under the logged-in account's mailbox, with null passed
    /// in the parent slot.
    /// </summary>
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
        
        // The service call's result is not checked, so CREATE answers OK once the call returns
        // without throwing.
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
        
        if (_currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "No mailbox selected");
            return;
        }

        // Get folder by name and delete
        var folder = await _imapService.GetFolderAsync(_currentMailboxId!.Value, mailboxName, cancellationToken);
        if (folder != null)
        {
            var deleted = await _imapService.DeleteFolderAsync(long.Parse(folder.Id.ToString()), cancellationToken);
            // DELETE refused is sent when the service returns false for a folder that does exist.
            await SendResponseAsync(command.Tag, deleted ? "OK" : "NO", deleted ? "DELETE completed" : "DELETE refused");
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
        
        if (_currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "No mailbox selected");
            return;
        }

        // Get folder by old name and rename
        var folder = await _imapService.GetFolderAsync(_currentMailboxId!.Value, oldName, cancellationToken);
        if (folder != null)
        {
            var renamed = await _imapService.RenameFolderAsync(long.Parse(folder.Id.ToString()), newName, cancellationToken);
            await SendResponseAsync(command.Tag, renamed ? "OK" : "NO", renamed ? "RENAME completed" : "RENAME failed");
        }
        else
        {
            await SendResponseAsync(command.Tag, "NO", "Mailbox not found");
        }
    }

    /// <summary>
    /// Subscriptions are not stored; SUBSCRIBE and UNSUBSCRIBE both just answer OK.
    /// </summary>
    private async Task ProcessSubscribeAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync(command.Tag, "OK", "SUBSCRIBE completed");
    }

    private async Task ProcessUnsubscribeAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync(command.Tag, "OK", "UNSUBSCRIBE completed");
    }

    /// <summary>
    /// Shared by LIST and LSUB; untagged lines repeat command.Name, so LSUB answers with LSUB lines
    /// over the same folders. Every folder is reported with no attributes and "/" as its delimiter.
    /// </summary>
    private async Task ProcessListAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated");
            return;
        }

        // Reference and pattern: "*" matches anything, "%" anything but the "/" delimiter; an empty pattern asks for the delimiter
        var pattern = string.Concat(command.Arguments.Take(2));
        // An empty second argument, tokenized from "", is the request for the hierarchy delimiter.
        // A missing second argument gives null, not "", and takes the normal path.
        if (command.Arguments.ElementAtOrDefault(1) == string.Empty)
        {
            await SendResponseAsync("*", command.Name, "(\\Noselect) \"/\" \"\"");
            await SendResponseAsync(command.Tag, "OK", $"{command.Name} completed");
            return;
        }

        // Regex.Escape turns * into \*, which is then widened to .*, while % (not escaped) becomes
        // [^/]*. Everything else matches literally and case-insensitively, and the anchors require
        // the whole path to match.
        var matcher = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("%", "[^/]*") + "$", RegexOptions.IgnoreCase);
        if (_currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "No mailbox selected");
            return;
        }
        var mailboxes = await _imapService.GetFoldersAsync(_currentMailboxId!.Value, cancellationToken);
        
        foreach (var mailbox in mailboxes.Where(m => matcher.IsMatch(m.Path)))
        {
            await SendResponseAsync("*", command.Name, $"() \"/\" {Quote(mailbox.Path)}");
        }

        await SendResponseAsync(command.Tag, "OK", $"{command.Name} completed");
    }

    private async Task ProcessLsubAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await ProcessListAsync(command, cancellationToken);
    }

    /// <summary>
    /// Looks up the folder by name in the account mailbox and answers MESSAGES and UNSEEN counts
    /// from the service. The status items listed in the second argument are required to be present
    /// but are not read.
    /// </summary>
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
        if (_currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "No mailbox selected");
            return;
        }
        var folder = await _imapService.GetFolderAsync(_currentMailboxId!.Value, mailboxName, cancellationToken);
        if (folder == null)
        {
            await SendResponseAsync(command.Tag, "NO", "Mailbox not found");
            return;
        }

        var messageCount = await _imapService.GetMessageCountAsync(long.Parse(folder.Id.ToString()), cancellationToken);
        var unreadCount = await _imapService.GetUnreadCountAsync(long.Parse(folder.Id.ToString()), cancellationToken);

        // The name is echoed as the client sent it (after quote trimming), wrapped in quotes
        // without escaping.
        await SendResponseAsync("*", "STATUS", $"\"{mailboxName}\" (MESSAGES {messageCount} UNSEEN {unreadCount})");
        await SendResponseAsync(command.Tag, "OK", "STATUS completed");
    }

    private async Task ProcessAppendAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        // APPEND mailbox [(flags)] [date] {size}: the message follows as a literal after the "+" continuation
        var literal = command.Arguments.LastOrDefault() ?? string.Empty;
        // The literal size is read from the last argument, so "{310}" gives 310. A non-brace or
        // non-numeric last argument, or fewer than two arguments, is answered with BAD before
        // anything is read from the stream.
        if (command.Arguments.Length < 2 || !literal.StartsWith('{') || !int.TryParse(literal.Trim('{', '}'), out var size))
        {
            await SendResponseAsync(command.Tag, "BAD", "APPEND requires mailbox name and message literal");
            return;
        }

        if (_currentMailboxId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "No mailbox selected");
            return;
        }
        // The folder name is used exactly as tokenized, without the quote trimming the other
        // handlers apply.
        var folder = await _imapService.GetFolderAsync(_currentMailboxId!.Value, command.Arguments[0], cancellationToken);
        if (folder == null)
        {
            // TRYCREATE tells the client it may CREATE the folder and retry.
            await SendResponseAsync(command.Tag, "NO", "[TRYCREATE] Mailbox not found");
            return;
        }
        // Flags come from the first parenthesised argument after the name, so "(\Seen \Draft)"
        // becomes [\Seen, \Draft]. With no list the flags are empty.
        var flags = command.Arguments.Skip(1).FirstOrDefault(a => a.StartsWith('('))?.Trim('(', ')').Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];

        await SendResponseAsync("+", "Ready", "for literal data");
        // Latin1 decoding maps each octet to one char, so reading size chars consumes exactly the
        // literal's octets; GetBytes with Latin1 below restores them unchanged.
        var message = new char[size];
        await _reader.ReadBlockAsync(message, 0, size);
        // Consumes the rest of the APPEND line, normally just the CRLF after the literal, so the
        // next loop read starts at a new command.
        await _reader.ReadLineAsync();

        var appended = await _imapService.AppendMessageAsync(_currentMailboxId.Value, long.Parse(folder.Id.ToString()), Encoding.Latin1.GetBytes(message), flags, cancellationToken);
        await SendResponseAsync(command.Tag, appended ? "OK" : "NO", appended ? "APPEND completed" : "APPEND failed");
    }

    private async Task ProcessCheckAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        await SendResponseAsync(command.Tag, "OK", "CHECK completed");
    }

    /// <summary>
    /// Only clears the selection; messages marked \Deleted are not expunged here.
    /// </summary>
    private async Task ProcessCloseAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        _selectedFolderId = null;
        await SendResponseAsync(command.Tag, "OK", "CLOSE completed");
    }

    /// <summary>
    /// Takes a snapshot of the folder, expunges through the service, then reports each vanished
    /// message by its old sequence number. Walking from the end keeps those numbers valid, because
    /// each EXPUNGE response shifts only later messages down. With UIDs 10, 11 and 12, where 10 and
    /// 12 are removed, the answers are "* 3 EXPUNGE" and then "* 1 EXPUNGE". With no folder
    /// selected it just answers OK.
    /// </summary>
    private async Task ProcessExpungeAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (_selectedFolderId.HasValue)
        {
            var messages = await GetSelectedMessagesAsync(cancellationToken);
            await _imapService.ExpungeMessagesAsync(_selectedFolderId.Value, cancellationToken);
            var remaining = (await GetSelectedMessagesAsync(cancellationToken)).Select(Uid).ToHashSet();
            for (var i = messages.Count - 1; i >= 0; i--)
            {
                if (!remaining.Contains(Uid(messages[i])))
                {
                    await SendResponseAsync("*", $"{i + 1}", "EXPUNGE");
                }
            }
        }
        await SendResponseAsync(command.Tag, "OK", "EXPUNGE completed");
    }

    private async Task ProcessSearchAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated || _selectedFolderId == null)
        {
            await SendResponseAsync(command.Tag, "NO", "Not authenticated or no mailbox selected");
            return;
        }

        // Criteria are ANDed (UID takes a UID set); the answer gives sequence numbers, or UIDs for UID SEARCH
        var messages = await GetSelectedMessagesAsync(cancellationToken);
        // Each key narrows the set with a lazy Where, so all criteria apply together when
        // found.ToList() runs below.
        IEnumerable<EmailMessage> found = messages;
        for (var i = 0; i < command.Arguments.Length; i++)
        {
            switch (command.Arguments[i].ToUpperInvariant())
            {
                case "ALL":
                    break;
                case "CHARSET":
                    // Skips the charset name; matching ignores it.
                    i++;
                    break;
                case "SEEN":
                    found = found.Where(m => GetFlags(m).Contains(EmailFlags.Seen));
                    break;
                case "UNSEEN":
                    found = found.Where(m => !GetFlags(m).Contains(EmailFlags.Seen));
                    break;
                case "DELETED":
                    found = found.Where(m => GetFlags(m).Contains(EmailFlags.Deleted));
                    break;
                case "SUBJECT":
                    // SUBJECT, FROM, UID and TEXT take the next argument as their value, which ++i
                    // consumes. A key given without a value runs past the argument array and ends
                    // in the Internal error reply.
                    var subject = command.Arguments[++i];
                    found = found.Where(m => m.Subject.Contains(subject, StringComparison.OrdinalIgnoreCase));
                    break;
                case "FROM":
                    var from = command.Arguments[++i];
                    found = found.Where(m => $"{m.FromName} {m.FromAddress}".Contains(from, StringComparison.OrdinalIgnoreCase));
                    break;
                case "UID":
                    // Here the set is always read as UIDs, whether or not the command came through
                    // UID, because byUid is passed as true.
                    var named = ParseMessageSet(command.Arguments[++i], messages, true).Select(x => x.Message).ToList();
                    found = found.Where(named.Contains);
                    break;
                case "TEXT":
                    // The service runs the text search for the whole folder right away; only
                    // messages whose UID is in its result survive.
                    var textIds = (await _imapService.SearchMessagesAsync(_selectedFolderId.Value, command.Arguments[++i], cancellationToken)).Select(Uid).ToHashSet();
                    found = found.Where(m => textIds.Contains(Uid(m)));
                    break;
                default:
                    await SendResponseAsync(command.Tag, "BAD", $"Unsupported search key {command.Arguments[i]}");
                    return;
            }
        }
        // A plain SEARCH answers with each hit's 1-based position in the UID-sorted list; UID
        // SEARCH answers with UIDs. With no hits the line is "* SEARCH " with nothing after it.
        var messageIds = string.Join(" ", found.ToList().Select(m => _useUid ? Uid(m) : messages.IndexOf(m) + 1));
        
        await SendResponseAsync("*", "SEARCH", messageIds);
        await SendResponseAsync(command.Tag, "OK", "SEARCH completed");
    }

    private async Task ProcessFetchAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated || _selectedFolderId == null)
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

        // One item or a parenthesised list; the macros ALL/FAST/FULL stand for their items; UID FETCH always answers the UID
        var items = (dataItems.StartsWith('(') ? Tokenize(dataItems[1..^1]) : new List<string> { dataItems })
            .SelectMany(item => item.ToUpperInvariant() switch
            {
                "ALL" or "FULL" => new[] { "FLAGS", "INTERNALDATE", "RFC822.SIZE", "ENVELOPE" },
                "FAST" => new[] { "FLAGS", "INTERNALDATE", "RFC822.SIZE" },
                _ => new[] { item }
            }).ToList();
        // UID is added at the front only when the client did not ask for it, so it is never listed
        // twice.
        if (_useUid && !items.Contains("UID", StringComparer.OrdinalIgnoreCase))
        {
            items.Insert(0, "UID");
        }

        // BODY[...] (not BODY.PEEK[...]) sets \Seen, but not in a folder opened with EXAMINE; a message whose flags change
        // that way gets its FLAGS in the answer
        var setsSeen = !_readOnly && items.Any(item => item.StartsWith("BODY[", StringComparison.OrdinalIgnoreCase));
        // Each message is fetched with the sequence number from its position in the freshly loaded
        // folder, whether the set named sequence numbers or UIDs.
        foreach (var (sequence, message) in ParseMessageSet(messageSet, await GetSelectedMessagesAsync(cancellationToken), _useUid))
        {
            if (setsSeen && !GetFlags(message).Contains(EmailFlags.Seen))
            {
                // The flag is stored first, then set on the in-memory copy, so the FETCH line
                // built from that copy reports \Seen. FLAGS is appended to the items only when the
                // client did not ask for it.
                await _imapService.MarkAsReadAsync(Uid(message), true, cancellationToken);
                message.IsRead = true;
                await SendFetchAsync(sequence, message, items.Contains("FLAGS", StringComparer.OrdinalIgnoreCase) ? items : items.Append("FLAGS").ToList());
                continue;
            }
            await SendFetchAsync(sequence, message, items);
        }

        await SendResponseAsync(command.Tag, "OK", "FETCH completed");
    }

    private async Task ProcessStoreAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated || _selectedFolderId == null)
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
        var dataItemName = command.Arguments[1].ToUpperInvariant();
        var dataItemValue = string.Join(" ", command.Arguments.Skip(2));

        // FLAGS replaces, +FLAGS adds, -FLAGS removes \Seen and \Deleted; without .SILENT the new flags are sent back
        if (dataItemName.TrimStart('+', '-').StartsWith("FLAGS"))
        {
            // 'F' stands for a plain FLAGS replace, '+' for add and '-' for remove.
            var mode = dataItemName[0];
            var seen = dataItemValue.Contains(EmailFlags.Seen, StringComparison.OrdinalIgnoreCase);
            var deleted = dataItemValue.Contains(EmailFlags.Deleted, StringComparison.OrdinalIgnoreCase);
            foreach (var (sequence, message) in ParseMessageSet(messageSet, await GetSelectedMessagesAsync(cancellationToken), _useUid))
            {
                var messageId = Uid(message);
                // A replace sets both flags to whether they are named. "FLAGS (\Seen)" marks the
                // message read and not deleted. "+FLAGS (\Seen)" only marks it read, and "-FLAGS
                // (\Deleted)" only clears deletion. Other flag names in the value have no effect.
                if (seen || mode == 'F')
                {
                    await _imapService.MarkAsReadAsync(messageId, mode != '-' && seen, cancellationToken);
                }
                if (deleted || mode == 'F')
                {
                    await _imapService.MarkAsDeletedAsync(messageId, mode != '-' && deleted, cancellationToken);
                }
                // Reloads the message by its UID so the untagged FETCH reports the flags as the
                // service now holds them. If the reload returns null, nothing is sent for that
                // message.
                var updated = await _imapService.GetMessageAsync(_currentMailboxId!.Value, messageId.ToString(), cancellationToken);
                if (!dataItemName.EndsWith(".SILENT") && updated != null)
                {
                    await SendFetchAsync(sequence, updated, _useUid ? new List<string> { "UID", "FLAGS" } : new List<string> { "FLAGS" });
                }
            }
        }

        await SendResponseAsync(command.Tag, "OK", "STORE completed");
    }

    private async Task ProcessCopyAsync(ImapCommand command, CancellationToken cancellationToken)
    {
        if (!_authenticated || _selectedFolderId == null)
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

        // The destination is looked up in the account mailbox by name. A missing folder stops the
        // command before any message is copied.
        var destMailbox = await _imapService.GetFolderAsync(_currentMailboxId!.Value, destinationMailbox, cancellationToken);
        if (destMailbox == null)
        {
            await SendResponseAsync(command.Tag, "NO", "[TRYCREATE] Mailbox not found");
            return;
        }

        foreach (var (_, sourceMessage) in ParseMessageSet(messageSet, await GetSelectedMessagesAsync(cancellationToken), _useUid))
        {
            // Copies one message per service call, in sequence order. Nothing is rolled back if a
            // later copy throws.
            await _imapService.CopyMessageAsync(Uid(sourceMessage), long.Parse(destMailbox.Id.ToString()), cancellationToken);
        }

        await SendResponseAsync(command.Tag, "OK", "COPY completed");
    }

    /// <summary>
    /// Re-dispatches "UID FETCH ...", "UID STORE ..." and so on to the named handler under the same
    /// tag. _useUid is on for that call and reset in finally, so it never leaks into the next
    /// command even when the handler throws. Any known command name is accepted here.
    /// </summary>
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
            _useUid = true;
            try
            {
                await handler(uidCommandObj, cancellationToken);
            }
            finally
            {
                _useUid = false;
            }
        }
        else
        {
            await SendResponseAsync(command.Tag, "BAD", "Unknown UID command");
        }
    }

    /// <summary>
    /// Returns null when the service finds no mailbox for the current user.
    /// </summary>
    private async Task<long?> GetMailboxIdAsync(CancellationToken cancellationToken)
    {
        var mailbox = await _imapService.GetMailboxByEmailAsync(_currentUser!, cancellationToken);
        return mailbox == null ? null : long.Parse(mailbox.Id.ToString());
    }

    /// <summary>The selected folder's messages in UID order: message i has sequence number i + 1</summary>
    private async Task<List<EmailMessage>> GetSelectedMessagesAsync(CancellationToken cancellationToken) =>
        (await _imapService.GetMessagesAsync(_selectedFolderId!.Value, 0, int.MaxValue, cancellationToken)).OrderBy(Uid).ToList();

    /// <summary>
    /// A message's UID is its Id read as a number.
    /// </summary>
    private static long Uid(EmailMessage message) => long.Parse(message.Id.ToString());

    /// <summary>
    /// Combines stored flags whose Value is true with the IsRead and IsDeleted fields, so a message
    /// with IsRead set but no \Seen entry still reports \Seen, and a flag present in both places
    /// appears once.
    /// </summary>
    private static List<string> GetFlags(EmailMessage message)
    {
        var flags = (message.Flags ?? new List<EmailFlag>()).Where(f => f.Value).Select(f => f.Name).ToList();
        if (message.IsRead && !flags.Contains(EmailFlags.Seen)) flags.Add(EmailFlags.Seen);
        if (message.IsDeleted && !flags.Contains(EmailFlags.Deleted)) flags.Add(EmailFlags.Deleted);
        return flags;
    }

    /// <summary>
    /// The messages a set such as "1", "1,3", "2:4" or "1:*" names, by sequence number or, in UID commands, by UID
    /// ("*" is the last one)
    /// </summary>
    private static IEnumerable<(int Sequence, EmailMessage Message)> ParseMessageSet(string messageSet, List<EmailMessage> messages, bool byUid)
    {
        // keys[i] is the number the set refers to for the message at index i: its UID in UID
        // commands, otherwise i + 1.
        var keys = messages.Select((m, i) => byUid ? Uid(m) : i + 1).ToList();
        var selected = new SortedSet<int>();
        foreach (var range in messageSet.Split(','))
        {
            // "*" becomes the highest key, or 0 in an empty folder. A single number gives one
            // bound used as both ends. A non-numeric bound makes long.Parse throw, which ends in
            // the Internal error reply.
            var bounds = range.Split(':').Select(b => b == "*" ? keys.LastOrDefault() : long.Parse(b)).ToArray();
            // Reversed ranges are accepted, so "4:2" means 2:4. With UIDs [5, 7, 9], "6:*" becomes
            // 6..9 and picks indexes 1 and 2, which are sequences 2 and 3. Numbers that name no
            // message are skipped.
            var (low, high) = (Math.Min(bounds[0], bounds[^1]), Math.Max(bounds[0], bounds[^1]));
            selected.UnionWith(Enumerable.Range(0, keys.Count).Where(i => keys[i] >= low && keys[i] <= high));
        }
        // The SortedSet merges overlapping ranges such as "1,1:2" and yields messages in ascending
        // sequence order.
        return selected.Select(i => (i + 1, messages[i]));
    }

    /// <summary>
    /// Builds one FETCH response for a message. The raw MIME text is built only when a BODY or
    /// RFC822 item needs it. Plain items are written inline; message text is sent as {n} literals.
    /// </summary>
    private async Task SendFetchAsync(int sequence, EmailMessage message, List<string> items)
    {
        var raw = items.Any(i => i.StartsWith("BODY", StringComparison.OrdinalIgnoreCase) || i.StartsWith("RFC822", StringComparison.OrdinalIgnoreCase))
            ? await BuildRawMessageAsync(message)
            : [];
        // headerLength counts through the blank line that ends the header block, so the header
        // slices keep that empty line and the text slices begin at the body.
        var headerLength = raw.AsSpan().IndexOf("\r\n\r\n"u8) + 4;
        var parts = new List<(string Text, byte[]? Literal)>();
        foreach (var item in items)
        {
            var name = item.ToUpperInvariant();
            // Matches BODY[section] and BODY.PEEK[section] on the upper-cased name; the answer
            // below names both as BODY[section].
            var section = Regex.Match(name, @"^(?:BODY|BODY\.PEEK)\[(.*)\]$");
            switch (name)
            {
                case "UID":
                    parts.Add(($"UID {Uid(message)}", null));
                    break;
                case "FLAGS":
                    parts.Add(($"FLAGS ({string.Join(" ", GetFlags(message))})", null));
                    break;
                case "INTERNALDATE":
                    // The stored date is formatted as UTC with a fixed +0000 zone and invariant
                    // month names.
                    parts.Add(($"INTERNALDATE \"{message.Date.ToString("dd-MMM-yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture)}\"", null));
                    break;
                case "RFC822.SIZE":
                    parts.Add(($"RFC822.SIZE {raw.Length}", null));
                    break;
                case "BODYSTRUCTURE":
                    parts.Add(($"BODYSTRUCTURE {BodyStructure(MimeMessage.Load(new MemoryStream(raw)).Body)}", null));
                    break;
                case "ENVELOPE":
                    var date = DateUtils.FormatDate(new DateTimeOffset(DateTime.SpecifyKind(message.Date, DateTimeKind.Utc)));
                    var from = AddressList(message.FromAddress, message.FromName);
                    // The same address list is used for from, sender and reply-to, and bcc is NIL.
                    // Each field goes through Quote, so missing values become NIL.
                    parts.Add(($"ENVELOPE ({Quote(date)} {Quote(message.Subject)} {from} {from} {from} {AddressList(message.ToAddresses)} {AddressList(message.CcAddresses)} NIL {Quote(message.InReplyTo)} {Quote(AngleBrackets(message.MessageId))})", null));
                    break;
                case "RFC822":
                    parts.Add(("RFC822", raw));
                    break;
                case "RFC822.HEADER":
                    parts.Add(("RFC822.HEADER", raw[..headerLength]));
                    break;
                case "RFC822.TEXT":
                    parts.Add(("RFC822.TEXT", raw[headerLength..]));
                    break;
                default:
                    if (section.Success)
                    {
                        var spec = section.Groups[1].Value;
                        // The section text is copied from the item as the client wrote it.
                        // Sections that are not recognised return an empty literal instead of an
                        // error.
                        parts.Add(($"BODY[{item[(item.IndexOf('[') + 1)..^1]}]", spec switch
                        {
                            "" => raw,
                            "HEADER" => raw[..headerLength],
                            "TEXT" => raw[headerLength..],
                            _ when spec.StartsWith("HEADER.FIELDS") => Encoding.UTF8.GetBytes(FilterHeaders(Encoding.UTF8.GetString(raw[..headerLength]), spec)),
                            _ when Regex.IsMatch(spec, @"^\d+(\.\d+)*(\.MIME)?$") => PartContent(MimeMessage.Load(new MemoryStream(raw)).Body, spec),
                            _ => Array.Empty<byte>()
                        }));
                    }
                    break;
            }
        }

        await _writer.WriteAsync($"* {sequence} FETCH (");
        for (var i = 0; i < parts.Count; i++)
        {
            await _writer.WriteAsync((i > 0 ? " " : string.Empty) + parts[i].Text);
            // A literal is announced as {n} and CRLF, and then its bytes go straight to the
            // stream. The writer's AutoFlush has already pushed the preceding text out, so the
            // order on the wire is kept.
            if (parts[i].Literal is { } literal)
            {
                await _writer.WriteAsync($" {{{literal.Length}}}\r\n");
                await _stream.WriteAsync(literal);
            }
        }
        await _writer.WriteLineAsync(")");
    }

    /// <summary>
    /// The message as RFC 822 text: its stored header block (or one made of its fields) and a body of its text and
    /// HTML parts and its attachments, their content read from the attachment storage
    /// </summary>
    private async Task<byte[]> BuildRawMessageAsync(EmailMessage message)
    {
        // Stored headers are used when present. Otherwise a minimal block is built from the
        // message fields, with ';' in the recipient list turned into ','.
        var headers = string.IsNullOrEmpty(message.Headers)
            ? $"From: {message.FromAddress}\r\nTo: {message.ToAddresses.Replace(';', ',')}\r\nSubject: {message.Subject}\r\n" +
              $"Date: {DateUtils.FormatDate(new DateTimeOffset(DateTime.SpecifyKind(message.Date, DateTimeKind.Utc)))}\r\nMessage-ID: {AngleBrackets(message.MessageId)}\r\n"
            : message.Headers;
        // TrimEnd and the added blank line make the bytes parse as a header-only message, whose
        // body is then replaced below.
        var mime = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(headers.TrimEnd() + "\r\n\r\n")));
        var body = new BodyBuilder { TextBody = message.BodyText, HtmlBody = message.BodyHtml };
        foreach (var attachment in message.Attachments.Where(a => a.S3Key != null))
        {
            // A null result from storage is replaced by an empty stream, so the attachment is
            // still listed with empty content.
            await using var stored = await _attachmentStorage.GetAttachmentAsync(attachment.S3Key!) ?? Stream.Null;
            using var content = new MemoryStream();
            await stored.CopyToAsync(content);
            body.Attachments.Add(attachment.FileName, content.ToArray(), ContentType.Parse(attachment.ContentType));
        }
        mime.Body = body.ToMessageBody();
        using var stream = new MemoryStream();
        // Written with CRLF line endings, as IMAP literals and RFC822.SIZE expect.
        mime.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The body structure of a MIME entity as sent: a part's type, subtype, parameters, id, description, encoding and
    /// size in octets (and lines, for text); a multipart's parts followed by its subtype
    /// </summary>
    private static string BodyStructure(MimeEntity entity)
    {
        // A multipart lists its parts' structures back to back with no separator, then its
        // subtype.
        if (entity is Multipart multipart)
            return $"({string.Concat(multipart.Select(BodyStructure))} {Quote(multipart.ContentType.MediaSubtype)})";
        // Anything that is not a Multipart is cast to MimePart here.
        var part = (MimePart)entity;
        using var content = new MemoryStream();
        part.Content?.WriteTo(content);
        var type = part.ContentType;
        var parameters = type.Parameters.Count == 0 ? "NIL" : $"({string.Join(" ", type.Parameters.Select(p => $"{Quote(p.Name)} {Quote(p.Value)}"))})";
        // Only text parts get a line count, which is the number of LF octets in the content as
        // written.
        var lines = type.MediaType.Equals("text", StringComparison.OrdinalIgnoreCase) ? $" {content.ToArray().Count(b => b == '\n')}" : string.Empty;
        return $"({Quote(type.MediaType)} {Quote(type.MediaSubtype)} {parameters} {Quote(part.ContentId)} {Quote(part.ContentDescription)} " +
               $"{Quote(part.Headers[HeaderId.ContentTransferEncoding]?.Trim() ?? "7bit")} {content.Length}{lines})";
    }

    /// <summary>
    /// A numbered part as it is encoded in the message (RFC 3501): 1 is the body of a single-part message, n the nth part
    /// of a multipart, and dots go deeper (into an attached message's body too); "n.MIME" is the part's header instead
    /// </summary>
    private static byte[] PartContent(MimeEntity? entity, string spec)
    {
        // Parses the dotted numbers, dropping a trailing MIME. For example, "2.1" on a multipart
        // root takes part 2; if that is an attached message, its body is entered and its first
        // part taken. "1" on a single-part message is the whole body.
        var numbers = spec.Split('.').Where(s => s != "MIME").Select(int.Parse).ToList();
        for (var i = 0; i < numbers.Count; i++)
        {
            // Past the first level, a non-multipart is entered only when it is an attached message
            // part. Any other entity becomes null and ends the walk.
            if (i > 0 && entity is not Multipart) entity = (entity as MessagePart)?.Message?.Body;
            entity = entity is Multipart multipart ? multipart.ElementAtOrDefault(numbers[i] - 1) : numbers[i] == 1 ? entity : null;
        }
        // A number out of range, or a path that cannot go deeper, returns an empty literal.
        if (entity == null) return [];
        using var stream = new MemoryStream();
        var options = new FormatOptions { NewLineFormat = NewLineFormat.Dos };
        // The MIME form writes only the part's headers; otherwise the content is written without
        // its headers, because contentOnly is true.
        if (spec.EndsWith(".MIME")) entity.Headers.WriteTo(options, stream);
        else entity.WriteTo(options, stream, true);
        return stream.ToArray();
    }

    /// <summary>The header lines named (HEADER.FIELDS) or not named (HEADER.FIELDS.NOT) in the section's list</summary>
    private static string FilterHeaders(string headers, string spec)
    {
        var names = spec[(spec.IndexOf('(') + 1)..spec.LastIndexOf(')')].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var keep = false;
        var result = new StringBuilder();
        foreach (var line in headers.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            // Lines starting with a space or tab continue the previous header, so they keep that
            // header's decision.
            if (line[0] != ' ' && line[0] != '\t')
            {
                // The match result is XORed with the NOT check, which flips the choice for
                // HEADER.FIELDS.NOT.
                keep = names.Contains(line.Split(':')[0].Trim(), StringComparer.OrdinalIgnoreCase) != spec.StartsWith("HEADER.FIELDS.NOT");
            }
            if (keep) result.Append(line).Append("\r\n");
        }
        // Ends with an empty line, so the result has the form of a complete header block even when
        // nothing was kept.
        return result.Append("\r\n").ToString();
    }

    /// <summary>
    /// Reads a ';' or ','-separated list into IMAP address structures of (name NIL local-part
    /// domain). The given name fills in for addresses that have none. An unparsable or empty list
    /// gives NIL.
    /// </summary>
    private static string AddressList(string? addresses, string? name = null) =>
        InternetAddressList.TryParse((addresses ?? string.Empty).Replace(';', ','), out var list) && list.Mailboxes.Any()
            ? "(" + string.Concat(list.Mailboxes.Select(a => $"({Quote(string.IsNullOrEmpty(a.Name) ? name : a.Name)} NIL {Quote(a.LocalPart)} {Quote(a.Domain)})")) + ")"
            : "NIL";

    /// <summary>
    /// Wraps a message id in angle brackets unless it already starts with '&lt;'.
    /// </summary>
    private static string AngleBrackets(string messageId) => messageId.StartsWith('<') ? messageId : $"<{messageId}>";

    /// <summary>
    /// Produces an IMAP quoted string: backslashes and quotes are escaped, CR and LF are dropped so
    /// the value stays on one line, and null becomes NIL.
    /// </summary>
    private static string Quote(string? text) =>
        text == null ? "NIL" : "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"";

    /// <summary>
    /// Splits a command line at spaces outside quotes, parentheses and brackets; a quoted string at the top level
    /// becomes its unquoted text ("" an empty argument), a list or section stays one argument as written
    /// </summary>
    internal static List<string> Tokenize(string line)
    {
        // Example: LOGIN "a b" pw gives [LOGIN, a b, pw]. FETCH 1 (FLAGS BODY[HEADER]) gives
        // [FETCH, 1, (FLAGS BODY[HEADER])].
        var tokens = new List<string>();
        var token = new StringBuilder();
        var depth = 0;
        var inQuotes = false;
        // Remembers that the token had quotes, so a "" argument still produces an empty token.
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                inQuotes = !inQuotes;
                quoted = true;
                // Inside a list or section, quotes and escapes are kept as written, so the list
                // can be tokenized again later, as FETCH does.
                if (depth > 0) token.Append(c);
                continue;
            }
            if (inQuotes)
            {
                // A backslash in quotes takes the next character literally: "a\"b" gives a"b.
                if (c == '\\' && i + 1 < line.Length)
                {
                    if (depth > 0) token.Append(c);
                    c = line[++i];
                }
                token.Append(c);
                continue;
            }
            if (c == ' ' && depth == 0)
            {
                if (token.Length > 0 || quoted) tokens.Add(token.ToString());
                token.Clear();
                quoted = false;
                continue;
            }
            if (c == '(' || c == '[') depth++;
            else if ((c == ')' || c == ']') && depth > 0) depth--;
            token.Append(c);
        }
        if (token.Length > 0 || quoted) tokens.Add(token.ToString());
        return tokens;
    }

    /// <summary>
    /// Writes one CRLF-terminated line: tag, status and message, with any extra strings appended
    /// and separated by spaces. Each line is also logged at debug level.
    /// </summary>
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

/// <summary>
/// Holds one parsed command: the client's tag, the upper-cased command name, and the tokenized
/// arguments with top-level quotes removed.
/// </summary>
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
