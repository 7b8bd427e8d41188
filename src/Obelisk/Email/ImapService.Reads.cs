/*
 * Read-only queries over the mail store for folders and messages. Folder listings show only active
 * folders. Message listings, counts and sizes skip soft-deleted messages, so records hidden by
 * DeleteFolderAsync and DeleteMessageAsync vanish here. Only GetMessageAsync fetches by id with no
 * such filter. Each method logs errors and returns null, zero or an empty list instead of
 * throwing, so a caller cannot tell a failure from a missing record or an empty folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Threading.Tasks;
using Ical.Net;
using Ical.Net.DataTypes;
using Ical.Net.CalendarComponents;
using Microsoft.Extensions.Logging;
using MimeKit;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;
using MongoDB.Bson;
using MongoDB.Driver;

namespace TorroZo.Services.Obelisk.Email
{
    public partial class ImapService : IImapService
    {
        /// <summary>
        /// The path must match exactly within the given mailbox, and the folder must be active. A
        /// miss and an error both come back as null.
        /// </summary>
        public async Task<MailboxFolder?> GetFolderAsync(long mailboxId, string folderPath)
        {
            try
            {
                var folder = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                    .Where(f => f.MailboxId == new DbObjectId(mailboxId.ToString()) && f.Path == folderPath && f.IsActive)
                    .FirstOrDefaultAsync();
                return folder;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get folder {FolderPath} for mailbox {MailboxId}", folderPath, mailboxId);
                return null;
            }
        }
        
        /// <summary>
        /// Loads every live message of the folder into memory and adds their sizes. For example,
        /// messages of 1000, 2500 and 500 bytes give 4000. Casting each Size to long before summing
        /// keeps a large total from overflowing a narrower Size type.
        /// </summary>
        public async Task<long> GetFolderSizeAsync(long folderId)
        {
            try
            {
                var messages = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(m => m.FolderId == new DbObjectId(folderId.ToString()) && !m.IsDeleted)
                    .ToListAsync();
                return messages.Sum(m => (long)m.Size);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get folder size for folder {FolderId}", folderId);
                return 0;
            }
        }
        
        /// <summary>
        /// Returns the whole folder tree of the mailbox as one flat list, sorted by Name rather
        /// than by path, so children are not grouped under their parents.
        /// </summary>
        public async Task<List<MailboxFolder>> GetFoldersAsync(long mailboxId)
        {
            try
            {
                var folders = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                    .Where(f => f.MailboxId == new DbObjectId(mailboxId.ToString()) && f.IsActive)
                    .OrderBy(f => f.Name)
                    .ToListAsync();
                return folders;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get folders for mailbox {MailboxId}", mailboxId);
                return new List<MailboxFolder>();
            }
        }
        
        /// <summary>
        /// The count comes from the database rather than from loading messages, and is narrowed to
        /// int on return.
        /// </summary>
        public async Task<int> GetMessageCountAsync(long folderId)
        {
            try
            {
                var count = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(m => m.FolderId == new DbObjectId(folderId.ToString()) && !m.IsDeleted)
                    .CountAsync();
                return (int)count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get message count for folder {FolderId}", folderId);
                return 0;
            }
        }
        
        /// <summary>
        /// Pages run newest ReceivedDate first. Skip happens before Take, so offset 50 with limit
        /// 50 returns the 51st to 100th newest live messages.
        /// </summary>
        public async Task<List<EmailMessage>> GetMessagesAsync(long folderId, int offset = 0, int limit = 50)
        {
            try
            {
                var messages = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(m => m.FolderId == new DbObjectId(folderId.ToString()) && !m.IsDeleted)
                    .OrderByDescending(m => m.ReceivedDate)
                    .Skip(offset)
                    .Take(limit)
                    .ToListAsync();
                return messages;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get messages for folder {FolderId}", folderId);
                return new List<EmailMessage>();
            }
        }
        
        /// <summary>
        /// No IsDeleted filter here, so a soft-deleted message is still returned by its id until
        /// ExpungeAsync removes it.
        /// </summary>
        public async Task<EmailMessage?> GetMessageAsync(long messageId)
        {
            try
            {
                var message = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(m => m.Id == new DbObjectId(messageId.ToString()))
                    .FirstOrDefaultAsync();
                return message;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get message {MessageId}", messageId);
                return null;
            }
        }
    }
}
