/*
 * Integration tests for mail storage on MongoDB and attachment storage on S3. Each storage test
 * builds its own host, drops the four mail collections and seeds one mailbox with an INBOX folder
 * and an Archive folder whose path is nested. It then calls EmailStorageService to store, list,
 * search, flag, move, soft-delete and size messages. Database ids are DbObjectId values, but the
 * storage methods take numeric ids, so Id converts them. The attachment tests skip the database
 * and go through S3AttachmentStorageService, one of them with encryption switched on through
 * command-line configuration.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.Storage;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Obelisk mail storage: messages, flags, mailboxes and folders on MongoDB (EmailStorageService), attachments on S3
/// (S3AttachmentStorageService, s3rver at MailServer:S3:ServiceURL, bucket torrozo-mail)
/// </summary>
[Collection("db")]
public class MailStorageTests
{
    /// <summary>
    /// Drops the mail collections so that counts and sequential ids start from empty. The caller
    /// owns the returned host and disposes it with await using. The cast throws if a different
    /// IEmailStorageService implementation is registered.
    /// </summary>
    private static async Task<(WebApplication App, EmailStorageService Storage, DbCentre Db)> StartAsync(params string[] args)
    {
        var app = TestHost.Build(args);
        var db = app.Services.GetRequiredService<DbCentre>();
        foreach (var collection in new[] { "email_message", "email_flag", "mailbox", "mailbox_folder" })
            await db.Database.DropCollectionAsync(collection);
        return (app, (EmailStorageService)app.Services.GetRequiredService<IEmailStorageService>(), db);
    }

    /// <summary>
    /// The string form of a DbObjectId parses as a long, which is the id type the storage API
    /// takes.
    /// </summary>
    private static long Id(DbObjectId id) => long.Parse(id.ToString());

    /// <summary>
    /// A quota of 0, the default, means unlimited, as the quota tests show.
    /// </summary>
    private static async Task<(long Mailbox, long Inbox, long Archive)> SeedMailboxAsync(DbCentre db, long quota = 0)
    {
        var mailbox = await db.Mailboxes.InsertOneAsync(new Mailbox { EmailAddress = "ann@localhost", IsActive = true, QuotaSize = quota });
        var inbox = await db.GetQuery<MailboxFolder>().InsertOneAsync(new MailboxFolder { MailboxId = mailbox.Id, Name = "INBOX", FolderName = "INBOX", Path = "INBOX", IsActive = true });
        // The Archive folder's Path "Archive/2024" differs from its Name, so path lookups can be
        // told apart from name lookups.
        var archive = await db.GetQuery<MailboxFolder>().InsertOneAsync(new MailboxFolder { MailboxId = mailbox.Id, Name = "Archive", FolderName = "Archive", Path = "Archive/2024", IsActive = true });
        return (Id(mailbox.Id), Id(inbox.Id), Id(archive.Id));
    }

    /// <summary>
    /// The Message-ID is built from the subject, so two mails with the same subject share a
    /// Message-ID, which models redelivery.
    /// </summary>
    private static EmailMessage Mail(long mailbox, long folder, string subject, string body = "hello", int size = 100, string to = "ann@localhost") => new()
    {
        MailboxId = mailbox, FolderId = folder, MessageId = $"<{subject}@localhost>", Subject = subject, FromAddress = "bob@localhost",
        ToAddresses = to, BodyText = body, Size = size
    };

    [Fact]
    public async Task Store_and_read_by_id_and_message_id()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (mailbox, inbox, _) = await SeedMailboxAsync(db);

        var first = await storage.StoreEmailAsync(Mail(mailbox, inbox, "one"));
        var second = await storage.StoreEmailAsync(Mail(mailbox, inbox, "two"));

        // Consecutive stores get consecutive numeric ids, for example 7 and then 8.
        Assert.Equal(Id(first.Id) + 1, Id(second.Id));
        Assert.True(first.CreatedDate > DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal("one", (await storage.GetEmailAsync(Id(first.Id)))!.Subject);
        Assert.Equal("two", (await storage.GetMessageAsync(Id(second.Id)))!.Subject);
        Assert.Equal(Id(second.Id), Id((await storage.GetEmailByMessageIdAsync("<two@localhost>"))!.Id));
        // Storing the same Message-ID again must not break lookup by Message-ID.
        await storage.StoreEmailAsync(Mail(mailbox, inbox, "two")); // the same message delivered again
        Assert.Equal("two", (await storage.GetEmailByMessageIdAsync("<two@localhost>"))?.Subject);
        // An unknown id yields null, not an exception.
        Assert.Null(await storage.GetEmailAsync(999999));
    }

    [Fact]
    public async Task Lists_by_mailbox_folder_and_recipient()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (mailbox, inbox, archive) = await SeedMailboxAsync(db);
        // Multiple recipients are separated by ';' in ToAddresses.
        await storage.StoreEmailAsync(Mail(mailbox, inbox, "a", to: "ann@localhost;joe@localhost"));
        await storage.StoreEmailAsync(Mail(mailbox, inbox, "b", to: "joann@localhost"));
        var c = await storage.StoreEmailAsync(Mail(mailbox, archive, "c"));

        // Passing null as the folder lists every folder in the mailbox.
        Assert.Equal(3, (await storage.GetEmailsAsync(mailbox, null, 0, 50, CancellationToken.None)).Count);
        Assert.Equal(["a", "b"], (await storage.GetEmailsAsync(mailbox, inbox, 0, 50, CancellationToken.None)).Select(e => e.Subject).Order());
        // The second argument is a skip count in store order: of "a" then "b", skipping one leaves
        // "b".
        Assert.Equal(["b"], (await storage.GetMessagesAsync(inbox, 1, 10)).Select(e => e.Subject));
        Assert.Equal(2, await storage.GetMessageCountAsync(inbox, CancellationToken.None));
        // whole entries of ToAddresses: "ann@localhost" is not matched inside "joann@localhost"
        Assert.Equal(["a", "c"], (await storage.GetEmailsByRecipientAsync(mailbox, "ann@localhost", CancellationToken.None)).Select(e => e.Subject).Order());
        Assert.Equal(["a"], (await storage.GetEmailsByRecipientAsync(mailbox, "joe@localhost", CancellationToken.None)).Select(e => e.Subject));

        // Moving "c" into INBOX and then copying it to Archive leaves the original in INBOX and a
        // copy in Archive, so INBOX counts three.
        Assert.True(await storage.MoveMessageAsync(Id(c.Id), inbox));
        Assert.True(await storage.CopyMessageAsync(Id(c.Id), archive));
        Assert.Equal(3, await storage.GetMessageCountAsync(inbox, CancellationToken.None));
        Assert.Equal(["c"], (await storage.GetMessagesAsync(archive, 0, 10)).Select(e => e.Subject));
    }

    [Fact]
    public async Task Search_matches_subject_sender_and_body()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (mailbox, inbox, archive) = await SeedMailboxAsync(db);
        await storage.StoreEmailAsync(Mail(mailbox, inbox, "invoice", "pay soon"));
        await storage.StoreEmailAsync(Mail(mailbox, archive, "lunch", "the invoice is attached"));
        await storage.StoreEmailAsync(Mail(mailbox, inbox, "news", "nothing"));

        // A mailbox-wide search matches "invoice" in one subject and one body, across both
        // folders.
        Assert.Equal(["invoice", "lunch"], (await storage.SearchEmailsAsync(mailbox, "invoice", CancellationToken.None)).Select(e => e.Subject).Order());
        // The folder-scoped search sees only INBOX, so the Archive message whose body matches is
        // left out.
        Assert.Equal(["invoice"], (await storage.SearchMessagesAsync(inbox, "invoice")).Select(e => e.Subject));
        // All three mails share the sender bob@localhost, so a partial sender address matches each
        // of them.
        Assert.Equal(3, (await storage.SearchEmailsAsync(mailbox, "bob@", CancellationToken.None)).Count);
    }

    [Fact]
    public async Task Update_persists_the_message()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (mailbox, inbox, archive) = await SeedMailboxAsync(db);
        var mail = await storage.StoreEmailAsync(Mail(mailbox, inbox, "draft"));

        mail.Subject = "final";
        Assert.True(await storage.UpdateEmailAsync(mail, CancellationToken.None));
        var read = (await storage.GetEmailAsync(Id(mail.Id)))!;
        Assert.Equal("final", read.Subject);
        // Updating stamps UpdatedAt, so a recent value shows the write went through the service.
        Assert.True(read.UpdatedAt > DateTime.UtcNow.AddMinutes(-1));

        read.Subject = "again";
        Assert.True(await storage.UpdateEmailAsync(read)); // the no-token piece writes too
        // A folder move keeps fields written by an earlier update: the subject stays "again".
        Assert.True(await storage.MoveEmailToFolderAsync(Id(mail.Id), archive));
        read = (await storage.GetEmailAsync(Id(mail.Id)))!;
        Assert.Equal(("again", archive), (read.Subject, Id(read.FolderId!.Value)));

        // The bulk update applies the callback to each listed message and saves it.
        Assert.True(await storage.BulkUpdateEmailsAsync([Id(mail.Id)], m => m.Subject = "bulk"));
        Assert.True(await storage.BulkMoveEmailsAsync([Id(mail.Id)], inbox));
        // Bulk delete is soft: the record is still found directly in the collection with IsDeleted
        // set, in the folder the bulk move gave it.
        Assert.True(await storage.BulkDeleteEmailsAsync([Id(mail.Id)]));
        read = (await db.GetQuery<EmailMessage>().Where(e => e.Id == mail.Id).FirstOrDefaultAsync())!;
        Assert.Equal(("bulk", inbox, true), (read.Subject, Id(read.FolderId!.Value), read.IsDeleted));
    }

    [Fact]
    public async Task Read_and_flag_changes_merge_by_name_and_mirror_seen_and_deleted()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (mailbox, inbox, _) = await SeedMailboxAsync(db);
        var id = Id((await storage.StoreEmailAsync(Mail(mailbox, inbox, "m"))).Id);

        // Marking the only INBOX message read drops the folder's unread count to 0.
        Assert.True(await storage.MarkAsReadAsync(id));
        Assert.Equal(0, await storage.GetUnreadCountAsync(inbox, CancellationToken.None));

        // Each call passes one flag, and flags are merged by name rather than replaced, so all
        // three remain afterwards.
        Assert.True(await storage.UpdateMessageFlagsAsync(id, [new EmailFlag { Name = "$Important", Value = true }]));
        Assert.True(await storage.UpdateMessageFlagsAsync(id, [new EmailFlag { Name = EmailFlags.Seen, Value = false, IsSystemFlag = true }]));
        Assert.True(await storage.UpdateMessageFlagsAsync(id, [new EmailFlag { Name = EmailFlags.Deleted, Value = true, IsSystemFlag = true }]));
        var mail = (await storage.GetEmailAsync(id))!;
        // Sorting by ordinal name makes the expected order independent of the order in which flags
        // are stored.
        Assert.Equal([("$Important", true), (EmailFlags.Deleted, true), (EmailFlags.Seen, false)],
            mail.Flags!.Select(f => (f.Name, f.Value)).OrderBy(f => f.Name, StringComparer.Ordinal));
        // The Seen and Deleted system flags are mirrored into IsRead and IsDeleted, so setting
        // Seen to false makes the message unread again.
        Assert.Equal((false, true), (mail.IsRead, mail.IsDeleted));
        Assert.Equal(1, await storage.GetUnreadCountAsync(inbox, CancellationToken.None));
        // Flag updates on an unknown message return false.
        Assert.False(await storage.UpdateMessageFlagsAsync(999999, [new EmailFlag { Name = EmailFlags.Seen, Value = true }]));

        // flag documents: idempotent add, found by GetFlagsAsync, removed
        Assert.True(await storage.AddFlagAsync(id, "\\Flagged"));
        // Adding an existing flag again still reports success and, as the next line shows, creates
        // no duplicate.
        Assert.True(await storage.AddFlagAsync(id, "\\Flagged"));
        // These flag documents are kept apart from the message's Flags list, where $Important and
        // the system flags live.
        Assert.Equal(["\\Flagged"], (await storage.GetFlagsAsync(id)).Select(f => f.FlagName));
        Assert.True(await storage.RemoveFlagAsync(id, "\\Flagged"));
        Assert.Empty(await storage.GetFlagsAsync(id));
    }

    [Fact]
    public async Task Soft_delete_then_cleanup_removes_only_deleted_messages()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (mailbox, inbox, _) = await SeedMailboxAsync(db);
        var gone = Id((await storage.StoreEmailAsync(Mail(mailbox, inbox, "gone"))).Id);
        var back = Id((await storage.StoreEmailAsync(Mail(mailbox, inbox, "back"))).Id);
        var piece = Id((await storage.StoreEmailAsync(Mail(mailbox, inbox, "piece"))).Id);
        var kept = Id((await storage.StoreEmailAsync(Mail(mailbox, inbox, "kept"))).Id);

        Assert.True(await storage.MarkAsDeletedAsync(gone));
        // A soft-deleted message is still returned by GetEmailAsync, now with DeletedDate set.
        Assert.NotNull((await storage.GetEmailAsync(gone))!.DeletedDate);
        Assert.True(await storage.MarkAsDeletedAsync(back));
        // Passing false restores the message and clears DeletedDate.
        Assert.True(await storage.MarkAsDeletedAsync(back, false));
        Assert.Null((await storage.GetEmailAsync(back))!.DeletedDate);
        Assert.True(await storage.MarkEmailAsDeletedAsync(piece)); // the .2 piece writes too
        Assert.Equal(4, await storage.GetEmailCountAsync(mailbox)); // counts include soft-deleted messages

        // With a cutoff one minute ahead, every message still soft-deleted is purged: "gone" and
        // "piece". The restored "back" and the untouched "kept" remain.
        Assert.True(await storage.CleanupOldEmailsAsync(DateTime.UtcNow.AddMinutes(1)));
        Assert.Equal(["back", "kept"], (await storage.GetEmailsAsync(mailbox, null, 0, 50, CancellationToken.None)).Select(e => e.Subject).Order());
        // Unlike soft delete, DeleteMessageAsync removes the record, so GetEmailAsync then returns
        // null.
        Assert.True(await storage.DeleteMessageAsync(kept));
        Assert.Null(await storage.GetEmailAsync(kept));
    }

    [Fact]
    public async Task Mailbox_size_and_quota()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (mailbox, inbox, _) = await SeedMailboxAsync(db, quota: 1000);
        await storage.StoreEmailAsync(Mail(mailbox, inbox, "a", size: 400));
        await storage.StoreEmailAsync(Mail(mailbox, inbox, "b", size: 500));

        // The mailbox size is the sum of message sizes: 400 + 500 = 900.
        Assert.Equal(900, await storage.GetMailboxSizeAsync(mailbox, CancellationToken.None));
        // QuotaLimit on the returned mailbox carries the seeded QuotaSize.
        Assert.Equal(1000, (await storage.GetMailboxAsync(mailbox))!.QuotaLimit);
        // 900 already used plus 100 more is exactly 1000, which still fits.
        Assert.True(await storage.CheckQuotaAsync(mailbox, 100));
        Assert.False(await storage.CheckQuotaExceededAsync(mailbox, 100));
        await storage.StoreEmailAsync(Mail(mailbox, inbox, "c", size: int.MaxValue));
        // The size is summed as a long: 900 + 2147483647 = 2147484547.
        Assert.Equal(900L + int.MaxValue, await storage.GetMailboxSizeAsync(mailbox, CancellationToken.None)); // past the int range
    }

    [Fact]
    public async Task Quota_is_inclusive_unlimited_at_zero_and_refused_for_a_missing_mailbox()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (limited, inbox, _) = await SeedMailboxAsync(db, quota: 1000);
        // The second mailbox has quota 0, and its 900-byte message leaves it open to any further
        // size.
        var (unlimited, other, _) = await SeedMailboxAsync(db, quota: 0);
        await storage.StoreEmailAsync(Mail(limited, inbox, "a", size: 900));
        await storage.StoreEmailAsync(Mail(unlimited, other, "b", size: 900));

        // The limit is inclusive: 900 + 100 = 1000 is allowed, 900 + 101 = 1001 is refused, and
        // CheckQuotaExceededAsync reports the opposite.
        Assert.True(await storage.CheckQuotaAsync(limited, 100));
        Assert.False(await storage.CheckQuotaAsync(limited, 101));
        Assert.True(await storage.CheckQuotaExceededAsync(limited, 101));
        Assert.True(await storage.CheckQuotaAsync(unlimited, 1_000_000));
        // A mailbox that does not exist is refused rather than treated as unlimited.
        Assert.False(await storage.CheckQuotaAsync(999999, 1));
    }

    [Fact]
    public async Task Folder_lookups()
    {
        var (app, storage, db) = await StartAsync();
        await using var _ = app;
        var (mailbox, inbox, archive) = await SeedMailboxAsync(db);

        Assert.Equal(["Archive", "INBOX"], (await storage.GetFoldersAsync(mailbox)).Select(f => f.Name).Order());
        Assert.Equal("Archive/2024", (await storage.GetFolderAsync(archive))!.Path);
        Assert.Equal(inbox, Id((await storage.GetFolderByPathAsync(mailbox, "INBOX", CancellationToken.None))!.Id));
        Assert.Equal(archive, Id((await storage.GetFolderByPathAsync(mailbox, "Archive/2024", CancellationToken.None))!.Id)); // nested path
        // The overload without a token matches the full Path just as the token overload does.
        Assert.Equal(archive, Id((await storage.GetFolderByPathAsync(mailbox, "Archive/2024"))!.Id)); // exact Path piece
        Assert.Null(await storage.GetFolderByPathAsync(mailbox, "Sent", CancellationToken.None));
        // Path lookup needs the whole path, so the folder's Name "Archive" alone finds nothing.
        Assert.Null(await storage.GetFolderByPathAsync(mailbox, "Archive", CancellationToken.None)); // only part of "Archive/2024"
        Assert.Equal("ann@localhost", (await storage.GetMailboxAsync(mailbox))!.EmailAddress);
    }

    [Fact]
    public async Task Attachment_stored_to_and_read_back_from_S3_with_checksum()
    {
        // The attachment tests use S3 only, so no collections are dropped.
        await using var app = TestHost.Build();
        var s3 = (S3AttachmentStorageService)app.Services.GetRequiredService<IAttachmentStorageService>();
        var content = Encoding.UTF8.GetBytes("quarterly figures");
        var attachment = new EmailAttachment { EmailMessageId = 42, FileName = "report.txt", ContentType = "text/plain", Size = content.Length };

        var key = await s3.StoreAttachmentAsync(attachment, new MemoryStream(content));

        // Keys follow attachments/UTC date/message id/32 hex characters/file name. The random hex
        // segment keeps two files of the same name apart.
        Assert.Matches($"^attachments/{DateTime.UtcNow:yyyy/MM/dd}/42/[0-9a-f]{{32}}/report.txt$", key);
        // Storing sets the attachment's Checksum to the base64 SHA-256 of the content.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(content)), attachment.Checksum);
        var read = await s3.GetAttachmentBytesAsync(attachment);
        Assert.Equal(content, read);
        var sameName = new EmailAttachment { EmailMessageId = 42, FileName = "report.txt", ContentType = "text/plain", Size = 5 };
        Assert.NotEqual(key, await s3.StoreAttachmentAsync(sameName, new MemoryStream(Encoding.UTF8.GetBytes("other"))));
        Assert.Equal(content, await s3.GetAttachmentBytesAsync(attachment)); // a second file of the same name leaves the first
        Assert.True(await s3.VerifyChecksumAsync(attachment, new MemoryStream(read!)));
        Assert.True(await s3.AttachmentExistsAsync(attachment));
        // Other tests may write to the same bucket, so only a lower bound on the count is
        // asserted.
        Assert.True((await s3.GetStorageStatisticsAsync())["TotalCount"] >= 1);
        Assert.True(await s3.IsAttachmentAllowedAsync("report.txt", "text/plain", content.Length));
        // An .exe file with a generic binary type is refused, regardless of its size.
        Assert.False(await s3.IsAttachmentAllowedAsync("run.exe", "application/octet-stream", 10));
        Assert.True(await s3.DeleteAttachmentAsync(key));
        // After deletion, a lookup by key yields null.
        Assert.Null(await s3.GetAttachmentAsync(key));
    }

    [Fact]
    public async Task Attachment_encrypted_on_S3_when_enabled_and_decrypted_on_read()
    {
        // The command-line arguments override configuration to switch on encryption with this key.
        await using var app = TestHost.Build("--MailServer:S3Storage:EnableEncryption=true", "--MailServer:S3Storage:EncryptionKey=mail-attachment-key");
        var s3 = (S3AttachmentStorageService)app.Services.GetRequiredService<IAttachmentStorageService>();
        var content = Encoding.UTF8.GetBytes("secret contract text");
        var attachment = new EmailAttachment { EmailMessageId = 43, FileName = "contract.txt", ContentType = "text/plain", Size = content.Length };

        // The attachment is first stored in plain form. EncryptAttachmentAsync then rewrites its
        // object with encrypted content.
        await s3.StoreAttachmentAsync(attachment, new MemoryStream(content));
        Assert.True(await s3.EncryptAttachmentAsync(attachment, new MemoryStream(content)));

        Assert.True(await s3.IsAttachmentEncryptedAsync(attachment));
        Assert.NotEqual(content, await s3.GetAttachmentBytesAsync(attachment)); // stored bytes are the IV + cipher text
        using var plain = new MemoryStream();
        await (await s3.DecryptAttachmentAsync(attachment))!.CopyToAsync(plain);
        Assert.Equal(content, plain.ToArray());
        // The checksum refers to the plaintext, so it still verifies after decryption.
        Assert.True(await s3.VerifyChecksumAsync(attachment, new MemoryStream(plain.ToArray())));
    }
}
