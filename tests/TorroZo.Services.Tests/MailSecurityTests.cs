/*
 * Integration tests for mail sign-in, sessions, JWTs, permissions, TLS, certificates and the audit
 * log. Each test gets a fresh host from TestHost.Build, since xUnit creates a new class instance
 * per test. Before each test, the user, audit-log and certificate collections are emptied, an
 * ordinary user and an admin are seeded, and a temporary directory is created for PEM files. The
 * tests resolve the services from the host's container and call them the way the mail protocols
 * would. Tokens come either from real sessions or from TokenExpiring, which signs them with the
 * configured key so that expiry and the blacklist can be tested in isolation.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using MongoDB.Bson;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Security;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.Security;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Obelisk mail security: sign-in, sessions, JWT, permission checks, TLS, certificates and the audit log, then the rules
/// (lock-out, token expiry and blacklist). Needs MongoDB and Redis (ConnectionStrings__Redis).
/// </summary>
[Collection("db")]
public class MailSecurityTests : IAsyncLifetime
{
    /// <summary>
    /// Shared by every seeded user. AddUser hashes it, and the sign-in tests pass it in plain text,
    /// so a successful login proves the stored hash format is understood.
    /// </summary>
    private const string Password = "correct horse battery";
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    private MailUser _alice = null!, _root = null!;
    /// <summary>
    /// A random suffix keeps parallel or leftover runs from sharing files. DisposeAsync deletes the
    /// directory recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mailsec-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Resolves from the root provider and throws when the service is not registered, so a missing
    /// registration fails the test at once.
    /// </summary>
    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    private IAuthenticationService Auth => Get<IAuthenticationService>();
    private IJwtService Jwt => Get<IJwtService>();
    private ICertificateService Certificates => Get<ICertificateService>();

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // Dropping these collections leaves only the two users seeded below, so lookups, lock-out
        // counts and audit queries see no data from earlier tests. The certificate collection is
        // named directly, matching the GetBsonCollection calls in the certificate tests.
        foreach (var name in new[] { MongoDbCentre.GetCollectionName(typeof(MailUser)), MongoDbCentre.GetCollectionName(typeof(SecurityAuditLog)), "sslCertificates" })
            await _db.Database.DropCollectionAsync(name);
        // Alice has only the User role and root has Admin as well. The session and permission
        // tests compare the two.
        _alice = await AddUser("alice@mail.example", isAdmin: false);
        _root = await AddUser("root@mail.example", isAdmin: true);
        global::System.IO.Directory.CreateDirectory(_dir);
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the directory is deleted, so no service still holds a
        // certificate file when it is removed.
        await _app.DisposeAsync();
        global::System.IO.Directory.Delete(_dir, true);
    }

    private async Task<MailUser> AddUser(string username, bool isAdmin, bool isActive = true)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // PBKDF2-SHA256 with 10000 iterations, a 16-byte random salt and a 32-byte key. It is
        // stored as "PBKDF2$10000$salt$hash" with base64 parts, which is the form
        // AuthenticateAsync must verify against.
        var hash = Rfc2898DeriveBytes.Pbkdf2(Password, salt, 10000, HashAlgorithmName.SHA256, 32);
        return await _db.GetQuery<MailUser>().InsertOneAsync(new MailUser
        {
            Username = username, IsActive = isActive, IsAdmin = isAdmin,
            PasswordHash = $"PBKDF2$10000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}"
        });
    }

    /// <summary>
    /// Creates an RSA-2048 self-signed certificate valid from 'from' to 'to'. The PFX round trip
    /// returns an independent certificate that keeps the private key after the temporary
    /// certificate and RSA object are disposed.
    /// </summary>
    private static X509Certificate2 SelfSigned(string cn, DateTimeOffset from, DateTimeOffset to)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={cn}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(from, to);
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>A token signed with the configured key, whose exp lies 'expiresIn' from now</summary>
    private string TokenExpiring(TimeSpan expiresIn)
    {
        // Issuer, audience and secret come from the same MailServer:Jwt section the service uses,
        // so these tokens pass signature, issuer and audience checks and only their expiry
        // differs.
        var config = _app.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>().GetSection("MailServer:Jwt");
        var now = DateTime.UtcNow;
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, _alice.Id.ToString()), new Claim("session_id", "s1"), new Claim("protocol", "SMTP") }),
            NotBefore = now.AddHours(-1), IssuedAt = now.AddHours(-1), Expires = now.Add(expiresIn),
            Issuer = config["Issuer"], Audience = config["Audience"],
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["SecretKey"]!)), SecurityAlgorithms.HmacSha256)
        }));
    }

    [Fact]
    public async Task SignIn_ChecksPasswordHashAndAccountState()
    {
        var ok = await Auth.AuthenticateAsync("alice@mail.example", Password, "SMTP", "127.0.0.1");
        var wrong = await Auth.AuthenticateAsync("alice@mail.example", "guess", "SMTP", "127.0.0.1");
        var unknown = await Auth.AuthenticateAsync("nobody@mail.example", Password, "SMTP", "127.0.0.1");
        // The inactive user has the correct password, so its failure can only come from the
        // account state.
        await AddUser("gone@mail.example", isAdmin: false, isActive: false);
        var inactive = await Auth.AuthenticateAsync("gone@mail.example", Password, "SMTP", "127.0.0.1");

        Assert.True(ok.IsSuccessful);
        Assert.Equal(_alice.Id, ok.User!.Id);
        Assert.Equal(AuthenticationFailureReason.InvalidCredentials, wrong.FailureReason);
        Assert.Equal(AuthenticationFailureReason.UserNotFound, unknown.FailureReason);
        Assert.Equal(AuthenticationFailureReason.AccountInactive, inactive.FailureReason);
        // AddUser never sets LastLoginAt, so a value read back here was written by the successful
        // sign-in.
        Assert.NotNull((await _db.GetQuery<MailUser>().Where(u => u.Id == _alice.Id).FirstOrDefaultAsync())!.LastLoginAt);
    }

    [Fact]
    public async Task Sessions_CreateValidateAndInvalidate_RevokesTheToken()
    {
        var session = await Auth.CreateSessionAsync(_alice, "SMTP", "10.0.0.5");

        var validated = await Auth.ValidateSessionAsync(session.JwtToken, "SMTP");
        Assert.Equal((_alice.Id.ToString(), "alice@mail.example", "10.0.0.5"), (validated!.UserId, validated.Username, validated.ClientIp));
        // A non-admin session carries only "User". The JWT test shows an admin gets "Admin" and
        // "User".
        Assert.Equal(new[] { "User" }, validated.Roles);
        // A session is bound to the protocol it was created for, so the same token is refused for
        // IMAP.
        Assert.Null(await Auth.ValidateSessionAsync(session.JwtToken, "IMAP"));

        // Invalidation works through the blacklist: the token's signature stays valid, but session
        // validation now refuses it.
        Assert.True(await Auth.InvalidateSessionAsync(session.JwtToken));
        Assert.True(await Jwt.IsTokenBlacklistedAsync(session.JwtToken));
        Assert.Null(await Auth.ValidateSessionAsync(session.JwtToken, "SMTP"));
    }

    [Fact]
    public async Task Jwt_IssuesValidatesRefreshesAndReadsTokens()
    {
        var session = await Auth.CreateSessionAsync(_root, "IMAP", "10.0.0.6");

        // ValidateToken checks signature and lifetime only. The blacklist is looked up separately
        // through IsTokenBlacklistedAsync.
        var validation = Jwt.ValidateToken(session.JwtToken);
        Assert.True(validation.IsValid);
        Assert.False(validation.IsExpired);
        Assert.Equal(new[] { "Admin", "User" }, validation.Session!.Roles);
        Assert.Equal(_root.Id.ToString(), Jwt.GetUserIdFromToken(session.JwtToken));
        Assert.Equal("root@mail.example", Jwt.GetUsernameFromToken(session.JwtToken));
        // A freshly issued token has about an hour left, so the remaining time falls between 59
        // and 60 minutes.
        Assert.InRange(Jwt.GetTokenTimeRemaining(session.JwtToken)!.Value.TotalMinutes, 59, 60);

        // Refresh returns a new JWT and a new refresh token. Each refresh token works once, so the
        // chain must always continue with the latest one.
        var refreshed = await Jwt.RefreshTokenAsync(session.RefreshToken);
        Assert.Equal(_root.Id.ToString(), refreshed!.UserId);
        Assert.True(Jwt.ValidateToken(refreshed.JwtToken).IsValid);
        Assert.Null(await Jwt.RefreshTokenAsync(session.RefreshToken)); // used up
        var again = await Jwt.RefreshTokenAsync(refreshed.RefreshToken);
        // Revoking a refresh token that was never used also stops it, as the following null shows.
        Assert.True(await Jwt.RevokeRefreshTokenAsync(again!.RefreshToken));
        Assert.Null(await Jwt.RefreshTokenAsync(again.RefreshToken));

        Assert.False(await Jwt.IsTokenBlacklistedAsync(refreshed.JwtToken));
        // The blacklist entry takes the token's own expiry, read back from validation.
        Assert.True(await Jwt.BlacklistTokenAsync(refreshed.JwtToken, Jwt.ValidateToken(refreshed.JwtToken).ExpiresAt!.Value));
        Assert.True(await Jwt.IsTokenBlacklistedAsync(refreshed.JwtToken));
    }

    [Fact]
    public async Task Permissions_OnValidatedTokens_FollowTheRoles()
    {
        // Both sessions are passed through ValidateSessionAsync, so permission checks get the same
        // session object that a protocol handler would hold.
        var user = await Auth.ValidateSessionAsync((await Auth.CreateSessionAsync(_alice, "SMTP", "10.0.0.5")).JwtToken, "SMTP");
        var admin = await Auth.ValidateSessionAsync((await Auth.CreateSessionAsync(_root, "SMTP", "10.0.0.6")).JwtToken, "SMTP");

        // A validated session holds no loaded user object, so CanPerformActionAsync has to decide
        // from the session's roles alone.
        Assert.Null(user!.User);
        Assert.True(await Auth.CanPerformActionAsync(user, "send", "mailbox"));
        // Alice is refused both a known admin action and an unknown action name, while root is
        // allowed the admin actions tested.
        Assert.False(await Auth.CanPerformActionAsync(user, "manage_users", null));
        Assert.False(await Auth.CanPerformActionAsync(user, "delete_everything", null));
        Assert.True(await Auth.CanPerformActionAsync(admin!, "manage_users", null));
        Assert.True(await Auth.CanPerformActionAsync(admin!, "system_config", null));
    }

    [Fact]
    public async Task Tls_UpgradesAConnection_AndChecksClientCertificates()
    {
        var tls = Get<ITlsConnectionService>();
        using var serverCert = SelfSigned("localhost", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Port 0 lets the OS choose a free loopback port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var accepted = await listener.AcceptTcpClientAsync();
        // The server handshake is started without awaiting it, because it completes only while the
        // client handshake below runs. Awaiting it first would block both sides.
        var server = tls.UpgradeToTlsAsync(accepted.GetStream(), serverCert);
        // The client accepts any server certificate, because the server certificate is self-signed
        // and has no trusted chain.
        await using var clientTls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
        await clientTls.AuthenticateAsClientAsync("localhost");
        await using var serverTls = await server;
        listener.Stop();

        Assert.NotNull(serverTls);
        // The negotiated protocol must be TLS 1.2 or 1.3.
        Assert.Contains(serverTls!.SslProtocol, new[] { System.Security.Authentication.SslProtocols.Tls12, System.Security.Authentication.SslProtocols.Tls13 });
        using var peer = X509CertificateLoader.LoadCertificate(SelfSigned("client", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)).RawData);
        Assert.True(await tls.ValidateClientCertificateAsync(peer, null!, SslPolicyErrors.None)); // no private key, as a peer's
        // Chain errors reported by the TLS layer override a certificate that is otherwise in date.
        Assert.False(await tls.ValidateClientCertificateAsync(peer, null!, SslPolicyErrors.RemoteCertificateChainErrors));
        // A connection without a client certificate is accepted, so client certificates are
        // optional.
        Assert.True(await tls.ValidateClientCertificateAsync(null!, null!, SslPolicyErrors.None));
    }

    [Fact]
    public async Task Certificates_LoadValidateAndFallBack()
    {
        using var cert = SelfSigned("mail.example", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
        var certPath = Path.Combine(_dir, "cert.pem");
        var keyPath = Path.Combine(_dir, "key.pem");
        // Certificate and key go into separate PEM files, with the key in PKCS#1 RSA form.
        // LoadCertificateAsync must pair them back into one certificate that has a private key.
        await File.WriteAllTextAsync(certPath, cert.ExportCertificatePem());
        await File.WriteAllTextAsync(keyPath, cert.GetRSAPrivateKey()!.ExportRSAPrivateKeyPem());

        var loaded = await Certificates.LoadCertificateAsync(certPath, keyPath);
        Assert.Equal((cert.Thumbprint, true), (loaded!.Thumbprint, loaded.HasPrivateKey));
        Assert.True(await Certificates.ValidateCertificateAsync(loaded));
        Assert.True(await Certificates.IsCertificateValidAsync(certPath)); // a PEM file carries no key

        // The stored document holds DER certificate bytes and a PKCS#1 private key, both in
        // base64, under type "imap" and active. GetImapCertificateAsync must rebuild a certificate
        // with its key from this document.
        await _db.GetBsonCollection("sslCertificates").InsertOneAsync(new BsonDocument
        {
            { "domainName", "localhost" }, { "certificateType", "imap" }, { "isActive", true },
            { "certificateBase64", Convert.ToBase64String(cert.RawData) },
            { "privateKeyBase64", Convert.ToBase64String(cert.GetRSAPrivateKey()!.ExportRSAPrivateKey()) }
        });
        var imap = await Certificates.GetImapCertificateAsync();
        Assert.Equal((cert.Thumbprint, true), (imap!.Thumbprint, imap.HasPrivateKey));

        var smtp = await Certificates.GetSmtpCertificateAsync(); // nothing stored or configured: self-signed
        // Only the IMAP certificate is stored and none is configured, so SMTP falls back to a
        // generated self-signed certificate for localhost.
        Assert.Equal("CN=localhost", smtp!.Subject);
        Assert.True(smtp.HasPrivateKey);
        Assert.Contains("smtp.localhost", smtp.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames());
    }

    [Fact]
    public async Task Certificates_RefuseExpiredOnesAndServerCertificatesWithoutKey()
    {
        // Expired a day ago.
        using var expired = SelfSigned("old.example", DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1));
        // Reloading from RawData keeps only the public certificate, so this copy has no private
        // key.
        using var publicOnly = X509CertificateLoader.LoadCertificate(SelfSigned("pub.example", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)).RawData);

        Assert.False(await Certificates.ValidateCertificateAsync(expired));
        // Server certificates need a private key by default. Passing requirePrivateKey: false
        // drops that condition but keeps the date check.
        Assert.False(await Certificates.ValidateCertificateAsync(publicOnly));
        Assert.True(await Certificates.ValidateCertificateAsync(publicOnly, requirePrivateKey: false));
        // The TLS client check also refuses an expired certificate, even when the TLS layer
        // reported no policy errors.
        Assert.False(await Get<ITlsConnectionService>().ValidateClientCertificateAsync(expired, null!, SslPolicyErrors.None));

        // This SMTP document is active but holds the expired certificate, so the lookup must skip
        // it.
        await _db.GetBsonCollection("sslCertificates").InsertOneAsync(new BsonDocument
        {
            { "domainName", "localhost" }, { "certificateType", "smtp" }, { "isActive", true },
            { "certificateBase64", Convert.ToBase64String(expired.RawData) },
            { "privateKeyBase64", Convert.ToBase64String(expired.GetRSAPrivateKey()!.ExportRSAPrivateKey()) }
        });
        Assert.Equal("CN=localhost", (await Certificates.GetSmtpCertificateAsync())!.Subject); // the stored one has expired: self-signed
    }

    [Fact]
    public async Task AuditLog_WritesEntriesWithUserAndResource_AndFindsThem()
    {
        var audit = Get<AuditLogService>();
        // Starting the range one second back absorbs small clock differences between the test and
        // the stored timestamps.
        var before = DateTime.UtcNow.AddSeconds(-1);
        await audit.LogActivityAsync(_alice.Id, "alice@mail.example", "login", "mailbox", "INBOX", "signed in", "10.0.0.5");
        await audit.LogActivityAsync(_alice.Id, "alice@mail.example", "delete", "message", "m-42", "deleted", "10.0.0.5");
        await audit.LogActivityAsync(_root.Id, "root@mail.example", "read", "mailbox", "INBOX", "read", "10.0.0.6");

        var byAlice = await audit.GetAuditLogsByUserIdAsync(_alice.Id);
        // Entries come back newest first, so alice's later "delete" comes before her "login".
        Assert.Equal(new[] { "delete", "login" }, byAlice.Select(l => l.EventType));
        Assert.Equal(("message", "m-42", "10.0.0.5"), (byAlice[0].Resource, byAlice[0].ResourceId, byAlice[0].ClientIp));
        // Resource queries also run newest first across users: root read INBOX after alice signed
        // in to it.
        Assert.Equal(new[] { "root@mail.example", "alice@mail.example" }, (await audit.GetAuditLogsByResourceAsync("mailbox", "INBOX")).Select(l => l.Username));
        Assert.Equal(3, (await audit.GetAuditLogsByDateRangeAsync(before, DateTime.UtcNow.AddSeconds(1))).Count);
        // Newest first, three entries are read, delete and login. A result of "read" for page 1
        // with limit 1 shows that pages start at 1.
        Assert.Equal(new[] { "read" }, (await audit.GetAuditLogsByDateRangeAsync(before, DateTime.UtcNow.AddSeconds(1), page: 1, limit: 1)).Select(l => l.EventType));
        Assert.Empty(await audit.GetAuditLogsByDateRangeAsync(before.AddDays(-2), before.AddDays(-1)));
    }

    [Fact]
    public async Task Rule_FiveWrongPasswordsLockTheAccount()
    {
        // Each of the five failures still reports InvalidCredentials. The lock takes effect after
        // the fifth.
        for (var i = 0; i < 5; i++)
            Assert.Equal(AuthenticationFailureReason.InvalidCredentials, (await Auth.AuthenticateAsync("alice@mail.example", "guess", "IMAP", "10.0.0.7")).FailureReason);

        Assert.True(await Auth.IsAccountLockedAsync("alice@mail.example"));
        // Once locked, even the correct password is refused, with AccountLocked.
        Assert.Equal(AuthenticationFailureReason.AccountLocked, (await Auth.AuthenticateAsync("alice@mail.example", Password, "IMAP", "10.0.0.7")).FailureReason);
    }

    [Fact]
    public async Task Rule_ExpiredTokens_AreRefused_InsideTheSkewToo()
    {
        // Ten minutes past exp is beyond the allowed clock skew, so the token is both invalid and
        // expired.
        var pastSkew = Jwt.ValidateToken(TokenExpiring(TimeSpan.FromMinutes(-10)));
        // Two minutes past exp is inside the skew. The tests show the skew lies between 2 and 10
        // minutes.
        var insideSkew = TokenExpiring(TimeSpan.FromMinutes(-2));

        Assert.Equal((false, true), (pastSkew.IsValid, pastSkew.IsExpired));
        Assert.Equal((true, true), (Jwt.ValidateToken(insideSkew).IsValid, Jwt.ValidateToken(insideSkew).IsExpired));
        // Signature validation still accepts this token, but session validation and the
        // remaining-time query treat it as expired.
        Assert.Null(await Auth.ValidateSessionAsync(insideSkew, "SMTP"));
        Assert.Null(Jwt.GetTokenTimeRemaining(insideSkew));
        // A token with five minutes left is accepted for SMTP, its protocol claim.
        Assert.NotNull(await Auth.ValidateSessionAsync(TokenExpiring(TimeSpan.FromMinutes(5)), "SMTP"));
    }

    [Fact]
    public async Task Rule_Blacklist_OutranksAValidSignature_AndSkipsExpiredTokens()
    {
        var token = (await Auth.CreateSessionAsync(_alice, "SMTP", "10.0.0.5")).JwtToken;
        var expired = TokenExpiring(TimeSpan.FromMinutes(-10));

        // The blacklist entry outlives the token's natural one-hour expiry.
        Assert.True(await Jwt.BlacklistTokenAsync(token, DateTime.UtcNow.AddMinutes(60)));
        Assert.True(Jwt.ValidateToken(token).IsValid); // the signature alone does not see the blacklist
        Assert.Null(await Auth.ValidateSessionAsync(token, "SMTP"));
        // Blacklisting an already expired token returns false and stores nothing, as the next
        // check shows.
        Assert.False(await Jwt.BlacklistTokenAsync(expired, DateTime.UtcNow.AddMinutes(-10)));
        Assert.False(await Jwt.IsTokenBlacklistedAsync(expired));
    }
}
