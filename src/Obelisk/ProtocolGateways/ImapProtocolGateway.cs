/*
 * Turns raw IMAP command lines into yes/no outcomes, canned reply text and mailbox data, without
 * keeping any per-connection state between calls. ProcessImapCommandAsync checks a per-client-IP
 * rate limit, tokenizes the line and dispatches on the upper-cased first token to one handler per
 * verb; only the LOGIN handler calls the IMAP service to check credentials. GetImapResponseAsync
 * works on its own: it maps a verb to fixed reply text and relabels the A001 tag with the client's
 * tag. The lookup methods go from an active user by username, to that user's active mailbox by
 * address, to its non-deleted messages, and return empty results on any miss or exception.
 */
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Infrastructure;
using TorroZo.Data.Repositories;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Obelisk.Email;

namespace TorroZo.Services.Obelisk.ProtocolGateways;

/// <summary>
/// Implementation of IMAP protocol gateway with stateless pull-based operations
/// </summary>
public class ImapProtocolGateway : IImapProtocolGateway
{
    /// <summary>
    /// Database access used by the three lookup methods to build their MongoQuery chains over
    /// MailUser, Mailbox and EmailMessage collections.
    /// </summary>
    private readonly DbCentre _dbCentre;
    /// <summary>
    /// Receives the credential checks that LOGIN, AuthenticateAsync and AuthenticateImapUserAsync
    /// all funnel into.
    /// </summary>
    private readonly IImapService _imapService;
    /// <summary>
    /// Shared rate-limit store queried once per command line before any parsing or dispatch
    /// happens.
    /// </summary>
    private readonly IDistributedRateLimitService _rateLimitService;
    /// <summary>
    /// Snapshot of the mail server settings; only the Imap rate-limit maximum and window are read
    /// from it.
    /// </summary>
    private readonly MailServerOptions _options;
    private readonly ILogger<ImapProtocolGateway> _logger;

    public ImapProtocolGateway(
        DbCentre dbCentre,
        IImapService imapService,
        IDistributedRateLimitService rateLimitService,
        IOptions<MailServerOptions> options,
        ILogger<ImapProtocolGateway> logger)
    {
        _dbCentre = dbCentre;
        _imapService = imapService;
        _rateLimitService = rateLimitService;
        // IOptions.Value is read once here, so every later rate-limit check uses the settings as
        // they were when this gateway was constructed.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns true when the line passes the rate limit, has at least one token, and the matching
    /// handler accepts its arguments; rate limiting, empty input, unknown verbs and any thrown
    /// exception all give false.
    /// </summary>
    public async Task<bool> ProcessImapCommandAsync(string command, string clientIp, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the first word is logged, so the arguments of LOGIN never reach this log line;
            // a null command logs as null here but then throws at the Trim below, and the catch
            // turns that into false.
            _logger.LogDebug("Processing IMAP command: {Command} from {ClientIp}", command?.Trim().Split(' ')[0], clientIp);

            // Check rate limiting
            if (await IsRateLimitedAsync(clientIp, cancellationToken))
            {
                // The rate check comes before tokenizing, so even malformed lines count against
                // the client's allowance.
                _logger.LogWarning("Rate limit exceeded for IMAP client {ClientIp}", clientIp);
                return false;
            }

            // Parse IMAP command: arguments as the IMAP session reads them (quoted strings unquoted, lists kept whole)
            var parts = ImapSession.Tokenize(command.Trim()).ToArray();
            // A line holding only whitespace yields no tokens and is refused without reaching any
            // handler.
            if (parts.Length == 0)
                return false;

            // Upper-casing with the invariant culture makes "noop", "Noop" and "NOOP" all select
            // the same handler regardless of server locale.
            var cmd = parts[0].ToUpperInvariant();

            // Dispatch uses the first token as the verb, so a tagged line such as "a1 NOOP" finds
            // no match on "A1" and falls to the unknown-command handler, which returns false.
            return cmd switch
            {
                "CAPABILITY" => await ProcessCapabilityCommandAsync(parts, clientIp, cancellationToken),
                "NOOP" => await ProcessNoopCommandAsync(parts, clientIp, cancellationToken),
                "LOGOUT" => await ProcessLogoutCommandAsync(parts, clientIp, cancellationToken),
                "AUTHENTICATE" => await ProcessAuthenticateCommandAsync(parts, clientIp, cancellationToken),
                "LOGIN" => await ProcessLoginCommandAsync(parts, clientIp, cancellationToken),
                "SELECT" => await ProcessSelectCommandAsync(parts, clientIp, cancellationToken),
                "EXAMINE" => await ProcessExamineCommandAsync(parts, clientIp, cancellationToken),
                "CREATE" => await ProcessCreateCommandAsync(parts, clientIp, cancellationToken),
                "DELETE" => await ProcessDeleteCommandAsync(parts, clientIp, cancellationToken),
                "RENAME" => await ProcessRenameCommandAsync(parts, clientIp, cancellationToken),
                "SUBSCRIBE" => await ProcessSubscribeCommandAsync(parts, clientIp, cancellationToken),
                "UNSUBSCRIBE" => await ProcessUnsubscribeCommandAsync(parts, clientIp, cancellationToken),
                "LIST" => await ProcessListCommandAsync(parts, clientIp, cancellationToken),
                "LSUB" => await ProcessLsubCommandAsync(parts, clientIp, cancellationToken),
                "STATUS" => await ProcessStatusCommandAsync(parts, clientIp, cancellationToken),
                "APPEND" => await ProcessAppendCommandAsync(parts, clientIp, cancellationToken),
                "CHECK" => await ProcessCheckCommandAsync(parts, clientIp, cancellationToken),
                "CLOSE" => await ProcessCloseCommandAsync(parts, clientIp, cancellationToken),
                "EXPUNGE" => await ProcessExpungeCommandAsync(parts, clientIp, cancellationToken),
                "SEARCH" => await ProcessSearchCommandAsync(parts, clientIp, cancellationToken),
                "FETCH" => await ProcessFetchCommandAsync(parts, clientIp, cancellationToken),
                "STORE" => await ProcessStoreCommandAsync(parts, clientIp, cancellationToken),
                "COPY" => await ProcessCopyCommandAsync(parts, clientIp, cancellationToken),
                "UID" => await ProcessUidCommandAsync(parts, clientIp, cancellationToken),
                _ => await ProcessUnknownCommandAsync(command, clientIp, cancellationToken)
            };
        }
        catch (Exception ex)
        {
            // Any exception from tokenizing, rate limiting or a handler ends here and is reported
            // to the caller only as false.
            _logger.LogError(ex, "Error processing IMAP command: {Command} from {ClientIp}", command?.Trim().Split(' ')[0], clientIp);
            return false;
        }
    }

    /// <summary>
    /// Builds reply text from the verb alone; arguments are split off but never change the reply,
    /// and every reply is a fixed string with CRLF between response lines.
    /// </summary>
    public async Task<string> GetImapResponseAsync(string command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Unlike the tokenizer used for dispatch, this plain space split keeps quotes and
            // breaks quoted arguments at their spaces, which is harmless because only the first
            // token is inspected.
            var parts = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "* BAD Command unrecognized";

            var cmd = parts[0].ToUpperInvariant();

            // Trace of the tag case: "a1 NOOP" misses every verb, recurses on "NOOP", gets "A001
            // OK NOOP completed" and becomes "a1 OK NOOP completed"; untagged "* " lines are
            // untouched because only "A001 " is replaced, and "a1 FOO" recurses to a single token
            // and returns "* BAD Command unrecognized" unchanged.
            return cmd switch
            {
                "CAPABILITY" => "* CAPABILITY IMAP4rev1 AUTH=PLAIN AUTH=LOGIN STARTTLS\r\nA001 OK CAPABILITY completed",
                "NOOP" => "A001 OK NOOP completed",
                "LOGOUT" => "* BYE IMAP4rev1 Server logging out\r\nA001 OK LOGOUT completed",
                "AUTHENTICATE" => "+ Ready for authentication data",
                "LOGIN" => "A001 OK LOGIN completed",
                "SELECT" => "* FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)\r\n* OK [PERMANENTFLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft \\*)]\r\n* 0 EXISTS\r\n* 0 RECENT\r\n* OK [UNSEEN 0]\r\n* OK [UIDVALIDITY 1]\r\n* OK [UIDNEXT 1]\r\nA001 OK [READ-WRITE] SELECT completed",
                "EXAMINE" => "* FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)\r\n* OK [PERMANENTFLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)]\r\n* 0 EXISTS\r\n* 0 RECENT\r\n* OK [UNSEEN 0]\r\n* OK [UIDVALIDITY 1]\r\n* OK [UIDNEXT 1]\r\nA001 OK [READ-ONLY] EXAMINE completed",
                "CREATE" => "A001 OK CREATE completed",
                "DELETE" => "A001 OK DELETE completed",
                "RENAME" => "A001 OK RENAME completed",
                "SUBSCRIBE" => "A001 OK SUBSCRIBE completed",
                "UNSUBSCRIBE" => "A001 OK UNSUBSCRIBE completed",
                "LIST" => "* LIST (\\HasNoChildren) \"/\" \"INBOX\"\r\nA001 OK LIST completed",
                "LSUB" => "* LSUB (\\HasNoChildren) \"/\" \"INBOX\"\r\nA001 OK LSUB completed",
                "STATUS" => "* STATUS \"INBOX\" (MESSAGES 0 UNSEEN 0)\r\nA001 OK STATUS completed",
                "APPEND" => "A001 OK APPEND completed",
                "CHECK" => "A001 OK CHECK completed",
                "CLOSE" => "A001 OK CLOSE completed",
                "EXPUNGE" => "A001 OK EXPUNGE completed",
                "SEARCH" => "* SEARCH\r\nA001 OK SEARCH completed",
                "FETCH" => "A001 OK FETCH completed",
                "STORE" => "A001 OK STORE completed",
                "COPY" => "A001 OK COPY completed",
                "UID" => "A001 OK UID completed",
                // A command sent with the client's tag ("a1 NOOP") is answered under that tag
                _ => parts.Length > 1
                    ? (await GetImapResponseAsync(string.Join(' ', parts[1..]), cancellationToken)).Replace("A001 ", parts[0] + " ")
                    : "* BAD Command unrecognized"
            };
        }
        catch (Exception ex)
        {
            // The recursive call is inside this try, so an error in a nested lookup surfaces once
            // as this BAD reply.
            _logger.LogError(ex, "Error generating IMAP response for command: {Command}", command);
            return "* BAD Internal server error";
        }
    }

    /// <summary>
    /// Failures inside the IMAP service are logged with the username and reported as a failed login
    /// rather than propagated.
    /// </summary>
    public async Task<bool> AuthenticateImapUserAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _imapService.AuthenticateUserAsync(username, password, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error authenticating IMAP user: {Username}", username);
            return false;
        }
    }

    public async Task<List<string>> GetMailboxListAsync(string username, CancellationToken cancellationToken = default)
    {
        try
        {
            // The username must match exactly and the account must be active; an inactive or
            // unknown user yields an empty list, which callers cannot tell apart from a user with
            // no mailboxes.
            var user = await new MongoQuery<MailUser>(_dbCentre.GetCollection<MailUser>()).Where(u => u.Username == username && u.IsActive).FirstOrDefaultAsync();
            if (user is null)
                return new List<string>();

            // Mailbox names returned to the client are the mailboxes' email addresses, limited to
            // active mailboxes owned by this user.
            var mailboxes = await new MongoQuery<Mailbox>(_dbCentre.GetCollection<Mailbox>())
                .Where(m => m.UserId == user.Id && m.IsActive)
                .Select(m => m.EmailAddress)
                .ToListAsync();

            return mailboxes;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mailbox list for user: {Username}", username);
            return new List<string>();
        }
    }

    public async Task<List<string>> GetMessageListAsync(string username, string mailbox, CancellationToken cancellationToken = default)
    {
        try
        {
            // Same active-user lookup as GetMailboxListAsync; each method repeats it rather than
            // sharing a result, so every call costs its own query.
            var user = await new MongoQuery<MailUser>(_dbCentre.GetCollection<MailUser>()).Where(u => u.Username == username && u.IsActive).FirstOrDefaultAsync();
            if (user is null)
                return new List<string>();

            // The mailbox argument is matched against EmailAddress and owner together, so a user
            // cannot list another user's mailbox even when the address is known.
            var mailboxEntity = await new MongoQuery<Mailbox>(_dbCentre.GetCollection<Mailbox>())
                .Where(m => m.UserId == user.Id && m.EmailAddress == mailbox && m.IsActive)
                .FirstOrDefaultAsync();

            if (mailboxEntity is null)
                return new List<string>();

            // Message ids come back as strings, newest first by CreatedDate, with soft-deleted
            // messages left out.
            var messages = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == mailboxEntity.Id && !e.IsDeleted)
                .OrderByDescending(e => e.CreatedDate)
                .Select(e => e.Id.ToString())
                .ToListAsync();

            return messages;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting message list for user: {Username}, mailbox: {Mailbox}", username, mailbox);
            return new List<string>();
        }
    }

    public async Task<string> GetMessageContentAsync(string username, string mailbox, int messageId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any miss on user, mailbox or message returns an empty string, the same value
            // returned after an exception.
            var user = await new MongoQuery<MailUser>(_dbCentre.GetCollection<MailUser>()).Where(u => u.Username == username && u.IsActive).FirstOrDefaultAsync();
            if (user is null)
                return string.Empty;

            var mailboxEntity = await new MongoQuery<Mailbox>(_dbCentre.GetCollection<Mailbox>())
                .Where(m => m.UserId == user.Id && m.EmailAddress == mailbox && m.IsActive)
                .FirstOrDefaultAsync();

            if (mailboxEntity is null)
                return string.Empty;

            // The integer id is converted to its decimal string before building the DbObjectId,
            // and the match also requires the owning mailbox and a non-deleted message.
            var message = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == mailboxEntity.Id && e.Id == new DbObjectId(messageId.ToString()) && !e.IsDeleted)
                .FirstOrDefaultAsync();

            if (message is null)
                return string.Empty;

            // Format message content
            var content = $"From: {message.FromAddress}\r\n" +
                         $"To: {string.Join(", ", message.Recipients.Select(r => r.EmailAddress))}\r\n" +
                         $"Subject: {message.Subject}\r\n" +
                         $"Date: {message.CreatedDate:r}\r\n" +
                         $"Message-ID: {message.MessageId}\r\n" +
                         $"\r\n" +
                         $"{message.BodyText ?? message.BodyHtml ?? string.Empty}";

            // Headers are separated by CRLF and ended by an empty CRLF line before the body; the
            // Date header uses the "r" RFC 1123 format, recipients are joined with ", ", and plain
            // text is preferred over HTML, falling back to empty when both are null.
            return content;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting message content for user: {Username}, mailbox: {Mailbox}, messageId: {MessageId}", username, mailbox, messageId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Keys the limit by client IP under an "imap_rate_limit:" prefix, so all IMAP commands from
    /// one address share a single counter regardless of account.
    /// </summary>
    private async Task<bool> IsRateLimitedAsync(string clientIp, CancellationToken cancellationToken)
    {
        try
        {
            var key = $"imap_rate_limit:{clientIp}";
            var limit = _options.Imap.RateLimitMaxRequests;
            var window = _options.Imap.RateLimitWindow;
            
            return await _rateLimitService.IsRateLimitedAsync(key, limit, window, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking rate limit for IMAP client {ClientIp}", clientIp);
            // A failure of the rate-limit store therefore lets the command continue to dispatch.
            return false; // Allow on error
        }
    }

    /// <summary>
    /// The verb handlers from here down only check argument counts and log; none of them reads or
    /// changes mailbox data, and this one and the other argument-free ones always return true.
    /// </summary>
    private async Task<bool> ProcessCapabilityCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP CAPABILITY from {ClientIp}", clientIp);
        return true;
    }

    private async Task<bool> ProcessNoopCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP NOOP from {ClientIp}", clientIp);
        return true;
    }

    private async Task<bool> ProcessLogoutCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP LOGOUT from {ClientIp}", clientIp);
        return true;
    }

    /// <summary>
    /// Accepts only the PLAIN and LOGIN mechanism names, the same two advertised as AUTH= in the
    /// canned CAPABILITY reply; a missing mechanism gives false.
    /// </summary>
    private async Task<bool> ProcessAuthenticateCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var authType = parts[1].ToUpperInvariant();
        _logger.LogDebug("IMAP AUTHENTICATE {AuthType} from {ClientIp}", authType, clientIp);

        // The mechanism comparison is case-insensitive because the name was upper-cased above; the
        // outcome depends only on that name.
        return authType == "PLAIN" || authType == "LOGIN";
    }

    /// <summary>
    /// The only dispatch handler whose result depends on stored credentials; it needs the verb, a
    /// username and a password, so fewer than three tokens fail immediately.
    /// </summary>
    private async Task<bool> ProcessLoginCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 3)
            return false;

        var username = parts[1];
        var password = parts[2];

        _logger.LogDebug("IMAP LOGIN {Username} from {ClientIp}", username, clientIp);

        // Goes through AuthenticateImapUserAsync, so a service exception is logged there and
        // becomes a failed login here.
        return await AuthenticateImapUserAsync(username, password, cancellationToken);
    }

    /// <summary>
    /// SELECT and the single-mailbox verbs after it require one mailbox argument; surrounding
    /// double quotes are stripped only for the log entry.
    /// </summary>
    private async Task<bool> ProcessSelectCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var mailbox = parts[1].Trim('"');
        _logger.LogDebug("IMAP SELECT {Mailbox} from {ClientIp}", mailbox, clientIp);

        return true;
    }

    private async Task<bool> ProcessExamineCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var mailbox = parts[1].Trim('"');
        _logger.LogDebug("IMAP EXAMINE {Mailbox} from {ClientIp}", mailbox, clientIp);

        return true;
    }

    private async Task<bool> ProcessCreateCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var mailbox = parts[1].Trim('"');
        _logger.LogDebug("IMAP CREATE {Mailbox} from {ClientIp}", mailbox, clientIp);

        return true;
    }

    private async Task<bool> ProcessDeleteCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var mailbox = parts[1].Trim('"');
        _logger.LogDebug("IMAP DELETE {Mailbox} from {ClientIp}", mailbox, clientIp);

        return true;
    }

    /// <summary>
    /// RENAME needs both old and new names, so anything short of three tokens is refused.
    /// </summary>
    private async Task<bool> ProcessRenameCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 3)
            return false;

        var oldMailbox = parts[1].Trim('"');
        var newMailbox = parts[2].Trim('"');

        _logger.LogDebug("IMAP RENAME {OldMailbox} {NewMailbox} from {ClientIp}", oldMailbox, newMailbox, clientIp);

        return true;
    }

    private async Task<bool> ProcessSubscribeCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var mailbox = parts[1].Trim('"');
        _logger.LogDebug("IMAP SUBSCRIBE {Mailbox} from {ClientIp}", mailbox, clientIp);

        return true;
    }

    private async Task<bool> ProcessUnsubscribeCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var mailbox = parts[1].Trim('"');
        _logger.LogDebug("IMAP UNSUBSCRIBE {Mailbox} from {ClientIp}", mailbox, clientIp);

        return true;
    }

    private async Task<bool> ProcessListCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP LIST from {ClientIp}", clientIp);
        return true;
    }

    private async Task<bool> ProcessLsubCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP LSUB from {ClientIp}", clientIp);
        return true;
    }

    /// <summary>
    /// STATUS needs a mailbox and a status item list, hence at least three tokens, although only
    /// the mailbox is logged.
    /// </summary>
    private async Task<bool> ProcessStatusCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 3)
            return false;

        var mailbox = parts[1].Trim('"');
        _logger.LogDebug("IMAP STATUS {Mailbox} from {ClientIp}", mailbox, clientIp);

        return true;
    }

    private async Task<bool> ProcessAppendCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var mailbox = parts[1].Trim('"');
        _logger.LogDebug("IMAP APPEND {Mailbox} from {ClientIp}", mailbox, clientIp);

        return true;
    }

    private async Task<bool> ProcessCheckCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP CHECK from {ClientIp}", clientIp);
        return true;
    }

    private async Task<bool> ProcessCloseCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP CLOSE from {ClientIp}", clientIp);
        return true;
    }

    private async Task<bool> ProcessExpungeCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP EXPUNGE from {ClientIp}", clientIp);
        return true;
    }

    private async Task<bool> ProcessSearchCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogDebug("IMAP SEARCH from {ClientIp}", clientIp);
        return true;
    }

    /// <summary>
    /// FETCH needs a message set and data items; items given as a parenthesised list arrive as one
    /// token, as the tokenizer keeps lists whole.
    /// </summary>
    private async Task<bool> ProcessFetchCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 3)
            return false;

        var messageSet = parts[1];
        var dataItems = parts[2];

        _logger.LogDebug("IMAP FETCH {MessageSet} {DataItems} from {ClientIp}", messageSet, dataItems, clientIp);

        return true;
    }

    /// <summary>
    /// STORE needs a message set, a flag operation and a flag list, so at least four tokens;
    /// anything shorter returns false.
    /// </summary>
    private async Task<bool> ProcessStoreCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 4)
            return false;

        var messageSet = parts[1];
        var flags = parts[2];
        var flagList = parts[3];

        _logger.LogDebug("IMAP STORE {MessageSet} {Flags} {FlagList} from {ClientIp}", messageSet, flags, flagList, clientIp);

        return true;
    }

    private async Task<bool> ProcessCopyCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 3)
            return false;

        var messageSet = parts[1];
        var destinationMailbox = parts[2].Trim('"');

        _logger.LogDebug("IMAP COPY {MessageSet} {Mailbox} from {ClientIp}", messageSet, destinationMailbox, clientIp);

        return true;
    }

    /// <summary>
    /// Only the presence of a sub-command after UID is checked; it is upper-cased for the log but
    /// not dispatched further.
    /// </summary>
    private async Task<bool> ProcessUidCommandAsync(string[] parts, string clientIp, CancellationToken cancellationToken)
    {
        if (parts.Length < 2)
            return false;

        var subCommand = parts[1].ToUpperInvariant();
        _logger.LogDebug("IMAP UID {SubCommand} from {ClientIp}", subCommand, clientIp);

        return true;
    }

    /// <summary>
    /// Logs the whole original line, so a tagged command appears here in full with its tag.
    /// </summary>
    private async Task<bool> ProcessUnknownCommandAsync(string command, string clientIp, CancellationToken cancellationToken)
    {
        _logger.LogWarning("Unknown IMAP command: {Command} from {ClientIp}", command, clientIp);
        return false;
    }

    /// <summary>
    /// Delegates to AuthenticateImapUserAsync, inheriting its exception handling and false-on-error
    /// result.
    /// </summary>
    public async Task<bool> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        return await AuthenticateImapUserAsync(username, password, cancellationToken);
    }

    /// <summary>
    /// Returns the same five folder names in a fixed order on every call, independent of any user
    /// or database content.
    /// </summary>
    public async Task<string[]> ListFoldersAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var folders = new[] { "INBOX", "Sent", "Drafts", "Trash", "Spam" };
            return folders;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing folders");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Logs the requested folder and returns an empty array for every folder name.
    /// </summary>
    public async Task<string[]> GetMessagesAsync(string folder, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Getting messages for folder: " + folder);
            return Array.Empty<string>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting messages for folder {Folder}", folder);
            return Array.Empty<string>();
        }
    }
}
