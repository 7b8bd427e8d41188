/*
 * Reads and writes mailbox email messages, their flags, mailbox quota data and folder lookups in a
 * document store, and logs each operation. Every method builds a fresh MongoQuery over a
 * collection taken from DbCentre, so no query state is shared between calls. Failures follow three
 * policies: single-item lookups log and return null, write operations log and return false, and
 * list, count and size queries log and rethrow. None of the listing, counting or size queries
 * filter on IsDeleted, so soft-deleted messages are included in their results. Cleanup works in
 * two steps: MarkAsDeletedAsync soft-deletes a message, and CleanupOldEmailsAsync later removes
 * soft-deleted messages whose ModifiedDate is older than a cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;

namespace TorroZo.Services.Obelisk.Storage
{
    /// <summary>
    /// Service for managing email data in MongoDB storage
    /// </summary>
    public partial class EmailStorageService : IEmailStorageService
    {
        /// <summary>
        /// Supplies the typed collections (EmailMessage, EmailFlag, Mailbox, MailboxFolder) that
        /// every query in this class is built on.
        /// </summary>
        private readonly DbCentre _dbCentre;
        private readonly ILogger<EmailStorageService> _logger;
        
        /// <summary>
        /// Stores both dependencies as given and does no other work, so no database access happens
        /// until the first method is called.
        /// </summary>
        public EmailStorageService(
            DbCentre dbCentre,
            ILogger<EmailStorageService> logger)
        {
            _dbCentre = dbCentre;
            _logger = logger;
        }
        
        /// <summary>
        /// Inserts a new message and returns the same instance after stamping its dates and setting
        /// its Id from the insert result. Callers can therefore read the stored Id from the object
        /// they passed in.
        /// </summary>
        public async Task<EmailMessage> CreateEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default)
        {
            try
            {
                // Both timestamps are overwritten with the current UTC time, so any ReceivedDate
                // the caller set is replaced. GetRecentEmailsAsync and the date-range queries
                // later sort and filter on this value.
                emailMessage.CreatedDate = DateTime.UtcNow;
                emailMessage.ReceivedDate = DateTime.UtcNow;
                
                // InsertOneAsync returns a result whose Id is copied back onto the message on the
                // next lines. That Id becomes the key used by update, delete and the mark methods.
                var mongoQuery = new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>());
                var result = await mongoQuery.InsertOneAsync(emailMessage);
                emailMessage.Id = result.Id;
                
                _logger.LogInformation("Created email message {EmailId} for mailbox {MailboxId}", 
                    emailMessage.Id, emailMessage.MailboxId);
                
                return emailMessage;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create email message for mailbox {MailboxId}", emailMessage.MailboxId);
                // Rethrows after logging, so a failed insert reaches the caller as an exception
                // rather than as a null or false result.
                throw;
            }
        }
        
        /// <summary>
        /// Delegates to CreateEmailAsync. A failure is logged twice, once by the inner method with
        /// the mailbox id and once here without it, and is then rethrown.
        /// </summary>
        public async Task<EmailMessage> StoreEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default)
        {
            try
            {
                return await CreateEmailAsync(emailMessage, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to store email message");
                throw;
            }
        }
        
        /// <summary>
        /// Looks up one message by its numeric id. A lookup that throws is logged and returns null,
        /// so callers cannot tell a failed lookup from a missing message.
        /// </summary>
        public async Task<EmailMessage?> GetEmailAsync(long emailId, CancellationToken cancellationToken = default)
        {
            try
            {
                // The numeric id is turned into its decimal string and wrapped in a DbObjectId,
                // because the Id field is compared as a DbObjectId. The same conversion is
                // repeated in every id-based method below.
                var objectId = new DbObjectId(emailId.ToString());
                var result = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.Id == objectId)
                    .SingleOrDefaultAsync();
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get email message {EmailId}", emailId);
                return null;
            }
        }
        
        /// <summary>
        /// Finds a message by its MessageId string; a message delivered to several mailboxes
        /// gives its first copy. As with GetEmailAsync, any exception is logged and turned
        /// into a null result.
        /// </summary>
        public async Task<EmailMessage?> GetEmailByMessageIdAsync(string messageId, CancellationToken cancellationToken = default)
        {
            try
            {
                var result = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MessageId == messageId)
                    .FirstOrDefaultAsync();
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get email message by message ID {MessageId}", messageId);
                return null;
            }
        }
        
        /// <summary>
        /// Returns one page of a mailbox's messages, optionally limited to one folder. No OrderBy
        /// is applied here, unlike the recent, date-range and sender queries, so page contents
        /// follow the store's own order.
        /// </summary>
        public async Task<List<EmailMessage>> GetEmailsAsync(long mailboxId, long? folderId = null, int offset = 0, int limit = 50, 
            CancellationToken cancellationToken = default)
        {
            try
            {
                var query = new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.MailboxId == mailboxId);
                
                // When folderId is given, the second Where is combined with the mailbox filter, so
                // both conditions must hold. When it is null, all folders of the mailbox are
                // returned.
                if (folderId.HasValue)
                {
                    query = query.Where(e => e.FolderId == folderId.Value);
                }
                
                // Skip runs before Take. For example, offset 100 with limit 50 returns the 101st
                // through 150th matches, and an offset past the end returns an empty list.
                var emails = await query
                    .Skip(offset)
                    .Take(limit)
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get emails for mailbox {MailboxId} folder {FolderId}", mailboxId, folderId);
                throw;
            }
        }
        
        /// <summary>
        /// Matches messages in the mailbox whose subject, sender, text body or HTML body contains
        /// searchQuery as a substring. Any one field matching is enough, and all matches are
        /// returned without paging or ordering.
        /// </summary>
        public async Task<List<EmailMessage>> SearchEmailsAsync(long mailboxId, string searchQuery, CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId && 
                               (e.Subject.Contains(searchQuery) || 
                                e.FromAddress.Contains(searchQuery) ||
                                e.BodyText.Contains(searchQuery) ||
                                e.BodyHtml.Contains(searchQuery)))
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to search emails for mailbox {MailboxId} with query {SearchQuery}", 
                    mailboxId, searchQuery);
                throw;
            }
        }
        
        /// <summary>
        /// Replaces the stored message with the same Id by the given object, after stamping
        /// ModifiedDate with the current UTC time. A later cleanup pass compares against this
        /// timestamp.
        /// </summary>
        public async Task<bool> UpdateEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default)
        {
            try
            {
                emailMessage.ModifiedDate = DateTime.UtcNow;
                emailMessage.UpdatedAt = emailMessage.ModifiedDate;
                
                await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.Id == emailMessage.Id)
                    .UpdateOneAsync(emailMessage);
                
                _logger.LogInformation("Updated email message {EmailId}", emailMessage.Id);
                // True means only that the update call did not throw; the number of documents
                // matched is not inspected. An unknown Id therefore still yields true.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update email message {EmailId}", emailMessage.Id);
                return false;
            }
        }
        
        /// <summary>
        /// Permanently removes the message with this id. It returns true whenever the delete call
        /// completes, even if no document matched. CleanupOldEmailsAsync relies on its
        /// false-on-error result to keep going past failures.
        /// </summary>
        public async Task<bool> DeleteEmailAsync(long emailId, CancellationToken cancellationToken = default)
        {
            try
            {
                var objectId = new DbObjectId(emailId.ToString());
                await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.Id == objectId)
                    .DeleteAsync();
                
                _logger.LogInformation("Deleted email message {EmailId}", emailId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete email message {EmailId}", emailId);
                return false;
            }
        }
        
        /// <summary>
        /// Sets IsRead to the given value, so passing false marks a message unread. ModifiedDate is
        /// refreshed either way.
        /// </summary>
        public async Task<bool> MarkAsReadAsync(long emailId, bool isRead = true, CancellationToken cancellationToken = default)
        {
            try
            {
                var objectId = new DbObjectId(emailId.ToString());
                // Both Set calls are chained onto one query, so the read flag and ModifiedDate are
                // written by a single UpdateAsync.
                await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.Id == objectId)
                    .Set(e => e.IsRead, isRead)
                    .Set(e => e.ModifiedDate, DateTime.UtcNow)
                    .Set(e => e.UpdatedAt, DateTime.UtcNow)
                    .UpdateAsync();
                
                _logger.LogInformation("Marked email {EmailId} as read status: {IsRead}", emailId, isRead);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to mark email {EmailId} as read status: {IsRead}", emailId, isRead);
                return false;
            }
        }
        
        /// <summary>
        /// Soft-deletes or restores a message. Deleting sets IsDeleted and records DeletedDate;
        /// restoring clears IsDeleted and removes DeletedDate. Both paths refresh ModifiedDate,
        /// which starts the cleanup age clock.
        /// </summary>
        public async Task<bool> MarkAsDeletedAsync(long emailId, bool isDeleted = true, CancellationToken cancellationToken = default)
        {
            try
            {
                var objectId = new DbObjectId(emailId.ToString());
                var query = new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.Id == objectId);
                
                if (isDeleted)
                {
                    query = query.Set(e => e.IsDeleted, true).Set(e => e.DeletedDate, DateTime.UtcNow);
                }
                else
                {
                    // Unset removes the field rather than writing a value, so a restored message
                    // carries no stale deletion date.
                    query = query.Set(e => e.IsDeleted, false).Unset(e => e.DeletedDate);
                }
                
                // Added after the branch so both the delete and the restore path get the timestamp
                // within the same single update.
                query = query.Set(e => e.ModifiedDate, DateTime.UtcNow).Set(e => e.UpdatedAt, DateTime.UtcNow);
                
                await query.UpdateAsync();
                
                _logger.LogInformation("Marked email {EmailId} as deleted status: {IsDeleted}", emailId, isDeleted);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to mark email {EmailId} as deleted status: {IsDeleted}", emailId, isDeleted);
                return false;
            }
        }
        
        /// <summary>
        /// Reassigns a message to another folder, storing the folder id as a DbObjectId built from
        /// its decimal string. ModifiedDate is refreshed in the same update.
        /// </summary>
        public async Task<bool> MoveToFolderAsync(long emailId, long folderId, CancellationToken cancellationToken = default)
        {
            try
            {
                var objectId = new DbObjectId(emailId.ToString());
                await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.Id == objectId)
                    .Set(e => e.FolderId, new DbObjectId(folderId.ToString()))
                    .Set(e => e.ModifiedDate, DateTime.UtcNow)
                    .Set(e => e.UpdatedAt, DateTime.UtcNow)
                    .UpdateAsync();
                
                _logger.LogInformation("Moved email {EmailId} to folder {FolderId}", emailId, folderId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to move email {EmailId} to folder {FolderId}", emailId, folderId);
                return false;
            }
        }
        
        /// <summary>
        /// Adds a named flag to a message only if the same name is not already recorded for that
        /// message. It returns true both when the flag is created and when it already existed, so
        /// repeated calls are harmless.
        /// </summary>
        public async Task<bool> AddFlagAsync(long emailId, string flag, CancellationToken cancellationToken = default)
        {
            try
            {
                // Check if flag already exists
                var existingFlag = await new TorroZo.Restme.MongoDb.MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>())
                    .Where(f => f.EmailId == emailId && f.FlagName == flag)
                    .SingleOrDefaultAsync();
                
                // An existing flag short-circuits the method, so FlaggedDate keeps the time of the
                // first add.
                if (existingFlag != null)
                {
                    _logger.LogInformation("Flag {Flag} already exists for email {EmailId}", flag, emailId);
                    return true;
                }
                
                // Create new flag
                var emailFlag = new EmailFlag
                {
                    EmailId = emailId.ToString(),
                    FlagName = flag,
                    FlaggedDate = DateTime.UtcNow,
                    EmailMessageId = emailId, Flag = flag, CreatedAt = DateTime.UtcNow // the same flag under the .2 piece's names
                };
                
                // The new flag stores the message id as its decimal string, and FlaggedDate is set
                // to the current UTC time.
                await new TorroZo.Restme.MongoDb.MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>())
                    .InsertOneAsync(emailFlag);
                await UpdateMessageFlagsAsync(emailId, new[] { new EmailFlag { Name = flag, Value = true } }, cancellationToken); // IMAP reads the message's own flags
                
                _logger.LogInformation("Added flag {Flag} to email {EmailId}", flag, emailId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add flag {Flag} to email {EmailId}", flag, emailId);
                return false;
            }
        }
        
        /// <summary>
        /// Deletes every flag record with this name for the message. It returns true even when none
        /// existed, so removing an absent flag is not an error.
        /// </summary>
        public async Task<bool> RemoveFlagAsync(long emailId, string flag, CancellationToken cancellationToken = default)
        {
            try
            {
                await new TorroZo.Restme.MongoDb.MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>())
                    .Where(f => f.EmailId == emailId && f.FlagName == flag)
                    .DeleteAsync();
                await UpdateMessageFlagsAsync(emailId, new[] { new EmailFlag { Name = flag, Value = false } }, cancellationToken);
                
                _logger.LogInformation("Removed flag {Flag} from email {EmailId}", flag, emailId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove flag {Flag} from email {EmailId}", flag, emailId);
                return false;
            }
        }
        
        /// <summary>
        /// Returns all flag records attached to the message, or an empty list when there are none.
        /// Errors are logged and rethrown.
        /// </summary>
        public async Task<List<EmailFlag>> GetFlagsAsync(long emailId, CancellationToken cancellationToken = default)
        {
            try
            {
                var flags = await new TorroZo.Restme.MongoDb.MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>())
                    .Where(f => f.EmailId == emailId)
                    .ToListAsync();
                
                return flags;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get flags for email {EmailId}", emailId);
                throw;
            }
        }
        
        /// <summary>
        /// Counts a mailbox's messages, optionally within one folder, using the same filters as
        /// GetEmailsAsync but without paging. The store's count is cast to int before returning.
        /// </summary>
        public async Task<int> GetEmailCountAsync(long mailboxId, long? folderId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                var query = new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.MailboxId == mailboxId);
                
                if (folderId.HasValue)
                {
                    query = query.Where(e => e.FolderId == folderId.Value);
                }
                
                var count = await query.CountAsync();
                return (int)count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get email count for mailbox {MailboxId} folder {FolderId}", mailboxId, folderId);
                throw;
            }
        }
        
        /// <summary>
        /// Adds the not-read condition to the mailbox filter before the optional folder filter. For
        /// example, 10 messages with 3 marked read gives 7.
        /// </summary>
        public async Task<int> GetUnreadCountAsync(long mailboxId, long? folderId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                var query = new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.MailboxId == mailboxId && !e.IsRead);
                
                if (folderId.HasValue)
                {
                    query = query.Where(e => e.FolderId == folderId.Value);
                }
                
                var count = await query.CountAsync();
                return (int)count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get unread count for mailbox {MailboxId} folder {FolderId}", mailboxId, folderId);
                throw;
            }
        }
        
        /// <summary>
        /// Loads every message in the mailbox and sums their Size values in memory. An empty
        /// mailbox gives 0.
        /// </summary>
        public async Task<long> GetMailboxSizeAsync(long mailboxId, CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId)
                    .ToListAsync();
                
                var totalSize = emails.Sum(e => (long)e.Size);
                return totalSize;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get mailbox size for mailbox {MailboxId}", mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Decides whether a mailbox can take additionalSize more bytes. It returns false when the
        /// mailbox record is missing, true when the quota is zero or negative, and otherwise
        /// compares current size plus the addition against the quota.
        /// </summary>
        public async Task<bool> CheckQuotaAsync(long mailboxId, int additionalSize = 0, CancellationToken cancellationToken = default)
        {
            try
            {
                // The current size is computed before the mailbox is looked up, so the full
                // message scan runs even when the mailbox turns out not to exist.
                var currentSize = await GetMailboxSizeAsync(mailboxId, cancellationToken);
                
                // Get quota from mailbox entity
                var objectId = new DbObjectId(mailboxId.ToString());
                var mailbox = await new TorroZo.Restme.MongoDb.MongoQuery<Mailbox>(_dbCentre.GetCollection<Mailbox>())
                    .Where(m => m.Id == objectId)
                    .SingleOrDefaultAsync();
                
                // A missing mailbox is treated as having no room, with a warning rather than an
                // exception.
                if (mailbox == null)
                {
                    _logger.LogWarning("Mailbox {MailboxId} not found for quota check", mailboxId);
                    return false;
                }
                
                var quota = mailbox.QuotaLimit;
                if (quota <= 0) return true; // No quota restrictions
                
                // The comparison is inclusive. With a quota of 1000 and a current size of 900, an
                // addition of 100 gives 1000 and passes, while 101 gives 1001 and fails.
                var hasQuotaSpace = (currentSize + additionalSize) <= quota;
                
                if (!hasQuotaSpace)
                {
                    _logger.LogWarning("Mailbox {MailboxId} quota exceeded. Current: {CurrentSize}, Additional: {AdditionalSize}, Quota: {Quota}", 
                        mailboxId, currentSize, additionalSize, quota);
                }
                
                return hasQuotaSpace;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check quota for mailbox {MailboxId}", mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Only logs the size change and returns true. No stored value is read or written here, and
        /// the catch block is reached only if logging throws.
        /// </summary>
        public async Task<bool> UpdateMailboxUsageAsync(long mailboxId, int sizeChange, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Mailbox {MailboxId} size changed by {SizeChange} bytes", mailboxId, sizeChange);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update mailbox usage for mailbox {MailboxId}", mailboxId);
                return false;
            }
        }
        
        /// <summary>
        /// Returns the newest count messages by ReceivedDate. Because CreateEmailAsync sets
        /// ReceivedDate at insert time, this is effectively the most recently stored messages
        /// first.
        /// </summary>
        public async Task<List<EmailMessage>> GetRecentEmailsAsync(long mailboxId, int count = 10, CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId)
                    .OrderByDescending(e => e.ReceivedDate)
                    .Take(count)
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get recent emails for mailbox {MailboxId}", mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Both bounds are inclusive. For example, a message received exactly at endDate is
        /// included, and results are sorted newest first.
        /// </summary>
        public async Task<List<EmailMessage>> GetEmailsByDateRangeAsync(long mailboxId, DateTime startDate, DateTime endDate, 
            CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId && 
                               e.ReceivedDate >= startDate && 
                               e.ReceivedDate <= endDate)
                    .OrderByDescending(e => e.ReceivedDate)
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get emails by date range for mailbox {MailboxId}", mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Uses exact equality on FromAddress, unlike SearchEmailsAsync's substring match, so the
        /// address must match in full.
        /// </summary>
        public async Task<List<EmailMessage>> GetEmailsBySenderAsync(long mailboxId, string senderAddress, CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId && e.FromAddress == senderAddress)
                    .OrderByDescending(e => e.ReceivedDate)
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get emails by sender {SenderAddress} for mailbox {MailboxId}", senderAddress, mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Matches recipientAddress as one whole entry of the ';'-joined ToAddresses, not as a
        /// substring. Results are sorted newest first.
        /// </summary>
        public async Task<List<EmailMessage>> GetEmailsByRecipientAsync(long mailboxId, string recipientAddress, CancellationToken cancellationToken = default)
        {
            try
            {
                var entry = new global::System.Text.RegularExpressions.Regex("(^|;)\\s*" + global::System.Text.RegularExpressions.Regex.Escape(recipientAddress) + "\\s*(;|$)");
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId && entry.IsMatch(e.ToAddresses))
                    .OrderByDescending(e => e.ReceivedDate)
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get emails by recipient {RecipientAddress} for mailbox {MailboxId}", recipientAddress, mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Returns messages flagged IsSpam in the mailbox, newest first by ReceivedDate.
        /// </summary>
        public async Task<List<EmailMessage>> GetSpamEmailsAsync(long mailboxId, CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId && e.IsSpam)
                    .OrderByDescending(e => e.ReceivedDate)
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get spam emails for mailbox {MailboxId}", mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Returns messages flagged IsQuarantined in the mailbox, newest first by ReceivedDate.
        /// </summary>
        public async Task<List<EmailMessage>> GetQuarantinedEmailsAsync(long mailboxId, CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId && e.IsQuarantined)
                    .OrderByDescending(e => e.ReceivedDate)
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get quarantined emails for mailbox {MailboxId}", mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Loads the messages whose ids are in emailIds and runs updateAction on each loaded
        /// object, then stamps ModifiedDate and saves it. Ids with no matching message are skipped,
        /// and the method returns true once the loop finishes.
        /// </summary>
        public async Task<bool> BulkUpdateEmailsAsync(List<long> emailIds, Action<EmailMessage> updateAction, 
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Each numeric id is converted to a DbObjectId the same way as in the single-item
                // methods, so the In-style Contains filter can compare against Id.
                var objectIds = emailIds.Select(id => new DbObjectId(id.ToString())).ToList();
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => objectIds.Contains(e.Id))
                    .ToListAsync();
                
                // updateAction runs before ModifiedDate is set, so a ModifiedDate assigned by the
                // action is overwritten.
                foreach (var email in emails)
                {
                    updateAction(email);
                    email.ModifiedDate = DateTime.UtcNow;
                    await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.Id == email.Id).UpdateOneAsync(email);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to bulk update emails");
                return false;
            }
        }
        
        /// <summary>
        /// Loads the listed messages, sets IsDeleted and ModifiedDate on each and saves it. An
        /// empty id list loads nothing and still returns true.
        /// </summary>
        public async Task<bool> BulkDeleteEmailsAsync(List<long> emailIds, 
            CancellationToken cancellationToken = default)
        {
            try
            {
                // For bulk deletion, mark as deleted instead of actual deletion
                var objectIds = emailIds.Select(id => new DbObjectId(id.ToString())).ToList();
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => objectIds.Contains(e.Id))
                    .ToListAsync();
                
                foreach (var email in emails)
                {
                    email.IsDeleted = true;
                    email.ModifiedDate = DateTime.UtcNow;
                    await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.Id == email.Id).UpdateOneAsync(email);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to bulk delete emails");
                return false;
            }
        }
        
        /// <summary>
        /// Loads the listed messages and assigns each the target folder, as a DbObjectId built
        /// from targetFolderId, plus a fresh ModifiedDate, and saves it.
        /// </summary>
        public async Task<bool> BulkMoveEmailsAsync(List<long> emailIds, long targetFolderId, 
            CancellationToken cancellationToken = default)
        {
            try
            {
                var objectIds = emailIds.Select(id => new DbObjectId(id.ToString())).ToList();
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => objectIds.Contains(e.Id))
                    .ToListAsync();
                
                foreach (var email in emails)
                {
                    email.FolderId = new DbObjectId(targetFolderId.ToString());
                    email.ModifiedDate = DateTime.UtcNow;
                    await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.Id == email.Id).UpdateOneAsync(email);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to bulk move emails");
                return false;
            }
        }
        
        /// <summary>
        /// Computes mailbox counts and total size from one full load of the mailbox's messages
        /// rather than separate store queries. An empty mailbox yields zero for every key.
        /// </summary>
        public async Task<Dictionary<string, int>> GetEmailStatisticsAsync(long mailboxId, CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.MailboxId == mailboxId)
                    .ToListAsync();
                
                // Each category is counted independently, so one message can count as both spam
                // and deleted. Enumerable.Sum over int values throws OverflowException if the size
                // total exceeds int range; the catch block logs and rethrows it.
                var statistics = new Dictionary<string, int>
                {
                    ["TotalEmails"] = emails.Count,
                    ["UnreadEmails"] = emails.Count(e => !e.IsRead),
                    ["SpamEmails"] = emails.Count(e => e.IsSpam),
                    ["QuarantinedEmails"] = emails.Count(e => e.IsQuarantined),
                    ["DeletedEmails"] = emails.Count(e => e.IsDeleted),
                    ["TotalSizeBytes"] = emails.Sum(e => e.Size)
                };
                
                return statistics;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get email statistics for mailbox {MailboxId}", mailboxId);
                throw;
            }
        }
        
        /// <summary>
        /// Selects soft-deleted messages whose ModifiedDate is strictly earlier than cutoffDate.
        /// Any later write that refreshes ModifiedDate, such as MarkAsReadAsync, pushes a message
        /// past the next cutoff.
        /// </summary>
        public async Task<List<EmailMessage>> GetEmailsForCleanupAsync(DateTime cutoffDate, CancellationToken cancellationToken = default)
        {
            try
            {
                var emails = await new TorroZo.Restme.MongoDb.MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(e => e.IsDeleted && e.ModifiedDate < cutoffDate)
                    .ToListAsync();
                
                return emails;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get emails for cleanup");
                throw;
            }
        }
        
        /// <summary>
        /// Permanently deletes every message returned by GetEmailsForCleanupAsync, one at a time,
        /// and logs how many succeeded.
        /// </summary>
        public async Task<bool> CleanupOldEmailsAsync(DateTime cutoffDate, CancellationToken cancellationToken = default)
        {
            try
            {
                var emailsToCleanup = await GetEmailsForCleanupAsync(cutoffDate, cancellationToken);
                var deletedCount = 0;
                
                foreach (var email in emailsToCleanup)
                {
                    // DeleteEmailAsync returns false instead of throwing, so one failed delete
                    // does not stop the loop; only successful ones are counted.
                    var result = await DeleteEmailAsync(long.Parse(email.Id.ToString()), cancellationToken);
                    if (result) deletedCount++;
                }
                
                _logger.LogInformation("Cleaned up {DeletedCount} old emails", deletedCount);
                // Returns true once the loop finishes, even if some deletes failed. False is
                // returned only when loading the candidates throws.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to cleanup old emails");
                return false;
            }
        }
        
        /// <summary>
        /// Finds the folder in the mailbox whose Path is folderPath.
        /// </summary>
        public async Task<MailboxFolder?> GetFolderByPathAsync(long mailboxId, string folderPath, CancellationToken cancellationToken = default)
        {
            try
            {
                var mailboxObjectId = new DbObjectId(mailboxId.ToString());
                var folders = await new TorroZo.Restme.MongoDb.MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                    .Where(f => f.MailboxId == mailboxObjectId && f.Path == folderPath)
                    .ToListAsync();
                
                // Takes the first match in the store's order when several folders match, and
                // returns null when none do.
                return folders.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get folder by path {FolderPath} for mailbox {MailboxId}", folderPath, mailboxId);
                return null;
            }
        }
    }
}
