/*
 * Implements the IMAP service's mailbox operations as a thin layer over the email storage service,
 * MongoDB queries and the folder repository: authentication, folder create/rename/delete, message
 * reads, flags, move/copy/append/expunge, statistics, quota checks and per-IP rate limiting. Most
 * methods catch every exception, log it and return an empty list, false, null or zero, so callers
 * see failure as an empty result. CreateFolderAsync is the exception and rethrows. Mailbox, folder
 * and message ids arrive as longs and are turned into DbObjectId through their decimal string,
 * which is the form that queries and inserts here compare and write. Moving a message between
 * inbox-like and spam-like folders also feeds spam learning to the anti-spam service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Storage;
using TorroZo.Services.Obelisk.Storage;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Obelisk.Email;

public partial class ImapService : IImapService
{
    /// <summary>
    /// Used for ad-hoc MongoQuery lookups, counts and inserts that go around the storage service.
    /// </summary>
    private readonly DbCentre _dbCentre;
    private readonly IEmailStorageService _emailStorage;
    private readonly MailServerOptions _options;
    private readonly ILogger<ImapService> _logger;
    private readonly IAntiSpamService _antiSpamService;
    /// <summary>
    /// Built here from the OeCore argument rather than injected; it performs the field-level
    /// updates behind soft delete and rename.
    /// </summary>
    private readonly TorroZo.Data.Repositories.Obelisk.Email.MailboxFolderRepository _folderRepository;
    /// <summary>
    /// Per client IP, the start of the current one-minute rate-limit window. It is reset only when
    /// a window expires, not on every attempt.
    /// </summary>
    private readonly Dictionary<string, DateTime> _rateLimitTracker = new();
    /// <summary>
    /// Per client IP, the number of attempts counted inside the window that starts at the time in
    /// _rateLimitTracker.
    /// </summary>
    private readonly Dictionary<string, int> _connectionCounts = new();
    
    public ImapService(
        DbCentre dbCentre,
        IEmailStorageService emailStorage,
        IOptions<MailServerOptions> options,
        ILogger<ImapService> logger,
        IAntiSpamService antiSpamService,
        TorroZo.Common.Global.OeCore oeCore)
    {
        _dbCentre = dbCentre;
        _emailStorage = emailStorage;
        _options = options.Value;
        _logger = logger;
        _antiSpamService = antiSpamService;
        _folderRepository = new TorroZo.Data.Repositories.Obelisk.Email.MailboxFolderRepository(oeCore);
    }

    #region Authentication
    
    /// <summary>
    /// Reduces the credential lookup to a yes/no answer. Errors, an unknown user, an inactive user
    /// and a wrong password all give false.
    /// </summary>
    public async Task<bool> AuthenticateUserAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any exception here is already caught inside GetUserByCredentialsAsync, so this outer
            // catch only covers failures outside that call.
            var user = await GetUserByCredentialsAsync(username, password, cancellationToken);
            return user != null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to authenticate user {Username}", username);
            return false;
        }
    }
    
    /// <summary>
    /// Finds an active user whose username matches exactly, then checks the password against the
    /// stored hash. Returns null for no match, a failed check or any exception, so a caller cannot
    /// tell these cases apart.
    /// </summary>
    public async Task<MailUser?> GetUserByCredentialsAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await new MongoQuery<MailUser>(_dbCentre.GetCollection<MailUser>())
                .Where(u => u.Username == username && u.IsActive)
                .FirstOrDefaultAsync();
            
            // Inactive users are already filtered out by the query, so a deactivated account lands
            // here the same way as an unknown one.
            if (user == null)
            {
                return null;
            }
            
            // Verify password against the hash the security part stores
            if (!TorroZo.Data.Repositories.Obelisk.Email.MailUserRepository.VerifyPassword(password, user.PasswordHash))
            {
                return null;
            }
            
            return user;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get user by credentials for {Username}", username);
            return null;
        }
    }
    
    /// <summary>
    /// Looks up an active mailbox by exact address. A deactivated mailbox and a query failure both
    /// yield null.
    /// </summary>
    public async Task<Mailbox?> GetMailboxByEmailAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<Mailbox>(_dbCentre.GetCollection<Mailbox>())
                .Where(m => m.EmailAddress == emailAddress && m.IsActive)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get mailbox by email {EmailAddress}", emailAddress);
            return null;
        }
    }
    
    #endregion
    
    #region Folder Operations
    
    /// <summary>
    /// Delegates to storage. On error it returns an empty list, so a caller cannot tell a failure
    /// from a mailbox that has no folders.
    /// </summary>
    public async Task<List<MailboxFolder>> GetFoldersAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _emailStorage.GetFoldersAsync(mailboxId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get folders for mailbox {MailboxId}", mailboxId);
            return new List<MailboxFolder>();
        }
    }
    
    /// <summary>
    /// Matches on the mailbox id in DbObjectId form, the exact path and IsActive. Soft-deleted
    /// folders are therefore invisible here even though their documents remain.
    /// </summary>
    public async Task<MailboxFolder?> GetFolderAsync(long mailboxId, string folderPath, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                .Where(f => f.MailboxId == new DbObjectId(mailboxId.ToString()) && f.Path == folderPath && f.IsActive)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get folder {FolderPath} for mailbox {MailboxId}", folderPath, mailboxId);
            return null;
        }
    }
    
    /// <summary>
    /// Builds the folder path from the parent path and the name and inserts the document directly.
    /// Unlike its neighbours it rethrows after logging, so callers must handle the failure
    /// themselves.
    /// </summary>
    public async Task<MailboxFolder?> CreateFolderAsync(long mailboxId, string folderName, string parentPath = "", CancellationToken cancellationToken = default)
    {
        try
        {
            // Example: parentPath "Archive" and folderName "Clients" give "Archive/Clients". An
            // empty or null parent gives "Clients", and ParentPath then keeps the caller's value.
            var folderPath = string.IsNullOrEmpty(parentPath) ? folderName : $"{parentPath}/{folderName}";
            
            var folder = new MailboxFolder
            {
                MailboxId = new DbObjectId(mailboxId.ToString()),
                Name = folderName,
                FolderName = folderName,
                Path = folderPath,
                ParentPath = parentPath,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            
            await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>()).InsertOneAsync(folder);
            
            _logger.LogInformation("Created folder {FolderName} for mailbox {MailboxId}", folderName, mailboxId);
            return folder;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create folder {FolderName} for mailbox {MailboxId}", folderName, mailboxId);
            throw;
        }
    }
    
    /// <summary>
    /// Soft-deletes a folder only after it passes three checks, in order: it has no active child
    /// folders, it has no messages (unless it is Trash or Deleted Items), and it is not one of the
    /// protected names. Any failed check, a missing folder or an error returns false.
    /// </summary>
    public async Task<bool> DeleteFolderAsync(long folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            var folder = await _emailStorage.GetFolderAsync(folderId, cancellationToken);
            if (folder == null)
            {
                return false;
            }
            
            // Validate folder has no subfolders
            var subfolders = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                .Where(f => f.MailboxId == folder.MailboxId && f.ParentPath == folder.Path && f.IsActive)
                .CountAsync();
            
            if (subfolders > 0)
            {
                _logger.LogWarning("Cannot delete folder {FolderPath} because it has subfolders", folder.Path);
                return false;
            }
            
            // Validate folder has no messages
            var messageCount = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(m => m.FolderId == new DbObjectId(folderId.ToString()))
                .CountAsync();
            
            // Trash and Deleted Items may be removed while still holding messages. Those messages
            // are not touched by this method.
            if (messageCount > 0 && folder.Name != "Trash" && folder.Name != "Deleted Items")
            {
                _logger.LogWarning("Cannot delete folder {FolderPath} with {MessageCount} messages", folder.Path, messageCount);
                return false;
            }
            
            // Validate folder is not system folder
            if (folder.Name == "INBOX" || folder.Name == "Sent" || folder.Name == "Drafts" || folder.Name == "SPAM")
            {
                _logger.LogWarning("Cannot delete system folder {FolderPath}", folder.Path);
                return false;
            }
            
            // Use repository for soft delete
            await _folderRepository.UpdateAsync(folderId, f => { f.IsActive = false; f.UpdatedAt = DateTime.UtcNow; });
            _logger.LogInformation("Deleted folder {FolderPath} for mailbox {MailboxId}", folder.Path, folder.MailboxId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete folder {FolderId}", folderId);
            return false;
        }
    }
    
    /// <summary>
    /// Renames a folder by recomputing its path and then rewriting the Path and ParentPath of every
    /// active descendant, one update per folder. The updates are separate calls, so a failure
    /// partway through leaves some descendants updated and others not, and still returns false.
    /// </summary>
    public async Task<bool> RenameFolderAsync(long folderId, string newName, CancellationToken cancellationToken = default)
    {
        try
        {
            var folder = await _emailStorage.GetFolderAsync(folderId, cancellationToken);
            if (folder == null)
            {
                return false;
            }
            
            // Calculate new path
            var oldPath = folder.Path;
            // The new name replaces only the last path segment. Example: ParentPath "Projects",
            // old Path "Projects/Work", newName "Jobs" gives "Projects/Jobs".
            var newPath = string.IsNullOrEmpty(folder.ParentPath) ? newName : $"{folder.ParentPath}/{newName}";
            
            _logger.LogInformation("Renaming folder from {OldPath} to {NewPath}", oldPath, newPath);
            
            // Step 1: Update the folder itself using repository
            await _folderRepository.UpdateAsync(folderId, f => { f.Name = newName; f.FolderName = newName; f.Path = newPath; f.UpdatedAt = DateTime.UtcNow; });
            
            // Step 2: Update all folders beneath the renamed folder
            var subfolders = (await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                .Where(f => f.MailboxId == folder.MailboxId && f.IsActive)
                .ToListAsync())
                .Where(f => f.Path != null && f.Path.StartsWith(oldPath + "/", StringComparison.Ordinal))
                .ToList();
            
            foreach (var subfolder in subfolders)
            {
                // Swaps the old prefix for the new one. Example: "Projects/Work/Q1/Notes" becomes
                // "Projects/Jobs/Q1/Notes", and its ParentPath "Projects/Work/Q1" becomes
                // "Projects/Jobs/Q1".
                var newSubfolderPath = newPath + subfolder.Path.Substring(oldPath.Length);
                // Every selected subfolder's path starts with oldPath, so its parent path normally
                // does too. Any other ParentPath value is kept unchanged.
                var newSubfolderParentPath = subfolder.ParentPath != null && subfolder.ParentPath.StartsWith(oldPath, StringComparison.Ordinal)
                    ? newPath + subfolder.ParentPath.Substring(oldPath.Length)
                    : subfolder.ParentPath;
                
                await _folderRepository.UpdateAsync(subfolder.Id, f => { f.Path = newSubfolderPath; f.ParentPath = newSubfolderParentPath; f.UpdatedAt = DateTime.UtcNow; });
            }
            
            _logger.LogInformation("Successfully renamed folder {FolderId} from {OldPath} to {NewPath}", folderId, oldPath, newPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename folder {FolderId}", folderId);
            return false;
        }
    }
    
    #endregion
    
    #region Message Operations
    
    /// <summary>
    /// Pages through a folder's messages via storage, 50 by default. Errors give an empty list.
    /// </summary>
    public async Task<List<EmailMessage>> GetMessagesAsync(long folderId, int offset = 0, int limit = 50, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _emailStorage.GetMessagesAsync(folderId, offset, limit, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get messages for folder {FolderId}", folderId);
            return new List<EmailMessage>();
        }
    }
    
    public async Task<EmailMessage?> GetMessageAsync(long messageId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _emailStorage.GetMessageAsync(messageId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get message {MessageId}", messageId);
            return null;
        }
    }
    
    public async Task<List<EmailMessage>> SearchMessagesAsync(long folderId, string searchQuery, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _emailStorage.SearchMessagesAsync(folderId, searchQuery, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search messages in folder {FolderId}", folderId);
            return new List<EmailMessage>();
        }
    }
    
    /// <summary>
    /// Sends a single system Seen flag whose value is isRead. Passing false clears the read state
    /// through the same call.
    /// </summary>
    public async Task<bool> MarkAsReadAsync(long messageId, bool isRead = true, CancellationToken cancellationToken = default)
    {
        try
        {
            var flag = new EmailFlag
            {
                Name = EmailFlags.Seen,
                Value = isRead,
                IsSystemFlag = true
            };
            
            return await _emailStorage.UpdateMessageFlagsAsync(messageId, new[] { flag }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to mark message {MessageId} as read", messageId);
            return false;
        }
    }
    
    /// <summary>
    /// Same pattern as MarkAsReadAsync, using the Deleted flag. This only marks the message;
    /// ExpungeMessagesAsync is what removes marked messages.
    /// </summary>
    public async Task<bool> MarkAsDeletedAsync(long messageId, bool isDeleted = true, CancellationToken cancellationToken = default)
    {
        try
        {
            var flag = new EmailFlag
            {
                Name = EmailFlags.Deleted,
                Value = isDeleted,
                IsSystemFlag = true
            };
            
            return await _emailStorage.UpdateMessageFlagsAsync(messageId, new[] { flag }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to mark message {MessageId} as deleted", messageId);
            return false;
        }
    }
    
    /// <summary>
    /// User flags are stored with IsSystemFlag false, even if the name begins with a backslash.
    /// </summary>
    public async Task<bool> AddFlagAsync(long messageId, string flag, CancellationToken cancellationToken = default)
    {
        try
        {
            var emailFlag = new EmailFlag
            {
                Name = flag,
                Value = true,
                IsSystemFlag = false
            };
            
            return await _emailStorage.UpdateMessageFlagsAsync(messageId, new[] { emailFlag }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add flag {Flag} to message {MessageId}", flag, messageId);
            return false;
        }
    }
    
    /// <summary>
    /// Sends the message's complete flag list back to storage. Every flag with a different name is
    /// kept as-is, and the named flag is re-added with Value false, so the flag stays recorded but
    /// turned off rather than being dropped.
    /// </summary>
    public async Task<bool> RemoveFlagAsync(long messageId, string flag, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get current message to preserve other flags
            var message = await _emailStorage.GetMessageAsync(messageId, cancellationToken);
            if (message == null)
            {
                return false;
            }
            
            // Copy all existing flags except the one being removed
            var allFlags = new List<EmailFlag>();
            
            if (message.Flags != null)
            {
                foreach (var existingFlag in message.Flags)
                {
                    // Skip the flag we're removing
                    if (existingFlag.Name != flag)
                    {
                        // Preserve the existing flag value
                        allFlags.Add(existingFlag);
                    }
                }
            }
            // Added even when the message never had this flag, so removing an unknown flag still
            // writes a false entry for it.
            allFlags.Add(new EmailFlag { Name = flag, Value = false });
            
            return await _emailStorage.UpdateMessageFlagsAsync(messageId, allFlags, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove flag {Flag} from message {MessageId}", flag, messageId);
            return false;
        }
    }
    
    /// <summary>
    /// Reads the message and its current folder before moving it, because the message's FolderId
    /// changes after the move. A successful move then triggers spam learning based on the source
    /// and target folder types.
    /// </summary>
    public async Task<bool> MoveMessageAsync(long messageId, long targetFolderId, CancellationToken cancellationToken = default)
    {
        var message = await _emailStorage.GetMessageAsync(messageId, cancellationToken);
        if (message == null)
        {
            return false;
        }

        // A message with no FolderId looks up folder 0. When that returns null, the source
        // classifies as Unknown and no learning happens.
        var sourceFolder = await _emailStorage.GetFolderAsync(message.FolderId.HasValue ? long.Parse(message.FolderId.Value.ToString()) : 0, cancellationToken);
        
        try
        {
            // The lookups above sit outside this try, so an exception there propagates to the
            // caller instead of becoming false.
            var success = await _emailStorage.MoveMessageAsync(messageId, targetFolderId, cancellationToken);
            
            if (success)
            {
                // Determine folder types for learning
                var targetFolder = await _emailStorage.GetFolderAsync(targetFolderId, cancellationToken);
                
                // Trigger Spam Learning
                await TriggerSpamLearningAsync(message, sourceFolder, targetFolder, cancellationToken);
            }
            
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move message {MessageId} to folder {TargetFolderId}", messageId, targetFolderId);
            return false;
        }
    }

    /// <summary>
    /// Only Inbox, Spam, Quarantine and Unknown are ever produced by ClassifyFolder. The other
    /// members exist in the enum but are not returned.
    /// </summary>
    private enum FolderType { Inbox, Spam, Quarantine, Sent, Drafts, Trash, Custom, Unknown }
    
    /// <summary>
    /// Classifies a folder by lower-cased substring matches on its name or path. Spam is tested
    /// first, then quarantine, then inbox. Example: "Spam Quarantine" contains "spam" and so counts
    /// as Spam, not Quarantine; a path such as "inbox/receipts" counts as Inbox.
    /// </summary>
    private FolderType ClassifyFolder(MailboxFolder? folder)
    {
        if (folder == null) return FolderType.Unknown;
        
        var name = folder.Name.ToLowerInvariant();
        var path = folder.Path.ToLowerInvariant();
        
        // Check Spam - Be flexible: "Spam", "Junk", "Spam Quarantine", etc.
        if (name.Contains("spam") || name.Contains("junk") || path.Contains("spam") || path.Contains("junk"))
        {
            return FolderType.Spam;
        }
        
        // Check Quarantine explicit catch
        if (name.Contains("quarantine") || path.Contains("quarantine"))
        {
            return FolderType.Quarantine;
        }
        
        // Check Inbox
        if (name == "inbox" || path == "inbox" || name.Contains("inbox") || path.Contains("inbox")) 
        {
            return FolderType.Inbox;
        }
        
        return FolderType.Unknown;
    }

    /// <summary>
    /// Turns a move into anti-spam feedback for exactly two transitions: from Spam or Quarantine
    /// into Inbox gives NotSpam, and from Inbox into Spam or Quarantine gives spam feedback. Any
    /// other pair does nothing. Errors are logged and swallowed, so a completed move is still
    /// reported as successful.
    /// </summary>
    private async Task TriggerSpamLearningAsync(EmailMessage message, MailboxFolder? sourceFolder, MailboxFolder? targetFolder, CancellationToken cancellationToken)
    {
        try 
        {
            var sourceType = ClassifyFolder(sourceFolder);
            var targetType = ClassifyFolder(targetFolder);
            bool feedbackGiven = false;
            bool isSpamFeedback = false;
            SpamType spamType = SpamType.Unknown;
            
            // Moving FROM Spam/Quarantine TO Inbox -> NOT SPAM
            if ((sourceType == FolderType.Spam || sourceType == FolderType.Quarantine) && targetType == FolderType.Inbox)
            {
                feedbackGiven = true;
                isSpamFeedback = false;
                spamType = SpamType.NotSpam;
                _logger.LogInformation("Spam learning: Message {MessageId} marked as NOT SPAM (moved from {SourceFolder} to {TargetFolder})", 
                    message.Id, sourceFolder?.Name, targetFolder?.Name);
            }
            // Moving FROM Inbox TO Spam/Quarantine -> SPAM
            else if (sourceType == FolderType.Inbox && (targetType == FolderType.Spam || targetType == FolderType.Quarantine))
            {
                feedbackGiven = true;
                isSpamFeedback = true;
                // Quarantine targets give Unclassified and Spam targets give Junk. Because
                // ClassifyFolder checks "spam" first, a folder named "Spam Quarantine" yields
                // Junk.
                spamType = targetType == FolderType.Quarantine ? SpamType.Unclassified : SpamType.Junk;
                _logger.LogInformation("Spam learning: Message {MessageId} marked as SPAM (moved from {SourceFolder} to {TargetFolder})", 
                    message.Id, sourceFolder?.Name, targetFolder?.Name);
            }
            
            if (feedbackGiven)
            {
                // The service's boolean result is only logged; it does not affect
                // MoveMessageAsync's return value.
                var success = await _antiSpamService.LearnFromFeedbackAsync(message, isSpamFeedback, spamType, cancellationToken);
                
                if (success)
                {
                    _logger.LogInformation("Successfully applied spam learning for message {MessageId}", message.Id);
                }
                else
                {
                    _logger.LogWarning("Failed to apply spam learning for message {MessageId}", message.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during spam learning for message {MessageId}", message.Id);
        }
    }
    
    public async Task<bool> CopyMessageAsync(long messageId, long targetFolderId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _emailStorage.CopyMessageAsync(messageId, targetFolderId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy message {MessageId} to folder {TargetFolderId}", messageId, targetFolderId);
            return false;
        }
    }
    
    /// <summary>
    /// Parses raw MIME bytes with MimeKit and stores one EmailMessage built from the parsed headers
    /// and bodies. Flag strings become EmailFlag entries, and read/deleted state comes from a
    /// case-insensitive match on the Seen and Deleted flag names. A parse or store failure returns
    /// false.
    /// </summary>
    public async Task<bool> AppendMessageAsync(long mailboxId, long folderId, byte[] message, IEnumerable<string> flags, CancellationToken cancellationToken = default)
    {
        try
        {
            var mimeMessage = MimeKit.MimeMessage.Load(new MemoryStream(message));
            // Only the header block is written to this stream. It is decoded as UTF-8 into the
            // Headers field, separate from the text and HTML bodies.
            using var headers = new MemoryStream();
            mimeMessage.Headers.WriteTo(headers);
            
            await _emailStorage.StoreEmailAsync(new EmailMessage
            {
                MailboxId = new DbObjectId(mailboxId.ToString()),
                FolderId = new DbObjectId(folderId.ToString()),
                Subject = mimeMessage.Subject ?? string.Empty,
                FromAddress = mimeMessage.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty,
                FromName = mimeMessage.From.Mailboxes.FirstOrDefault()?.Name,
                ToAddresses = string.Join(";", mimeMessage.To.Mailboxes.Select(m => m.Address)),
                CcAddresses = string.Join(";", mimeMessage.Cc.Mailboxes.Select(m => m.Address)),
                MessageId = mimeMessage.MessageId ?? string.Empty,
                InReplyTo = mimeMessage.InReplyTo,
                Headers = System.Text.Encoding.UTF8.GetString(headers.ToArray()),
                BodyText = mimeMessage.TextBody,
                BodyHtml = mimeMessage.HtmlBody,
                IsHtml = !string.IsNullOrEmpty(mimeMessage.HtmlBody),
                Size = message.Length,
                Flags = flags.Select(f => new EmailFlag { Name = f, Value = true, IsSystemFlag = f.StartsWith('\\') }).ToList(),
                IsRead = flags.Contains(EmailFlags.Seen, StringComparer.OrdinalIgnoreCase),
                IsDeleted = flags.Contains(EmailFlags.Deleted, StringComparer.OrdinalIgnoreCase),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            }, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to append message to folder {FolderId} of mailbox {MailboxId}", folderId, mailboxId);
            return false;
        }
    }
    
    public async Task<bool> DeleteMessageAsync(long messageId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _emailStorage.DeleteMessageAsync(messageId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete message {MessageId}", messageId);
            return false;
        }
    }
    
    /// <summary>
    /// Loads every message in the folder, keeps those whose Deleted flag is present and true, and
    /// deletes each one. Each delete's boolean result is not inspected, so true means only that the
    /// loop ran without throwing.
    /// </summary>
    public async Task<bool> ExpungeMessagesAsync(long folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get all deleted messages
            var allMessages = await _emailStorage.GetMessagesAsync(folderId, 0, int.MaxValue, cancellationToken);
            var deletedMessages = allMessages.Where(m => m.Flags?.Any(f => f.Name == EmailFlags.Deleted && f.Value == true) == true).ToList();
            
            // Permanently delete them
            foreach (var message in deletedMessages)
            {
                // Message ids are turned back into longs by parsing their string form. An id that
                // is not numeric throws here and the whole expunge returns false, with earlier
                // deletes already done.
                await _emailStorage.DeleteMessageAsync(long.Parse(message.Id.ToString()), cancellationToken);
            }
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to expunge messages in folder {FolderId}", folderId);
            return false;
        }
    }
    
    #endregion
    
    #region Statistics
    
    public async Task<int> GetMessageCountAsync(long folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _emailStorage.GetMessageCountAsync(folderId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get message count for folder {FolderId}", folderId);
            return 0;
        }
    }
    
    public async Task<int> GetUnreadCountAsync(long folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _emailStorage.GetUnreadCountAsync(folderId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get unread count for folder {FolderId}", folderId);
            return 0;
        }
    }
    
    public async Task<long> GetFolderSizeAsync(long folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            var messages = await _emailStorage.GetMessagesAsync(folderId, 0, int.MaxValue, cancellationToken);
            // Casting each Size to long makes the sum add up in 64 bits, so large folders do not
            // overflow an int total.
            return messages.Sum(m => (long)m.Size);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get folder size for {FolderId}", folderId);
            return 0;
        }
    }
    
    #endregion
    
    #region Security
    
    /// <summary>
    /// Returns true only while usage is below the configured percentage threshold. A missing
    /// mailbox, usage at or above the threshold, or an error all give false.
    /// </summary>
    public async Task<bool> CheckMailboxQuotaAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await _emailStorage.GetMailboxAsync(mailboxId, cancellationToken);
            if (mailbox == null)
            {
                return false;
            }
            
            // Example: UsedQuota 900 and QuotaLimit 1000 give 90.0. With
            // Security.MailboxQuotaLimit set to 90 this counts as full and returns false.
            var usagePercent = (double)mailbox.UsedQuota / mailbox.QuotaLimit * 100;
            
            if (usagePercent >= _options.Security.MailboxQuotaLimit)
            {
                _logger.LogWarning("Mailbox {MailboxId} has reached {UsagePercent}% quota ({Used}/{Limit})", 
                    mailboxId, usagePercent, mailbox.UsedQuota, mailbox.QuotaLimit);
                return false;
            }
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check mailbox quota for {MailboxId}", mailboxId);
            return false;
        }
    }
    
    /// <summary>
    /// Tracks attempts per IP in memory inside a fixed one-minute window that starts at the first
    /// attempt. Trace: attempts one to five inside the minute leave the count at 5 and return
    /// false. A sixth attempt in that minute returns true without incrementing. The first attempt
    /// after a minute has passed resets the window to that moment with a count of 1.
    /// </summary>
    public async Task<bool> IsRateLimitedAsync(string clientIp, CancellationToken cancellationToken = default)
    {
        try
        {
            // First sight of an IP opens its window and counts this attempt.
            if (!_rateLimitTracker.ContainsKey(clientIp))
            {
                _rateLimitTracker[clientIp] = DateTime.UtcNow;
                _connectionCounts[clientIp] = 1;
                return false;
            }
            
            var lastAttempt = _rateLimitTracker[clientIp];
            var timeSinceLastAttempt = DateTime.UtcNow - lastAttempt;
            
            // Rate limit: max 5 connections per minute per IP
            if (timeSinceLastAttempt.TotalMinutes < 1 && _connectionCounts[clientIp] >= 5)
            {
                _logger.LogWarning("Rate limiting IP {ClientIp} - too many connection attempts", clientIp);
                return true;
            }
            
            // Reset counter if more than 1 minute has passed
            if (timeSinceLastAttempt.TotalMinutes >= 1)
            {
                _rateLimitTracker[clientIp] = DateTime.UtcNow;
                _connectionCounts[clientIp] = 1;
            }
            else
            {
                _connectionCounts[clientIp]++;
            }
            
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check rate limit for {ClientIp}", clientIp);
            return false;
        }
    }
    
    #endregion
    
    #region Legacy Methods (for backward compatibility)
    
    /// <summary>
    /// Resolves a folder by path and returns only its first 50 messages through the paged overload.
    /// An unknown path gives an empty list.
    /// </summary>
    public async Task<IEnumerable<EmailMessage>> GetMessagesAsync(long mailboxId, string folderPath, CancellationToken cancellationToken = default)
    {
        try
        {
            var folder = await _emailStorage.GetFolderByPathAsync(mailboxId, folderPath, cancellationToken);
            if (folder == null)
            {
                return new List<EmailMessage>();
            }
            
            return await GetMessagesAsync(long.Parse(folder.Id.ToString()), 0, 50, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get messages for mailbox {MailboxId} folder {FolderPath}", mailboxId, folderPath);
            return new List<EmailMessage>();
        }
    }
    
    /// <summary>
    /// Accepts only numeric uids, which are treated as message ids. The message is returned only
    /// when its MailboxId equals the given mailbox id in DbObjectId form; otherwise the result is
    /// null.
    /// </summary>
    public async Task<EmailMessage?> GetMessageAsync(long mailboxId, string messageUid, CancellationToken cancellationToken = default)
    {
        try
        {
            if (long.TryParse(messageUid, out var messageId))
            {
                var message = await GetMessageAsync(messageId, cancellationToken);
                return message?.MailboxId == new DbObjectId(mailboxId.ToString()) ? message : null;
            }
            
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get message for mailbox {MailboxId} uid {MessageUid}", mailboxId, messageUid);
            return null;
        }
    }
    
    /// <summary>
    /// A numeric uid is passed straight to the id-based delete. A non-numeric uid gives false
    /// without any lookup.
    /// </summary>
    public async Task<bool> DeleteMessageAsync(long mailboxId, string messageUid, CancellationToken cancellationToken = default)
    {
        try
        {
            if (long.TryParse(messageUid, out var messageId))
            {
                return await DeleteMessageAsync(messageId, cancellationToken);
            }
            
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete message for mailbox {MailboxId} uid {MessageUid}", mailboxId, messageUid);
            return false;
        }
    }
    
    #endregion
}
