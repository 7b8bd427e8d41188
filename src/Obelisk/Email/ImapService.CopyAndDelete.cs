/*
 * Copies a stored message into another folder and soft-deletes messages and folders in the
 * Mongo-backed mail store. Each method finds records by turning its numeric id into a DbObjectId
 * through its decimal string. A failed lookup returns false, and a catch that logs and returns
 * false wraps the work, so callers see any failure only as a false result. Copying inserts a new
 * message document, then separate recipient and attachment documents that point at it. Deleting
 * only marks records; messages flagged as deleted stay in storage until ExpungeAsync removes them.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;
using EmailMessage = TorroZo.Common.Obelisk.Email.EmailMessage;

namespace TorroZo.Services.Obelisk.Email;

public partial class ImapService : IImapService
{
	/// <summary>
	/// Both the original message and the target folder must exist before anything is written. The
	/// copy keeps the original's header MessageId, CreatedDate and MailboxId, but gets the new
	/// FolderId, fresh timestamps and an unread state. The inserts are separate calls, so if a
	/// later one throws, the message copy and any rows already inserted remain while false is
	/// returned.
	/// </summary>
	public async Task<bool> CopyMessageAsync(long messageId, long targetFolderId)
	{
		try
		{
			// Get original message
			var originalMessage = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
				.Where(m => m.Id == new DbObjectId(messageId.ToString()))
				.FirstOrDefaultAsync();

			if (originalMessage is null)
				return false;

			// Verify target folder exists
			var targetFolder = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
				.Where(f => f.Id == new DbObjectId(targetFolderId.ToString()))
				.FirstOrDefaultAsync();

			if (targetFolder is null)
				return false;

			// Create copy
			var copy = new EmailMessage
			{
				Subject = originalMessage.Subject,
				FromAddress = originalMessage.FromAddress,
				ToAddresses = originalMessage.ToAddresses,
				CcAddresses = originalMessage.CcAddresses,
				BccAddresses = originalMessage.BccAddresses,
				BodyText = originalMessage.BodyText,
				BodyHtml = originalMessage.BodyHtml,
				IsHtml = originalMessage.IsHtml,
				MessageId = originalMessage.MessageId,
				InReplyTo = originalMessage.InReplyTo,
				References = originalMessage.References,
				CreatedDate = originalMessage.CreatedDate,
				Size = originalMessage.Size,
				MailboxId = originalMessage.MailboxId,
				FolderId = new DbObjectId(targetFolderId.ToString()),
				IsRead = false, // Unread in new folder
				IsDeleted = false,
				CreatedAt = DateTime.UtcNow,
				UpdatedAt = DateTime.UtcNow
			};

			// The recipient and attachment documents below read copy.Id after this insert to link
			// back to the new message.
			await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).InsertOneAsync(copy);

			// Copy recipients
			foreach (var recipient in originalMessage.Recipients)
			{
				// Each recipient is re-created as its own document, keeping address and type, but
				// pointing at the copy instead of the original.
				var newRecipient = new EmailRecipient
				{
					EmailAddress = recipient.EmailAddress,
					RecipientType = recipient.RecipientType,
					EmailMessageId = copy.Id
				};
				await new MongoQuery<EmailRecipient>(_dbCentre.GetCollection<EmailRecipient>())
					.InsertOneAsync(newRecipient);
			}

			// Copy attachments
			foreach (var attachment in originalMessage.Attachments)
			{
				// New attachment rows carry file name, content type and size from the original,
				// with a fresh CreatedAt.
				var newAttachment = new EmailAttachment
				{
					FileName = attachment.FileName,
					ContentType = attachment.ContentType,
					Size = attachment.Size,
					EmailMessageId = copy.Id,
					CreatedAt = DateTime.UtcNow
				};
				await new MongoQuery<EmailAttachment>(_dbCentre.GetCollection<EmailAttachment>())
					.InsertOneAsync(newAttachment);
			}

			_logger.LogInformation("Copied message {MessageId} to folder {TargetFolderId}", messageId, targetFolderId);
			return true;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to copy message {MessageId} to folder {TargetFolderId}", messageId, targetFolderId);
			return false;
		}
	}

	/// <summary>
	/// A folder can be deleted only when it is empty and has no children. The message count has no
	/// IsDeleted filter, so soft-deleted messages still block deletion until ExpungeAsync has
	/// removed them.
	/// </summary>
	public async Task<bool> DeleteFolderAsync(long folderId)
	{
		try
		{
			var folder = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
				.Where(f => f.Id == new DbObjectId(folderId.ToString()))
				.FirstOrDefaultAsync();

			if (folder is null)
				return false;

			// Check if folder has messages
			var messageCount = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
				.Where(m => m.FolderId == new DbObjectId(folderId.ToString()))
				.CountAsync();

			if (messageCount > 0)
			{
				_logger.LogWarning("Cannot delete folder {FolderId} with {MessageCount} messages", folderId,
					messageCount);
				return false;
			}

			// Check if folder has subfolders
			var subfolderCount = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
				.Where(f => f.ParentPath == folder.Path)
				.CountAsync();

			// Any folder, active or not, whose ParentPath equals this folder's Path counts here
			// and blocks the delete.
			if (subfolderCount > 0)
			{
				_logger.LogWarning("Cannot delete folder {FolderId} with {SubfolderCount} subfolders", folderId,
					subfolderCount);
				return false;
			}

			// Soft delete by marking as inactive
			folder.IsActive = false;
			folder.UpdatedAt = DateTime.UtcNow;
			// Marking IsActive false hides the folder from GetFolderAsync and GetFoldersAsync,
			// which filter on it, while the document itself stays stored.
			await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>()).Where(f => f.Id == folder.Id).UpdateOneAsync(folder);

			_logger.LogInformation("Deleted folder {FolderId}", folderId);
			return true;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to delete folder {FolderId}", folderId);
			return false;
		}
	}

	/// <summary>
	/// Sets IsDeleted, which the listing, count, size and search queries exclude. For example, a
	/// folder reporting 10 messages reports 9 after this. The message is still returned by
	/// GetMessageAsync by id, and ExpungeAsync removes it for good.
	/// </summary>
	public async Task<bool> DeleteMessageAsync(long messageId)
	{
		try
		{
			var message = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
				.Where(m => m.Id == new DbObjectId(messageId.ToString()))
				.FirstOrDefaultAsync();

			if (message is null)
				return false;

			// Soft delete
			message.IsDeleted = true;
			message.UpdatedAt = DateTime.UtcNow;
			await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(m => m.Id == message.Id).UpdateOneAsync(message);

			_logger.LogInformation("Deleted message {MessageId}", messageId);
			return true;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to delete message {MessageId}", messageId);
			return false;
		}
	}
}
