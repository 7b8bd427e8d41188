/*
 * Tests the IMAP server over real sockets, mostly with MailKit's ImapClient and in places with raw
 * tagged IMAP lines over TcpClient. For each test, InitializeAsync builds a host on fixed ports,
 * drops the four mail collections and seeds users, mailboxes, folders and messages straight into
 * the database, then starts the host. DisposeAsync stops the host after the test. Database record
 * ids double as IMAP UIDs. Assertions read records back through DbCentre, so they check what the
 * server actually stored rather than only what it answered. The "db" collection keeps these tests
 * from running in parallel with other tests that share the database.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.Email;
using Xunit;
using ISmtpService = TorroZo.Services.Obelisk.Email.ISmtpService;

namespace TorroZo.Services.Tests;

/// <summary>
/// The IMAP server (ImapServerService, ImapSession, ImapService) driven by MailKit's ImapClient on its own ports:
/// ann@localhost owns INBOX (two messages, one read), Sent and Trash; bob@localhost owns a message of his own
/// </summary>
[Collection("db")]
public class ImapServerTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed ports let the binding test below occupy Port with its own listener before rebuilding
    /// the host.
    /// </summary>
    private const int Port = 11243, SecurePort = 11244;
    /// <summary>
    /// The space in the password forces LOGIN to quote it, which the raw-socket tests send by hand.
    /// </summary>
    private const string User = "ann@localhost", Password = "pass word";

    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// Record ids kept from seeding; _annInbox + 1 is relied on to be ann's Sent folder.
    /// </summary>
    private long _annMailbox, _annInbox, _bobMailbox, _bobMessage;

    /// <summary>
    /// Assumes the id's string form is a decimal number; long.Parse throws otherwise.
    /// </summary>
    private static long Id(DbObjectId id) => long.Parse(id.ToString());

    private static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // Stored as "PBKDF2$1000$salt$hash": a 16-byte random salt, 1000 iterations of PBKDF2 with
        // SHA-256 and a 32-byte key, salt and key base64-encoded. Sign-in must verify against this
        // form for the tests to authenticate.
        return $"PBKDF2$1000${Convert.ToBase64String(salt)}${Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 1000, HashAlgorithmName.SHA256, 32))}";
    }

    public async Task InitializeAsync()
    {
        _app = TestHost.Build($"--MailServer:Imap:Port={Port}", $"--MailServer:Imap:SecurePort={SecurePort}");
        _db = _app.Services.GetRequiredService<DbCentre>();
        // Dropping the collections first means each test sees only the data seeded here, so counts
        // such as ann's two inbox messages hold.
        foreach (var collection in new[] { "mail_user", "mailbox", "mailbox_folder", "email_message" })
            await _db.Database.DropCollectionAsync(collection);
        await _db.GetQuery<MailUser>().InsertOneAsync(new MailUser { Username = User, PasswordHash = Hash(Password), IsActive = true });
        (_annMailbox, _annInbox) = await SeedMailboxAsync(User);
        // Seeding order fixes the IMAP order: First is sequence 1 and already read, Second is
        // sequence 2 and unread.
        await SeedMessageAsync(_annMailbox, _annInbox, "First", isRead: true);
        await SeedMessageAsync(_annMailbox, _annInbox, "Second");
        (_bobMailbox, var bobInbox) = await SeedMailboxAsync("bob@localhost");
        _bobMessage = await SeedMessageAsync(_bobMailbox, bobInbox, "Bob's own");
        // The host starts only after seeding. Its listeners still bind in the background, which
        // ConnectAsync waits out.
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private async Task<(long Mailbox, long Inbox)> SeedMailboxAsync(string address)
    {
        // Folders are inserted as INBOX, Sent, Trash. The ternary keeps the first folder's id, so
        // the INBOX id is returned.
        var mailbox = await _db.GetQuery<Mailbox>().InsertOneAsync(new Mailbox { EmailAddress = address, IsActive = true });
        long inbox = 0;
        foreach (var name in new[] { "INBOX", "Sent", "Trash" })
        {
            var folder = await _db.GetQuery<MailboxFolder>().InsertOneAsync(new MailboxFolder { MailboxId = mailbox.Id, Name = name, FolderName = name, Path = name, ParentPath = "", IsActive = true });
            inbox = inbox == 0 ? Id(folder.Id) : inbox;
        }
        return (Id(mailbox.Id), inbox);
    }

    /// <summary>
    /// Every message comes from Carl and is addressed to ann, even in bob's mailbox. A fresh
    /// Message-ID keeps each record distinct.
    /// </summary>
    private async Task<long> SeedMessageAsync(long mailbox, long folder, string subject, bool isRead = false) =>
        Id((await _db.GetQuery<EmailMessage>().InsertOneAsync(new EmailMessage
        {
            MailboxId = mailbox, FolderId = folder, Subject = subject, FromAddress = "carl@localhost", FromName = "Carl", ToAddresses = User,
            MessageId = $"<{Guid.NewGuid():N}@localhost>", BodyText = $"Body of {subject}", IsRead = isRead, ReceivedDate = DateTime.UtcNow
        })).Id);

    /// <summary>
    /// Casting to MimePart throws for a multipart entity. DecodeTo undoes the transfer encoding, so
    /// the bytes compare with the original attachment.
    /// </summary>
    private static byte[] Decoded(MimeEntity part)
    {
        using var content = new MemoryStream();
        ((MimePart)part).Content.DecodeTo(content);
        return content.ToArray();
    }

    /// <summary>
    /// Reads straight from the database, so it shows the server's writes. The null-forgiving
    /// operator hides a missing record until a property is used.
    /// </summary>
    private Task<EmailMessage> MessageAsync(long id) => _db.GetQuery<EmailMessage>().Where(m => m.Id == new DbObjectId(id.ToString())).FirstOrDefaultAsync()!;

    internal static async Task<ImapClient> ConnectAsync(int port = Port)
    {
        var client = new ImapClient();
        // Gives up after 50 retries about 100 ms apart, so roughly five seconds. On the 51st
        // failure the when filter is false and the SocketException propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Always connects without TLS, whichever port is given.
                await client.ConnectAsync("127.0.0.1", port, SecureSocketOptions.None);
                return client;
            }
            catch (SocketException) when (attempt < 50)
            {
                await Task.Delay(100); // the hosted service binds its ports in the background
            }
        }
    }

    private static async Task<ImapClient> SignInAsync(int port = Port)
    {
        var client = await ConnectAsync(port);
        await client.AuthenticateAsync(User, Password);
        return client;
    }

    [Fact]
    public async Task Signs_in_with_LOGIN_and_AUTHENTICATE_PLAIN_and_refuses_a_wrong_password()
    {
        using var plain = await ConnectAsync();
        // Only PLAIN is advertised, so AuthenticateAsync uses AUTHENTICATE PLAIN.
        Assert.Equal(["PLAIN"], plain.AuthenticationMechanisms);
        // A refused attempt must leave the connection open for the next attempt on the same
        // client.
        await Assert.ThrowsAsync<AuthenticationException>(() => plain.AuthenticateAsync(User, "wrong"));
        await plain.AuthenticateAsync(User, Password); // AUTHENTICATE PLAIN
        Assert.True(plain.IsAuthenticated);

        using var login = await ConnectAsync();
        login.AuthenticationMechanisms.Clear(); // MailKit then sends LOGIN "ann@localhost" "pass word"
        await Assert.ThrowsAsync<AuthenticationException>(() => login.AuthenticateAsync(User, "pass"));
        await login.AuthenticateAsync(User, Password);
        Assert.Equal("/", login.PersonalNamespaces[0].DirectorySeparator.ToString()); // from LIST "" ""
        await login.DisconnectAsync(true);
        Assert.False(login.IsConnected);
    }

    [Fact]
    public async Task Lists_selects_and_manages_folders()
    {
        using var client = await SignInAsync();
        var personal = client.GetFolder(client.PersonalNamespaces[0]);
        // Order() is applied because the order of LIST replies is not asserted.
        Assert.Equal(["INBOX", "Sent", "Trash"], (await client.GetFoldersAsync(client.PersonalNamespaces[0])).Select(f => f.FullName).Order());
        Assert.Equal(["INBOX", "Sent", "Trash"], (await personal.GetSubfoldersAsync()).Select(f => f.FullName).Order()); // LIST "" "%"

        await client.Inbox.StatusAsync(StatusItems.Count | StatusItems.Unread);
        // Two inbox messages, and only Second is unread.
        Assert.Equal((2, 1), (client.Inbox.Count, client.Inbox.Unread));
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // FirstUnread is zero-based, so 1 is Second. EXAMINE must report the folder read-only.
        Assert.Equal((2, 1, FolderAccess.ReadOnly), (client.Inbox.Count, client.Inbox.FirstUnread, client.Inbox.Access));
        var sent = await client.GetFolderAsync("Sent");
        await sent.OpenAsync(FolderAccess.ReadWrite);
        Assert.Equal(0, sent.Count);

        // The folder is created at the top level of the personal namespace.
        var projects = await personal.CreateAsync("Projects", true);
        // MailKit renames the same folder object, so the DeleteAsync below removes "Archive".
        await projects.RenameAsync(personal, "Archive");
        Assert.Contains("Archive", (await client.GetFoldersAsync(client.PersonalNamespaces[0])).Select(f => f.FullName));
        await projects.DeleteAsync();
        Assert.DoesNotContain("Archive", (await client.GetFoldersAsync(client.PersonalNamespaces[0])).Select(f => f.FullName));
        await Assert.ThrowsAsync<ImapCommandException>(() => sent.DeleteAsync()); // a system folder stays
    }

    [Fact]
    public async Task Appends_searches_fetches_stores_copies_and_expunges()
    {
        using var client = await SignInAsync();
        var inbox = client.Inbox;
        var mime = new MimeMessage(new[] { new MailboxAddress("Dora", "dora@localhost") }, new[] { new MailboxAddress("", User) }, "Appended note",
            new BodyBuilder { TextBody = "Plain words", HtmlBody = "<p>Plain words</p>" }.ToMessageBody());
        // Appended before the folder is opened, so the count of 3 comes from the SELECT that
        // follows.
        await inbox.AppendAsync(mime);
        await inbox.OpenAsync(FolderAccess.ReadWrite);
        Assert.Equal(3, inbox.Count);

        // The lower-case "appended" still matches "Appended note", so subject search has to ignore
        // case.
        var uids = await inbox.SearchAsync(SearchQuery.SubjectContains("appended"));
        Assert.Single(uids);
        Assert.Equal(uids, await inbox.SearchAsync(SearchQuery.FromContains("dora").And(SearchQuery.NotSeen)));
        // Second and the appended message are unseen; First was seeded read.
        Assert.Equal(2, (await inbox.SearchAsync(SearchQuery.NotSeen)).Count);
        // Seeded messages store only BodyText, and a full-text search must reach it.
        Assert.Single(await inbox.SearchAsync(SearchQuery.MessageContains("Body of First")));
        Assert.Equal(3, (await inbox.SearchAsync(SearchQuery.All)).Count);

        var message = await inbox.GetMessageAsync(uids[0]);
        Assert.Equal(("Appended note", "dora@localhost", "Plain words", "<p>Plain words</p>"), (message.Subject, message.From.Mailboxes.Single().Address, message.TextBody.Trim(), message.HtmlBody.Trim()));
        Assert.Equal("Appended note", (await inbox.GetHeadersAsync(uids[0]))[HeaderId.Subject]);
        var summaries = await inbox.FetchAsync(0, -1, new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope | MessageSummaryItems.Size | MessageSummaryItems.InternalDate));
        // Fetch 0 to -1 means 1:*, answered in seeding then append order.
        Assert.Equal(["First", "Second", "Appended note"], summaries.Select(s => s.Envelope.Subject));
        // First's IsRead becomes the \Seen flag, and its sender name and address reach the
        // envelope.
        Assert.Equal(("Carl", "carl@localhost", MessageFlags.Seen), (summaries[0].Envelope.From.Mailboxes.Single().Name, summaries[0].Envelope.From.Mailboxes.Single().Address, summaries[0].Flags));
        Assert.True(summaries.All(s => s.Size > 0 && s.InternalDate > DateTimeOffset.UtcNow.AddHours(-1)));
        Assert.Equal("Body of Second", (await inbox.GetMessageAsync(1)).TextBody.Trim()); // FETCH 2 (BODY.PEEK[])

        var trash = await client.GetFolderAsync("Trash");
        // The copy is made before the flags change, so the Trash copy carries neither \Deleted nor
        // \Seen.
        await inbox.CopyToAsync(uids[0], trash);
        await inbox.AddFlagsAsync(uids[0], MessageFlags.Seen | MessageFlags.Deleted, true);
        Assert.Equal(uids, await inbox.SearchAsync(SearchQuery.Deleted));
        await inbox.ExpungeAsync();
        // Only the deleted message goes, and the count is updated on the open folder.
        Assert.Equal(2, inbox.Count);
        await trash.StatusAsync(StatusItems.Count);
        Assert.Equal(1, trash.Count);
        var stored = (await _db.GetQuery<EmailMessage>().Where(m => m.Subject == "Appended note").ToListAsync()).Single();
        // After the expunge exactly one record with this subject is left, the Trash copy, and it
        // is not marked deleted. The addresses from the MIME headers were stored in their own
        // fields.
        Assert.Equal(("dora@localhost", User, false), (stored.FromAddress, stored.ToAddresses, stored.IsDeleted));
        await client.DisconnectAsync(true);
    }

    [Fact]
    public async Task Fetch_answers_the_stored_body_structure_and_append_keeps_the_flags_given()
    {
        using var client = await SignInAsync();
        var mime = new MimeMessage(new[] { new MailboxAddress("Dora", "dora@localhost") }, new[] { new MailboxAddress("", User) }, "Flagged note",
            new BodyBuilder { TextBody = "Plain words", HtmlBody = "<p>Plain words</p>" }.ToMessageBody());
        await client.Inbox.AppendAsync(new AppendRequest(mime, MessageFlags.Seen | MessageFlags.Flagged)); // APPEND INBOX (\Seen \Flagged) {n}
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        var summaries = await client.Inbox.FetchAsync(0, -1, new FetchRequest(MessageSummaryItems.Flags | MessageSummaryItems.BodyStructure));
        // Index 2 is the appended message, which kept both flags from APPEND.
        Assert.Equal(MessageFlags.Seen | MessageFlags.Flagged, summaries[2].Flags);
        // A seeded record with only BodyText is served as a single text/plain part; 13 is the
        // length of "Body of First".
        Assert.Equal(("text/plain", 13u), (summaries[0].Body.ContentType.MimeType, ((BodyPartText)summaries[0].Body).Octets)); // "Body of First"
        var parts = Assert.IsType<BodyPartMultipart>(summaries[2].Body);
        Assert.Equal(["multipart/alternative", "text/plain", "text/html"], parts.BodyParts.Select(p => p.ContentType.MimeType).Prepend(parts.ContentType.MimeType));
    }

    [Fact]
    public async Task A_mail_taken_in_is_served_with_its_attachment_part_by_part()
    {
        var pdf = "%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF invoice 4711\n"u8.ToArray();
        var body = new BodyBuilder { TextBody = "see attached" };
        body.Attachments.Add("invoice.pdf", pdf, new ContentType("application", "pdf"));
        var mime = new MimeMessage(new[] { new MailboxAddress("Carl", "carl@example.org") }, new[] { new MailboxAddress("Ann", User) }, "Invoice 4711", body.ToMessageBody());
        // Goes through the incoming-mail path rather than direct seeding, so the served structure
        // comes from what intake stored.
        Assert.True(await _app.Services.GetRequiredService<ISmtpService>().ProcessIncomingEmailAsync(mime, $"test-{Guid.NewGuid():N}", CancellationToken.None));

        using var client = await SignInAsync();
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // Index 2 is the third inbox message, after the two seeded ones.
        var summary = (await client.Inbox.FetchAsync([2], new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.BodyStructure | MessageSummaryItems.Size))).Single();
        var parts = Assert.IsType<BodyPartMultipart>(summary.Body);
        Assert.Equal(["multipart/mixed", "text/plain", "application/pdf"], parts.BodyParts.Select(p => p.ContentType.MimeType).Prepend(parts.ContentType.MimeType));
        using var served = await client.Inbox.GetStreamAsync(summary.UniqueId); // BODY.PEEK[]
        // The announced RFC822.SIZE must equal the byte count actually served.
        Assert.Equal(summary.Size, (uint)served.Length);
        Assert.Equal(pdf, Decoded(MimeMessage.Load(served).Attachments.Single()));

        // each part on its own: BODY.PEEK[n.MIME] and BODY.PEEK[n]
        var attachment = await client.Inbox.GetBodyPartAsync(summary.UniqueId, parts.BodyParts[1]);
        // The part's MIME header must keep the attachment's file name.
        Assert.Equal("invoice.pdf", ((MimePart)attachment).FileName);
        Assert.Equal(pdf, Decoded(attachment));
        Assert.Equal("see attached", ((TextPart)await client.Inbox.GetBodyPartAsync(summary.UniqueId, parts.BodyParts[0])).Text.Trim());
    }

    [Fact]
    public async Task A_body_fetch_sets_seen_unless_examined_and_logout_closes_the_connection()
    {
        (await ConnectAsync()).Dispose(); // the port is bound
        using var tcp = new TcpClient("127.0.0.1", Port);
        var reader = new StreamReader(tcp.GetStream());
        var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        async Task<string> SendAsync(string line)
        {
            await writer.WriteLineAsync("t " + line);
            var lines = new List<string>();
            // Collects untagged lines until the tagged "t " reply, waiting at most five seconds
            // for each line.
            do lines.Add((await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)))!); while (!lines[^1].StartsWith("t "));
            return string.Join("\n", lines);
        }
        await reader.ReadLineAsync(); // greeting
        await SendAsync($"LOGIN \"{User}\" \"{Password}\"");
        var second = (await _db.GetQuery<EmailMessage>().Where(m => m.Subject == "Second").FirstOrDefaultAsync())!.Id;
        Assert.EndsWith("[READ-ONLY] EXAMINE completed", await SendAsync("EXAMINE INBOX"));
        // Sequence 2 is Second. A plain BODY[] fetch under EXAMINE must neither report nor store
        // \Seen.
        Assert.DoesNotContain("FLAGS", await SendAsync("FETCH 2 (BODY[TEXT])")); // a folder opened read-only keeps its flags
        Assert.False((await MessageAsync(Id(second))).IsRead);
        await SendAsync("SELECT INBOX");

        // PEEK never sets \Seen, even in a folder opened read-write.
        Assert.DoesNotContain("FLAGS", await SendAsync("FETCH 2 (BODY.PEEK[TEXT])"));
        Assert.False((await MessageAsync(Id(second))).IsRead);
        // The fetch that sets \Seen must return the new flags in its reply and write IsRead
        // through to the record.
        Assert.Contains("FLAGS (\\Seen)", await SendAsync("FETCH 2 (BODY[TEXT])"));
        Assert.True((await MessageAsync(Id(second))).IsRead);

        Assert.Equal("* BYE TorroZo IMAP server logging out\nt OK LOGOUT completed", await SendAsync("LOGOUT"));
        Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5))); // closed by the server
    }

    [Fact]
    public async Task The_secure_port_answers_even_when_the_plain_port_cannot_be_bound()
    {
        // The host from InitializeAsync is stopped to free both ports. The rebuilt host is stopped
        // again by DisposeAsync after the test.
        await DisposeAsync();
        var blocker = new TcpListener(IPAddress.Any, Port);
        blocker.Start();
        try
        {
            _app = TestHost.Build($"--MailServer:Imap:Port={Port}", $"--MailServer:Imap:SecurePort={SecurePort}");
            // Start must succeed while Port is held by the blocking listener, and the secure
            // listener must still come up.
            await _app.StartAsync();
            using var client = await SignInAsync(SecurePort);
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
            // The seeded data is still there because only InitializeAsync drops the collections.
            Assert.Equal(2, client.Inbox.Count);
        }
        finally
        {
            blocker.Stop();
        }
    }

    [Fact]
    public async Task Seen_and_deleted_flags_map_to_IsRead_and_IsDeleted()
    {
        using var client = await SignInAsync();
        await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
        // uids[0] is First (read) and uids[1] is Second (unread). Each UID equals the record id,
        // so it is passed to MessageAsync directly.
        var uids = await client.Inbox.SearchAsync(SearchQuery.All);

        await client.Inbox.RemoveFlagsAsync(uids[0], MessageFlags.Seen, true); // -FLAGS.SILENT (\Seen)
        await client.Inbox.AddFlagsAsync(uids[1], MessageFlags.Seen | MessageFlags.Deleted, false); // +FLAGS, flags sent back
        var (first, second) = (await MessageAsync(uids[0].Id), await MessageAsync(uids[1].Id));
        Assert.Equal((false, false, true, true), (first.IsRead, first.IsDeleted, second.IsRead, second.IsDeleted));
        // Set replaces the whole flag list, so \Deleted is cleared and IsDeleted goes back to
        // false.
        await client.Inbox.StoreAsync(uids[1], new StoreFlagsRequest(StoreAction.Set, MessageFlags.Seen) { Silent = true }); // FLAGS replaces
        second = await MessageAsync(uids[1].Id);
        Assert.Equal((true, false), (second.IsRead, second.IsDeleted));
        var flags = await client.Inbox.FetchAsync(uids, new FetchRequest(MessageSummaryItems.Flags));
        Assert.Equal([MessageFlags.None, MessageFlags.Seen], flags.Select(f => f.Flags!.Value));

        // flags kept as their own records (both record forms) are the message's flags too
        var storage = (TorroZo.Services.Obelisk.Storage.EmailStorageService)_app.Services.GetRequiredService<TorroZo.Services.Obelisk.Storage.IEmailStorageService>();
        await storage.AddFlagAsync((long)uids[0].Id, EmailFlags.Seen);
        await storage.AddEmailFlagAsync((long)uids[0].Id, "\\Flagged");
        Assert.Equal([EmailFlags.Seen, "\\Flagged"], (await storage.GetFlagsAsync((long)uids[0].Id)).Select(f => f.FlagName));
        // A separate \Seen record also sets IsRead on the message.
        Assert.True((await MessageAsync(uids[0].Id)).IsRead);
        await storage.RemoveFlagAsync((long)uids[0].Id, EmailFlags.Seen);
        flags = await client.Inbox.FetchAsync(uids, new FetchRequest(MessageSummaryItems.Flags));
        // After the \Seen record is removed, First again shows no flags, so removal clears IsRead
        // as well.
        Assert.Equal([MessageFlags.None, MessageFlags.Seen], flags.Select(f => f.Flags!.Value));
    }

    [Fact]
    public async Task Sequence_sets_and_UIDs_name_the_selected_folders_messages()
    {
        // Relies on folder ids being consecutive, so _annInbox + 1 is Sent. Seeded before Third,
        // this message's id falls between Second's and Third's.
        await SeedMessageAsync(_annMailbox, _annInbox + 1, "Elsewhere"); // in Sent: its UID lies between the inbox's UIDs
        var third = await SeedMessageAsync(_annMailbox, _annInbox, "Third");
        using var client = await SignInAsync();
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        var request = new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope);

        // Indices 0 and 2 are sequence numbers 1 and 3; the Sent message takes no sequence number
        // in INBOX.
        Assert.Equal(["First", "Third"], (await client.Inbox.FetchAsync([0, 2], request)).Select(s => s.Envelope.Subject)); // FETCH 1,3
        Assert.Equal(["Second", "Third"], (await client.Inbox.FetchAsync(1, -1, request)).Select(s => s.Envelope.Subject)); // FETCH 2:*
        var all = await client.Inbox.SearchAsync(SearchQuery.All); // UID SEARCH ALL
        // UID SEARCH returns record ids, so the last UID is Third's id and skips the Sent
        // message's id.
        Assert.Equal(third, (long)all[^1].Id);
        Assert.Equal(["Second", "Third"], (await client.Inbox.FetchAsync(new UniqueIdRange(all[1], UniqueId.MaxValue), request)).Select(s => s.Envelope.Subject)); // UID FETCH n:*
        // The range start is above every real UID. As "n:*" always covers the highest UID, the
        // last message is still returned.
        Assert.Equal(["Third"], (await client.Inbox.FetchAsync(new UniqueIdRange(new UniqueId(uint.MaxValue - 1), UniqueId.MaxValue), request)).Select(s => s.Envelope.Subject)); // past the last UID: the last message
    }

    [Fact]
    public async Task A_user_without_a_mailbox_is_answered_NO_for_folder_commands()
    {
        // dan can sign in but has no Mailbox record.
        await _db.GetQuery<MailUser>().InsertOneAsync(new MailUser { Username = "dan@localhost", PasswordHash = Hash(Password), IsActive = true });
        using var ready = await ConnectAsync(); // waits for the port
        using var tcp = new TcpClient("127.0.0.1", Port);
        using var reader = new StreamReader(tcp.GetStream());
        await using var writer = new StreamWriter(tcp.GetStream()) { NewLine = "\r\n", AutoFlush = true };
        await reader.ReadLineAsync(); // greeting
        async Task<string> Send(string tag, string command)
        {
            await writer.WriteLineAsync($"{tag} {command}");
            string line;
            // Skips untagged lines with no timeout, returning the tagged reply.
            while (!(line = (await reader.ReadLineAsync())!).StartsWith(tag + " ")) { }
            return line;
        }

        Assert.StartsWith("a OK", await Send("a", "LOGIN dan@localhost \"pass word\""));
        // Each folder command must fail with NO for a user without a mailbox rather than break the
        // session.
        foreach (var (tag, command) in new[] { ("b", "DELETE Trash"), ("c", "RENAME Trash Bin"), ("d", "STATUS INBOX (MESSAGES)"), ("e", "LIST \"\" \"*\"") })
            Assert.StartsWith($"{tag} NO", await Send(tag, command));
    }

    [Fact]
    public async Task Another_mailboxs_message_is_not_reachable()
    {
        using var client = await SignInAsync();
        await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
        // Bob's record id used as a UID in ann's selected inbox.
        var bobs = new UniqueId((uint)_bobMessage);
        Assert.Empty(await client.Inbox.FetchAsync([bobs], new FetchRequest(MessageSummaryItems.Envelope)));
        // Store and copy on the foreign UID complete without error; the checks below show neither
        // took effect.
        await client.Inbox.AddFlagsAsync(bobs, MessageFlags.Deleted, true);
        await client.Inbox.CopyToAsync(bobs, await client.GetFolderAsync("Trash"));
        Assert.False((await MessageAsync(_bobMessage)).IsDeleted);
        // A count of 1 shows the copy into ann's Trash created no record.
        Assert.Equal(1, await _db.GetQuery<EmailMessage>().Where(m => m.Subject == "Bob's own").CountAsync());

        using var scope = _app.Services.CreateScope();
        var imap = scope.ServiceProvider.GetRequiredService<IImapService>();
        // The service takes a mailbox id and a message id as a string, and finds the message only
        // under the mailbox that owns it.
        Assert.Null(await imap.GetMessageAsync(_annMailbox, _bobMessage.ToString()));
        Assert.NotNull(await imap.GetMessageAsync(_bobMailbox, _bobMessage.ToString()));
    }
}
