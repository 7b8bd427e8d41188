/*
 * Exercises the account services end to end against a real database and a local SMTP receiver.
 * Each test builds its own application host, resolves services from its container, seeds two
 * active merchants, and then checks returned tokens, the Data entries on thrown exceptions, stored
 * credentials records and received mail. Contacts come from a helper that by default also
 * registers a password through the sign-in service, so most tests start from a contact that can
 * sign in. TOTP codes are computed by a local RFC 6238 routine, so the service is checked against
 * the standard rather than against itself. The SMTP receiver is a class fixture shared by the
 * whole class, and tests that need mail first point the process's SMTP variables at it. Two tests
 * dispose and rebuild the host to show that state survives a program restart through the database.
 */
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Core.Accounts;
using TorroZo.Services.Core.Accounts.Strategies;
using TorroZo.Services.DataSync;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Core accounts: native sign-in (password, lockout, membership, 2FA, tokens, legacy migration), TOTP, trusted devices,
/// e-mail verification and account e-mails through an SMTP sink, document numbers, Core merchants, the subscription
/// bootstrap and the merchant data-sync strategy
/// </summary>
[Collection("db")]
public class CoreAccountsTests : IAsyncLifetime, IClassFixture<CoreAccountsTests.SmtpSink>
{
    /// <summary>
    /// Shared password that NewContact registers and that successful sign-ins pass; tests that want
    /// a failure pass any other string.
    /// </summary>
    private const string Password = "Correct#Horse7";
    /// <summary>
    /// Built in InitializeAsync and replaced by tests that simulate a restart; DisposeAsync
    /// disposes whichever host is current when the test ends.
    /// </summary>
    private WebApplication _app = null!;
    /// <summary>
    /// Direct database access used to seed documents and read them back without going through the
    /// services under test.
    /// </summary>
    private DbCentre _db = null!;
    /// <summary>
    /// One fixture instance for the whole class, handed to the constructor by xUnit because of
    /// IClassFixture; its process and Maildir outlive each single test.
    /// </summary>
    private readonly SmtpSink _smtp;
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets a fresh pair of
    /// merchant ids; the second one lets membership checks tell a contact's own merchant from a
    /// foreign one.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId(), _otherMerchant = DbObjectId.NewId();

    public CoreAccountsTests(SmtpSink smtp) => _smtp = smtp;

    /// <summary>
    /// Resolves from the current host on every call, so after a rebuild the properties below return
    /// the new host's services.
    /// </summary>
    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    private NativeAuthService Auth => Get<NativeAuthService>();
    private TotpMfaService Totp => Get<TotpMfaService>();
    /// <summary>
    /// Builds the role list argument that AuthenticateAsync and the impersonation call take.
    /// </summary>
    private static List<PlatformRole> Roles(params PlatformRole[] roles) => roles.ToList();

    /// <summary>
    /// Runs before each test body: builds the host, seeds the two merchants, and makes the presets
    /// available for tests that read them.
    /// </summary>
    public async Task InitializeAsync()
    {
        // A new host per test keeps service state from leaking between tests; the database itself
        // is shared, which is why seeded names and e-mails are randomised.
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        _ = Get<OeCore>(); // binds OeCore.Presets
        // Both merchants are Active and exist before any test body runs; membership and number
        // tests rely on them being present.
        await _db.GetQuery<Merchant>().InsertOneAsync(new Merchant { Id = _merchant, Name = "Shop", Status = EntityStatus.Active });
        await _db.GetQuery<Merchant>().InsertOneAsync(new Merchant { Id = _otherMerchant, Name = "Other shop", Status = EntityStatus.Active });
    }

    /// <summary>
    /// Disposing the host stops its services; documents written to the database are left in place.
    /// </summary>
    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Random e-mail and username keep contacts apart in the shared database. Setting associated
    /// makes the contact staff of that merchant, and setting owner makes it a customer of that
    /// merchant. Passing password null skips credentials, so legacy migration and e-mail
    /// verification start with no credentials record.
    /// </summary>
    private async Task<Contact> NewContact(DbObjectId? associated = null, DbObjectId? owner = null, string? password = Password)
    {
        var contact = await _db.GetQuery<Contact>().InsertOneAsync(new Contact
        {
            PrimaryEmail = $"user-{Guid.NewGuid():N}@shop.test", Username = $"u{Guid.NewGuid():N}", FirstName = "Ada", LastName = "Lovelace",
            AssociatedMerchantId = associated, OwnerMerchantId = owner
        });
        // CreateUserAsync returns the contact id as a string on success; this equality is the
        // success check.
        if (password != null)
            Assert.Equal(contact.Id.ToString(), await Auth.CreateUserAsync(contact, password, null));
        return contact;
    }

    private Merchant MerchantOf(DbObjectId id) => new() { Id = id };
    /// <summary>
    /// Reads the stored credentials record straight from the database, or null when the contact has
    /// none.
    /// </summary>
    private Task<AuthCredentials?> Credentials(DbObjectId contactId) => _db.GetQuery<AuthCredentials>().Where(a => a.ContactId == contactId).FirstOrDefaultAsync();

    /// <summary>
    /// ReadJwtToken only parses the token; it does not check the signature, so signature checks are
    /// done separately with ValidateToken.
    /// </summary>
    private static JwtSecurityToken ReadJwt(string token) => new JwtSecurityTokenHandler().ReadJwtToken(token);
    /// <summary>
    /// Returns all values of one claim type, so a test can tell a single claim from a repeated one.
    /// </summary>
    private static List<string> ClaimValues(JwtSecurityToken jwt, string type) => jwt.Claims.Where(c => c.Type == type).Select(c => c.Value).ToList();

    // ---- jobs ----------------------------------------------------------------------------------------------------

    [Fact]
    public async Task NativeSignIn_PasswordGivesSignedTokensWhoseRefreshTokenValidates()
    {
        // The owner is staff of _merchant, which satisfies the membership check for the
        // MerchantOwner role.
        var owner = await NewContact(associated: _merchant);
        var permissionIds = new[] { DbObjectId.NewId(), DbObjectId.NewId() };
        foreach (var id in permissionIds)
            await _db.GetQuery<Permission>().InsertOneAsync(new Permission { Id = id, Code = $"p{id}", IsActive = true });
        // Removing any existing MerchantOwner templates makes the permission hash depend only on
        // the two permissions inserted here.
        await _db.GetQuery<RolePermissionTemplate>().Where(t => t.Role == PlatformRole.MerchantOwner).DeleteAsync();
        await _db.GetQuery<RolePermissionTemplate>().InsertOneAsync(new RolePermissionTemplate { Role = PlatformRole.MerchantOwner, PermissionIds = permissionIds.ToList(), IsActive = true });

        // Passing the e-mail in upper case shows that the lookup ignores letter case.
        var tokens = await Auth.AuthenticateAsync(owner.PrimaryEmail.ToUpperInvariant(), Password, MerchantOf(_merchant), Roles(PlatformRole.MerchantOwner));

        // Expects a bearer token with a lifetime of 3600 seconds, one hour.
        Assert.Equal(("Bearer", 3600), (tokens.TokenType, tokens.ExpiresIn));
        // ValidateToken throws if the issuer, audience, HMAC signature or lifetime does not match,
        // and that exception fails the test; the key bytes are the UTF-8 bytes of the configured
        // global secret.
        new JwtSecurityTokenHandler().ValidateToken(tokens.AccessToken, new TokenValidationParameters
        {
            ValidIssuer = "TorroZo.Servers.Nexus", ValidAudience = "torrozo-platform",
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Get<OeCore>().AppClientGlobalSecretKey))
        }, out _);
        var jwt = ReadJwt(tokens.AccessToken);
        // The merchant id appears both as a flat claim and inside the JSON-valued claim, so
        // readers of either form agree.
        Assert.Equal(_merchant.ToString(), ClaimValues(jwt, "torrozo:merchant_id").Single());
        Assert.Equal(_merchant.ToString(), JsonDocument.Parse(ClaimValues(jwt, "torrozo").Single()).RootElement.GetProperty("merchant_id").GetString()); // S6
        Assert.Equal(["merchant_owner"], ClaimValues(jwt, "role")); // S7: one primary role
        // The standard role claim carries the enum name, while the short role claim carries the
        // snake-case form.
        Assert.Equal(["MerchantOwner"], ClaimValues(jwt, ClaimTypes.Role));
        Assert.Equal("merchant", ClaimValues(jwt, "torrozo:user_type").Single());
        // Rebuilds the expected hash: the permission ids as strings, sorted, joined with commas,
        // hashed with SHA-256 and Base64 encoded. For ids written as "b2…" and "a9…", the input is
        // "a9…,b2…", whatever order they were inserted in.
        var expectedHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(",", permissionIds.Select(p => p.ToString()).OrderBy(p => p)))));
        Assert.Equal(expectedHash, ClaimValues(jwt, "perm_hash").Single());

        // The refresh token maps back to the credentials record; LoginCount 1 shows that this
        // first sign-in was counted.
        var credentials = await Auth.ValidateRefreshTokenAsync(tokens.RefreshToken!);
        Assert.Equal(owner.Id, credentials!.ContactId);
        Assert.Equal(1, credentials.LoginCount);
        // An unknown refresh token gives null rather than an exception.
        Assert.Null(await Auth.ValidateRefreshTokenAsync("not-a-token"));
        // Signs in by username with no merchant or roles, which still yields tokens.
        var byUsername = await Auth.AuthenticateAsync(owner.Username!, Password);
        Assert.NotNull(await Auth.ValidateRefreshTokenAsync(byUsername.RefreshToken!));
        Assert.Null(await Auth.ValidateRefreshTokenAsync(tokens.RefreshToken!)); // replaced by the later sign-in
        // An unknown identifier returns null, whereas a wrong password for a known contact throws
        // (see the lockout test).
        Assert.Null(await Auth.AuthenticateAsync("nobody@shop.test", Password));
        Assert.Null(await Auth.CreateUserAsync(owner, "another", null)); // S10: one credentials record per contact
    }

    [Fact]
    public async Task NativeSignIn_ChecksMerchantMembershipPerRole()
    {
        // Staff of _merchant through AssociatedMerchantId.
        var staff = await NewContact(associated: _merchant);
        // Customer of _merchant through OwnerMerchantId.
        var customer = await NewContact(owner: _merchant);
        // Staff of the platform merchant taken from the presets that InitializeAsync made
        // available.
        var platformStaff = await NewContact(associated: OeCore.Presets.Platform.PlatformMerchantId);

        Assert.NotNull(await Auth.AuthenticateAsync(staff.PrimaryEmail, Password, MerchantOf(_merchant), Roles(PlatformRole.SalesAdmin)));
        Assert.NotNull(await Auth.AuthenticateAsync(customer.PrimaryEmail, Password, MerchantOf(_merchant), Roles(PlatformRole.CustomerContact)));
        // The platform contact signs in to a merchant it has no link to, and its token is typed as
        // staff rather than merchant.
        var platform = await Auth.AuthenticateAsync(platformStaff.PrimaryEmail, Password, MerchantOf(_otherMerchant), Roles(PlatformRole.MerchantAdmin)); // S4
        Assert.Equal("staff", ClaimValues(ReadJwt(platform.AccessToken), "torrozo:user_type").Single());

        // Each case either names a merchant the contact is not linked to, or a role whose kind of
        // membership the contact lacks: staff asking for a customer role, or a customer asking for
        // the owner role.
        foreach (var (contact, merchant, role) in new[] {
                     (staff, _otherMerchant, PlatformRole.SalesAdmin), (customer, _otherMerchant, PlatformRole.CustomerContact),
                     (staff, _merchant, PlatformRole.CustomerContact), (customer, _merchant, PlatformRole.MerchantOwner) })
        {
            // Every refusal must be an UnauthorizedAccessException carrying exactly the message
            // checked below.
            var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateAsync(contact.PrimaryEmail, Password, MerchantOf(merchant), Roles(role)));
            Assert.Equal("Contact not member of the merchant", refused.Message);
        }

        // Impersonation is synchronous and needs no password; the user type comes out as customer
        // for the CustomerContact role.
        var impersonated = ReadJwt(Auth.GenerateImpersonationTokensForContact(customer, Roles(PlatformRole.CustomerContact), MerchantOf(_merchant), "admin").AccessToken);
        Assert.Equal(("customer", "customer_contact"), (ClaimValues(impersonated, "torrozo:user_type").Single(), ClaimValues(impersonated, "role").Single()));
    }

    [Fact]
    public async Task NativeSignIn_TwoFactorRequiredThenCompletedWithTotpOrBackupCode()
    {
        var contact = await NewContact(associated: _merchant);
        // Enabling only creates the secret and backup codes; verifying a current code is what
        // turns two-factor on.
        var setup = await Totp.EnableTotpAsync(contact.Id);
        Assert.True(await Totp.VerifyTotpSetupAsync(contact.Id, TotpCode(setup.SecretKey!, 0)));

        // With two-factor on, a correct password throws instead of returning tokens.
        var required = await Assert.ThrowsAsync<TwoFactorRequiredException>(() => Auth.AuthenticateAsync(contact.PrimaryEmail, Password, MerchantOf(_merchant), Roles(PlatformRole.MerchantOwner)));
        // The exception's Data gives the ids as strings and a flag, which is what a client needs
        // to continue with the second factor.
        Assert.Equal((contact.Id.ToString(), _merchant.ToString(), true), ((string)required.Data["contact_id"]!, (string)required.Data["merchant_id"]!, (bool)required.Data["requires_2fa"]!));
        // No refresh token is stored until the second factor succeeds.
        Assert.Null((await Credentials(contact.Id))!.RefreshToken);

        // A backup code completes the sign-in just as a TOTP code does.
        var withBackup = await Auth.AuthenticateWithTotpAsync(contact.Id, setup.BackupCodes![0], MerchantOf(_merchant), Roles(PlatformRole.MerchantOwner));
        Assert.NotNull(await Auth.ValidateRefreshTokenAsync(withBackup.RefreshToken!));
        Assert.Equal(9, await Totp.GetRemainingBackupCodesAsync(contact.Id)); // the used code stays gone after the refresh token is stored
        // The same backup code is refused on its second use, here without merchant or roles.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateWithTotpAsync(contact.Id, setup.BackupCodes[0]));

        // A code one step ahead falls inside the accepted drift window.
        var withTotp = await Auth.AuthenticateWithTotpAsync(contact.Id, TotpCode(setup.SecretKey!, 1), MerchantOf(_merchant), Roles(PlatformRole.MerchantOwner));
        Assert.NotNull(await Auth.ValidateRefreshTokenAsync(withTotp.RefreshToken!));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateWithTotpAsync(contact.Id, "000000"));
        // The previous-step code is within the window, but the contact is not a member of
        // _otherMerchant, so the call is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateWithTotpAsync(contact.Id, TotpCode(setup.SecretKey!, -1), MerchantOf(_otherMerchant), Roles(PlatformRole.MerchantOwner)));
    }

    [Fact]
    public async Task NativeSignIn_MigratesALegacyUserOnFirstLogin()
    {
        // IdentityV2 compatibility mode produces hashes in the older format, which stands in for a
        // pre-existing user record.
        var v2Hasher = new PasswordHasher<User>(Options.Create(new PasswordHasherOptions { CompatibilityMode = PasswordHasherCompatibilityMode.IdentityV2 }));
        // Creates a contact with no credentials, plus a legacy User sharing its e-mail and
        // username, with lockout enabled and two earlier failures.
        async Task<Contact> Legacy(bool emailConfirmed, bool twoFactor = false)
        {
            var contact = await NewContact(associated: _merchant, password: null);
            // A random positive LegacyId keeps repeated calls from clashing.
            var user = new User { LegacyId = Random.Shared.NextInt64(1, long.MaxValue), Email = contact.PrimaryEmail, Username = contact.Username!, EmailConfirmed = emailConfirmed, LockoutEnabled = true, AccessFailedCount = 2, TwoFactorEnabled = twoFactor };
            user.PasswordHash = v2Hasher.HashPassword(user, "legacy-pass");
            await _db.GetQuery<User>().InsertOneAsync(user);
            return contact;
        }

        var migrated = await Legacy(emailConfirmed: true);
        // A wrong legacy password returns null and, as the next check shows, creates no
        // credentials record, so migration only happens on success.
        Assert.Null(await Auth.AuthenticateAsync(migrated.PrimaryEmail, "wrong"));
        Assert.Null(await Credentials(migrated.Id));
        // Signing in by username also finds the legacy user.
        var tokens = await Auth.AuthenticateAsync(migrated.Username!, "legacy-pass", MerchantOf(_merchant), Roles(PlatformRole.MerchantOwner)); // by user name
        var credentials = await Auth.ValidateRefreshTokenAsync(tokens.RefreshToken!); // S3
        // After migration the record is linked to the contact, keeps EmailConfirmed, counts this
        // login, and resets the two legacy failures to 0.
        Assert.Equal((migrated.Id, true, 1, 0), (credentials!.ContactId, credentials.EmailConfirmed, credentials.LoginCount, credentials.AccessFailedCount));
        Assert.NotNull(await Auth.AuthenticateAsync(migrated.PrimaryEmail, "legacy-pass")); // now through the new hash
        // The second sign-in raised LoginCount from 1 to 2.
        Assert.Equal(2, (await Credentials(migrated.Id))!.LoginCount);

        // S9: credentials made without a password (as e-mail verification makes them) are completed, not duplicated nor replaced
        var verifiedFirst = await Legacy(emailConfirmed: false);
        // A credentials record without a password hash, carrying fields the migration must not
        // lose.
        await _db.GetQuery<AuthCredentials>().InsertOneAsync(new AuthCredentials { ContactId = verifiedFirst.Id, EmailConfirmed = true, LockoutEnabled = true,
            EmailVerificationToken = "pending", GrantedPermissionIds = [_merchant], TotpSecretKey = "SECRET" });
        Assert.NotNull(await Auth.AuthenticateAsync(verifiedFirst.PrimaryEmail, "legacy-pass"));
        var all = await _db.GetQuery<AuthCredentials>().Where(a => a.ContactId == verifiedFirst.Id).ToListAsync();
        // The list pattern demands exactly one record, with the hash now filled in and the other
        // fields kept.
        Assert.True(all is [{ EmailConfirmed: true, PasswordHash: not null, EmailVerificationToken: "pending", TotpSecretKey: "SECRET", GrantedPermissionIds: [_] }]);

        var withTwoFactor = await Legacy(emailConfirmed: true, twoFactor: true);
        // TwoFactorEnabled on the legacy user carries over, so a correct password now demands a
        // second factor.
        await Assert.ThrowsAsync<TwoFactorRequiredException>(() => Auth.AuthenticateAsync(withTwoFactor.PrimaryEmail, "legacy-pass"));
    }

    [Fact]
    public async Task Totp_EnableVerifyValidateBackupDisableAndRegenerate()
    {
        var contact = await NewContact();
        // Verifying before any setup fails.
        Assert.False(await Totp.VerifyTotpSetupAsync(contact.Id, "123456")); // nothing set up yet
        var setup = await Totp.EnableTotpAsync(contact.Id);

        Assert.True(setup.Success);
        // 32 Base32 characters hold 32 × 5 = 160 bits, a 20-byte key.
        Assert.Matches("^[A-Z2-7]{32}$", setup.SecretKey!);
        // The otpauth URI escapes the e-mail in its label and states the issuer, 6 digits and a
        // 30-second period.
        Assert.Equal($"otpauth://totp/TorroZo:{Uri.EscapeDataString(contact.PrimaryEmail)}?secret={setup.SecretKey}&issuer=TorroZo&digits=6&period=30", setup.QrCodeUri);
        // Ten backup codes, all distinct, each eight upper-case hex characters.
        Assert.Equal(10, setup.BackupCodes!.Distinct().Count());
        Assert.All(setup.BackupCodes, c => Assert.Matches("^[0-9A-F]{8}$", c));
        // Enabling alone leaves TwoFactorEnabled false until the setup is verified.
        Assert.False((await Credentials(contact.Id))!.TwoFactorEnabled);
        Assert.False((await Totp.ValidateTotpAsync(contact.Id, TotpCode(setup.SecretKey!, 0))).IsValid); // not on before the setup is verified

        Assert.False(await Totp.VerifyTotpSetupAsync(contact.Id, "000000"));
        Assert.True(await Totp.VerifyTotpSetupAsync(contact.Id, TotpCode(setup.SecretKey!, 0)));
        // A second enable is refused while two-factor is already on.
        Assert.False((await Totp.EnableTotpAsync(contact.Id)).Success); // already on
        // A TOTP code validated after setup reports its method as TOTP.
        Assert.Equal("TOTP", (await Totp.ValidateTotpAsync(contact.Id, TotpCode(setup.SecretKey!, 0))).Method);
        // A backup code goes through the same validation call, reports BackupCode, and drops the
        // count from 10 to 9.
        Assert.Equal("BackupCode", (await Totp.ValidateTotpAsync(contact.Id, setup.BackupCodes[3])).Method);
        Assert.Equal(9, await Totp.GetRemainingBackupCodesAsync(contact.Id));

        // Regenerating replaces the whole set with ten new codes that share none with the old set.
        var regenerated = await Totp.RegenerateBackupCodesAsync(contact.Id);
        Assert.Equal(10, regenerated!.Count);
        Assert.Empty(regenerated.Intersect(setup.BackupCodes));
        Assert.False((await Totp.ValidateTotpAsync(contact.Id, setup.BackupCodes[4])).IsValid); // the old codes are gone
        Assert.True((await Totp.ValidateTotpAsync(contact.Id, regenerated[0])).IsValid);

        // Disabling clears the secret and the codes together with the flag.
        Assert.True(await Totp.DisableTotpAsync(contact.Id));
        var off = await Credentials(contact.Id);
        Assert.True(off is { TwoFactorEnabled: false, TotpSecretKey: null, BackupCodes: null });
        // With two-factor off there is nothing to regenerate, so the call returns null.
        Assert.Null(await Totp.RegenerateBackupCodesAsync(contact.Id));
        // Validation then fails with this fixed error text, even for a code that was valid before.
        Assert.Equal("Two-factor authentication is not enabled", (await Totp.ValidateTotpAsync(contact.Id, regenerated[1])).Error);
    }

    [Fact]
    public async Task TrustedDevices_RegisterCheckListRemoveAndCapAtFive()
    {
        var devices = Get<TrustedDeviceService>();
        var contact = await NewContact();
        // Devices differ only in their name, so the checks below show that the name alone is
        // enough to tell two devices apart.
        DeviceInfo Device(int n) => new() { DeviceName = $"Laptop {n}", UserAgent = "Firefox/140", OperatingSystem = "Linux", IpAddress = "127.0.0.1" };
        // Trusting a device requires two-factor to be on.
        Assert.False((await devices.RegisterTrustedDeviceAsync(contact.Id, Device(0))).Success); // 2FA is off
        var setup = await Totp.EnableTotpAsync(contact.Id);
        await Totp.VerifyTotpSetupAsync(contact.Id, TotpCode(setup.SecretKey!, 0));

        var first = await devices.RegisterTrustedDeviceAsync(contact.Id, Device(0));
        Assert.True(first.Success);
        // The token is only accepted together with the device it was issued for.
        Assert.True(await devices.IsDeviceTrustedAsync(contact.Id, first.DeviceToken!, Device(0)));
        Assert.False(await devices.IsDeviceTrustedAsync(contact.Id, first.DeviceToken!, Device(1))); // token of another device
        Assert.False(await devices.IsDeviceTrustedAsync(contact.Id, "forged", Device(0)));
        // Recognition matches the device without a token.
        Assert.True(await devices.IsDeviceRecognizedAsync(contact.Id, Device(0)));
        Assert.False(await devices.IsDeviceRecognizedAsync(contact.Id, Device(1)));
        Assert.DoesNotContain(first.DeviceToken!, (await Credentials(contact.Id))!.TrustedDevices!.Select(d => d.DeviceToken)); // kept hashed

        // S8: registering a known device again hands out a new token, and only that one is trusted
        var again = await devices.RegisterTrustedDeviceAsync(contact.Id, Device(0));
        // Registering a known device again issues a token different from the first.
        Assert.True(again.DeviceToken != null && again.DeviceToken != first.DeviceToken);
        Assert.True(await devices.IsDeviceTrustedAsync(contact.Id, again.DeviceToken!, Device(0)));
        Assert.False(await devices.IsDeviceTrustedAsync(contact.Id, first.DeviceToken!, Device(0)));

        // Together with Device 0 this makes six distinct devices; with a cap of five, the earliest
        // one, Device 0, is dropped.
        for (var n = 1; n <= 5; n++)
            Assert.True((await devices.RegisterTrustedDeviceAsync(contact.Id, Device(n))).Success);
        var listed = await devices.GetTrustedDevicesAsync(contact.Id);
        // Order() sorts the names, so the assertion does not depend on the order in which they are
        // stored.
        Assert.Equal(["Laptop 1", "Laptop 2", "Laptop 3", "Laptop 4", "Laptop 5"], listed.Select(d => d.DeviceName!).Order());
        Assert.False(await devices.IsDeviceRecognizedAsync(contact.Id, Device(0))); // the oldest made room

        // Removal is keyed by the fingerprint taken from the listing; an unknown fingerprint
        // returns false.
        Assert.True(await devices.RemoveTrustedDeviceAsync(contact.Id, listed.Single(d => d.DeviceName == "Laptop 3").DeviceFingerprint!));
        Assert.False(await devices.RemoveTrustedDeviceAsync(contact.Id, "unknown"));
        Assert.Equal(4, (await devices.GetTrustedDevicesAsync(contact.Id)).Count);
        // Removing all devices leaves an empty list.
        Assert.True(await devices.RemoveAllTrustedDevicesAsync(contact.Id));
        Assert.Empty(await devices.GetTrustedDevicesAsync(contact.Id));
    }

    [Fact]
    public async Task EmailVerification_SendResendVerifyAndStatus()
    {
        // Points the process-wide SMTP variables at the sink before the mail service is resolved;
        // these variables stay set for later tests in the process.
        _smtp.UseForThisProcess();
        var verification = Get<EmailVerificationService>();
        // No password is given, so the contact starts with no credentials record.
        var contact = await NewContact(password: null);
        // The tuple reads: contact found, not verified, nothing pending.
        Assert.Equal((true, false, false), Status(await verification.GetEmailVerificationStatusAsync(contact.Id)));

        // The base URL ends in a slash, so the link becomes base + "verify-email?token=…".
        Assert.True(await verification.SendEmailVerificationAsync(contact.Id, "https://shop.test/account/"));
        var mail = _smtp.WaitFor(contact.PrimaryEmail, "Verify Your Email Address");
        // Captures the token from the link: 43 URL-safe Base64 characters, which is what 32 bytes
        // give without padding (256 bits / 6 ≈ 42.7, rounded up to 43).
        var token = Regex.Match(mail.Body, @"https://shop\.test/account/verify-email\?token=([A-Za-z0-9_-]{43})").Groups[1].Value;
        Assert.Contains("Hi Ada Lovelace,", mail.Body);
        var status = await verification.GetEmailVerificationStatusAsync(contact.Id);
        Assert.Equal((true, false, true), Status(status));
        // The token expires about 24 hours after sending.
        Assert.InRange(status.TokenExpiresUtc!.Value, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
        Assert.NotEqual(token, (await Credentials(contact.Id))!.EmailVerificationToken); // kept hashed
        Assert.False(await verification.ResendEmailVerificationAsync(contact.Id, "https://shop.test/account/")); // 5-minute cooldown

        // An unknown token fails without affecting the pending one.
        Assert.False((await verification.VerifyEmailAsync("forged")).Success);
        // The real token verifies the address and clears the pending state.
        Assert.True((await verification.VerifyEmailAsync(token)).Success);
        Assert.True(await verification.IsEmailVerifiedAsync(contact.Id));
        Assert.Equal((true, true, false), Status(await verification.GetEmailVerificationStatusAsync(contact.Id)));
        Assert.Equal("Invalid verification token", (await verification.VerifyEmailAsync(token)).Error); // used up
        Assert.True(await verification.ResendEmailVerificationAsync(contact.Id, "https://shop.test/account/")); // already verified: nothing to send
        // Only one mail ever reached this address: the cooldown blocked the early resend, and the
        // resend after verification sent nothing.
        Assert.Single(_smtp.Messages(), m => m.To == contact.PrimaryEmail);

        // Reduces a status to the three flags compared above.
        static (bool, bool, bool) Status(EmailVerificationStatus s) => (s.ContactFound, s.IsVerified, s.VerificationPending);
    }

    [Fact]
    public async Task AccountEmails_ArriveAtTheSmtpSinkAndAreLimitedPerRecipient()
    {
        _smtp.UseForThisProcess();
        var notifications = Get<EmailNotificationService>();
        // No password is needed; the notification service takes the contact directly.
        var contact = await NewContact(password: null);

        // Three different kinds of mail to the same address; they count toward its hourly limit.
        Assert.True(await notifications.SendPasswordResetEmailAsync(contact, "reset-tok", "https://shop.test/reset"));
        Assert.True(await notifications.SendEmailVerificationAsync(contact, "verify-tok", "https://shop.test/verify-email"));
        Assert.True(await notifications.SendSecurityAlertAsync(contact, "New Sign-In", "Firefox on Linux <127.0.0.1>"));

        var reset = _smtp.WaitFor(contact.PrimaryEmail, "Reset Your Password");
        // The reset link is built as URL + "?token=" + token.
        Assert.Contains("https://shop.test/reset?token=reset-tok", reset.Body);
        Assert.Contains("expire in 15 minutes", reset.Body);
        // The From header combines a display name with the address set through SMTP_FROM_EMAIL.
        Assert.Equal("\"TorroZo System\" <noreply@torrozo.test>", reset.From);
        Assert.Contains("https://shop.test/verify-email?token=verify-tok", _smtp.WaitFor(contact.PrimaryEmail, "Verify Your Email Address").Body);
        var alert = _smtp.WaitFor(contact.PrimaryEmail, "Security Alert").Body;
        Assert.Contains("We detected new sign-in on your account", alert);
        // The angle brackets in the detail text arrive HTML-encoded in the body.
        Assert.Contains("Firefox on Linux &lt;127.0.0.1&gt;", alert);

        // at most 10 mails an hour to one address (it has 3); others are not held back
        for (var i = 0; i < 7; i++)
            Assert.True(await notifications.SendSecurityAlertAsync(contact, "Password Changed", $"change {i}"));
        // The upper-case form of the address is refused too, so the limit is keyed without regard
        // to letter case.
        Assert.False(await notifications.CanSendEmailAsync(contact.PrimaryEmail.ToUpperInvariant(), "Security Alert"));
        // A password reset is also refused, so the limit covers all kinds of mail to the address,
        // not one kind.
        Assert.False(await notifications.SendPasswordResetEmailAsync(contact, "t", "https://shop.test/reset"));
        Assert.True(await notifications.CanSendEmailAsync("someone-else@shop.test", "Security Alert"));
        // Waits until all 8 security alerts (1 + 7) have arrived.
        _smtp.WaitFor(contact.PrimaryEmail, "Security Alert", count: 8);
        // Exactly ten mails were delivered; the refused reset was never sent.
        Assert.Equal(10, _smtp.Messages().Count(m => m.To == contact.PrimaryEmail));
    }

    [Fact]
    public async Task NumberGeneration_FromMerchantPatternsAndDefaultsCountingUpPerMerchant()
    {
        var numbers = Get<NumberGenerationService>();
        // A merchant using the example B2B patterns, next to _merchant, which has none and so uses
        // the defaults.
        var b2b = await _db.GetQuery<Merchant>().InsertOneAsync(new Merchant { Name = "B2B", NumberGenerationPatterns = NumberPatternExamples.GetB2BPatterns() });
        // The current UTC year and day are used to build the expected numbers.
        var (year, day) = (DateTime.UtcNow.Year, DateTime.UtcNow.ToString("yyyyMMdd"));

        // The sales order counter counts up per merchant, padded to five digits.
        Assert.Equal($"SO-{year}-00001", await numbers.GenerateSalesOrderNumberAsync(b2b.Id));
        Assert.Equal($"SO-{year}-00002", await numbers.GenerateSalesOrderNumberAsync(b2b.Id));
        // Invoices, quotes and credit notes each start their own count at 1 with their own
        // padding.
        Assert.Equal($"INV-{year}-00001", await numbers.GenerateInvoiceNumberAsync(b2b.Id));
        Assert.Equal($"QUO-{year}-0001", await numbers.GenerateQuoteNumberAsync(b2b.Id));
        // A document kind with no pattern falls back to a day-stamped default.
        Assert.Equal($"PAY-{day}-0001", await numbers.GeneratePaymentTransactionNumberAsync(b2b.Id)); // no pattern: default
        Assert.Equal($"CRN-{year}-0001", await numbers.GenerateCreditNoteNumberAsync(b2b.Id));
        // _merchant's default sales order numbers start at 0001, unaffected by the B2B merchant's
        // count.
        Assert.Equal($"ORD-{day}-0001", await numbers.GenerateSalesOrderNumberAsync(_merchant)); // each merchant counts on its own
        Assert.Equal($"ORD-{day}-0002", await numbers.GenerateSalesOrderNumberAsync(_merchant));
        // A merchant id with no merchant behind it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => numbers.GenerateInvoiceNumberAsync(DbObjectId.NewId()));

        // S13: the count lives in MongoDB, so a restarted program goes on from it
        await _app.DisposeAsync();
        _app = TestHost.Build();
        // The new host's service continues at 3 after the two numbers issued before the restart.
        Assert.Equal($"SO-{year}-00003", await Get<NumberGenerationService>().GenerateSalesOrderNumberAsync(b2b.Id));
    }

    [Fact]
    public async Task CoreMerchants_GetCreateListQueryAndContext()
    {
        // The namespace is written out to pick this MerchantService from among the imported
        // namespaces.
        var merchants = Get<TorroZo.Services.Core.Accounts.MerchantService>();
        // An eight-character tag makes names unique in the shared database and lets queries find
        // only this test's documents.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // An active GBP and an inactive EUR currency, named with the tag so that they can be
        // picked out of the context later.
        var pound = await _db.GetQuery<Currency>().InsertOneAsync(new Currency { Name = $"Pound {tag}", ThreeLetterCode = "GBP", Display = "£", RateToOeSterling = 1m, Status = EntityStatus.Active });
        var euro = await _db.GetQuery<Currency>().InsertOneAsync(new Currency { Name = $"Euro {tag}", ThreeLetterCode = "EUR", Display = "€", RateToOeSterling = 0.85m, Status = EntityStatus.Inactive });
        var welsh = await _db.GetQuery<Language>().InsertOneAsync(new Language { Name = $"Welsh {tag}", Alpha2 = "cy", Status = EntityStatus.Active });

        // A fully populated merchant, used to check that every field reaches the context.
        var created = await merchants.CreateMerchantAsync(new Merchant
        {
            Name = $"Acme A {tag}", Email = "hello@acme.test", Status = EntityStatus.Active, BusinessType = MerchantType.B2B,
            DefaultCurrency = pound, DefaultLanguage = welsh, DefaultTimezone = "Europe/London",
            Address = new Address { AddressLine1 = "1 High St", TownCity = "Cardiff", Country = "GB", ZipPostcode = "CF10 1AA" }
        });
        var dormant = await merchants.CreateMerchantAsync(new Merchant { Name = $"Acme B dormant {tag}", Status = EntityStatus.Inactive });
        // Creation stamps CreatedOnUtc.
        Assert.NotEqual(default, created.CreatedOnUtc);
        Assert.Equal(created.Name, (await merchants.GetMerchantAsync(created.Id)).Name);

        var active = await merchants.GetAllActiveMerchantsAsync();
        Assert.Contains(active, m => m.Id == created.Id);
        Assert.DoesNotContain(active, m => m.Id == dormant.Id);
        // A name query matches a case-insensitive substring: the first query finds only the
        // dormant merchant; the second, restricted to Active, finds only the created one.
        Assert.Equal([dormant.Id, created.Id], (await merchants.GetMerchantsAsync(new MerchantQuery { Name = $"acme b DORMANT {tag}" }))
            .Select(m => m.Id).Concat((await merchants.GetMerchantsAsync(new MerchantQuery { Name = tag, Status = EntityStatus.Active })).Select(m => m.Id)));
        // Both tagged merchants match; page index 1 with page size 1 returns the second of them,
        // the dormant one.
        Assert.Equal([dormant.Id], (await merchants.GetMerchantsAsync(new MerchantQuery { Name = tag, PageIndex = 1, PageSize = 1 })).Select(m => m.Id));

        var context = await merchants.GetMerchantContextAsync(created.Id);
        // The context carries status and business type as strings, the currency as its
        // three-letter code and the language as its two-letter code.
        Assert.Equal((created.Id.ToString(), "Acme A " + tag, "Active", "B2B", "GBP", "cy", "Europe/London", "Cardiff", "GB"),
            (context.Merchant.Id, context.Merchant.CompanyName, context.Merchant.Status, context.Merchant.BusinessType, context.Merchant.DefaultCurrency,
                context.Merchant.DefaultLanguage, context.Merchant.DefaultTimeZone, context.Merchant.Address.City, context.Merchant.Address.Country));
        // Settings repeat the defaults and add MM/DD/YYYY and a session timeout of 30.
        Assert.Equal(("GBP", "cy", "Europe/London", "MM/DD/YYYY", 30), (context.Settings.DefaultCurrency, context.Settings.DefaultLanguage, context.Settings.DefaultTimeZone, context.Settings.DateFormat, context.Settings.SessionTimeout));
        var currencies = context.Currencies.Where(c => c.Name?.EndsWith(tag) == true).ToList();
        // The inactive EUR is listed, marked inactive, and ordered before GBP, which is default
        // and active.
        Assert.Equal([("EUR", false, false, "€"), ("GBP", true, true, "£")], currencies.Select(c => (c.Code, c.IsDefault, c.IsActive, c.Symbol)));
        Assert.True(context.Languages.Single(l => l.Name == welsh.Name) is { Code: "cy", IsDefault: true, IsActive: true });
        // Settings for an unknown merchant fall back to the default language en, whereas the
        // context of an unknown merchant throws.
        Assert.Equal("en", (await merchants.GetMerchantSettingsAsync(DbObjectId.NewId())).DefaultLanguage);
        await Assert.ThrowsAsync<InvalidOperationException>(() => merchants.GetMerchantContextAsync(DbObjectId.NewId()));
    }

    [Fact]
    public async Task SubscriptionBootstrap_InitialisesOnceThenFindsTheProducts()
    {
        // Removes every platform-tier merchant and its products so the bootstrap starts from
        // nothing.
        foreach (var platform in await _db.GetQuery<Merchant>().Where(m => m.Tier == MerchantTier.TorroZo).ToListAsync())
            await _db.Products.Where(p => p.OwnerMerchantId == platform.Id).DeleteAsync();
        await _db.GetQuery<Merchant>().Where(m => m.Tier == MerchantTier.TorroZo).DeleteAsync();
        var bootstrap = Get<TorroZoSubscriptionBootstrapService>();
        // Before initialising there is no tier product and the product list is empty.
        Assert.Null(await bootstrap.GetSubscriptionProductForTierAsync(MerchantTier.Starter));
        Assert.Empty(await bootstrap.GetAllSubscriptionProductsAsync());

        var first = await bootstrap.InitializeSubscriptionSystemAsync();
        Assert.True(first.IsNewSetup);
        // A first run creates three products in tier order, together with a platform merchant.
        Assert.Equal([MerchantTier.Starter, MerchantTier.Professional, MerchantTier.Enterprise], first.CreatedProducts.Select(p => p.Tier));
        var platformMerchant = await _db.GetQuery<Merchant>().Where(m => m.Id == first.TorroZoMerchantId).FirstOrDefaultAsync();
        Assert.Equal(("TorroZo Platform", MerchantTier.TorroZo), (platformMerchant!.Name, platformMerchant.Tier));

        await _app.DisposeAsync(); // the next run is another program start
        _app = TestHost.Build();
        bootstrap = Get<TorroZoSubscriptionBootstrapService>();
        // The run after the restart finds the existing setup and creates nothing new.
        var second = await bootstrap.InitializeSubscriptionSystemAsync();
        Assert.Equal((false, first.TorroZoMerchantId, 3), (second.IsNewSetup, second.TorroZoMerchantId, second.TotalProductsExisting));
        Assert.Equal(first.CreatedProducts.Select(p => p.Product.Id), second.ExistingProducts.Select(p => p.Product.Id));
        // Still exactly one platform-tier merchant after the second run.
        Assert.Single(await _db.GetQuery<Merchant>().Where(m => m.Tier == MerchantTier.TorroZo).ToListAsync());

        var professional = await bootstrap.GetSubscriptionProductForTierAsync(MerchantTier.Professional);
        Assert.Equal(("TorroZo Professional Subscription", ProductType.Subscription, first.TorroZoMerchantId), (professional.Name, professional.ProductType, professional.OwnerMerchantId));
        // The description states the Professional price.
        Assert.Contains("£79.00/month + VAT", professional.FullDescription);
        // The Free tier has no subscription product.
        Assert.Null(await bootstrap.GetSubscriptionProductForTierAsync(MerchantTier.Free));
        // The list comes back sorted by name.
        Assert.Equal(["TorroZo Enterprise Subscription", "TorroZo Professional Subscription", "TorroZo Starter Subscription"],
            (await bootstrap.GetAllSubscriptionProductsAsync()).Select(p => p.Name));
    }

    [Fact]
    public async Task MerchantDataSync_ExecutesOnAMerchantFromTheRegistration()
    {
        // Exactly one registered strategy handles the Merchant entity type.
        var strategy = _app.Services.GetServices<IDataSyncStrategy>().Single(s => s.EntityType == "Merchant");
        // Resolving it through the interface and by its concrete type yields the same instance.
        Assert.Same(Get<MerchantDataSyncStrategy>(), strategy);
        Assert.Equal(("MerchantDataSync", "core_merchants", 15), (strategy.StrategyName, strategy.CollectionName, strategy.Priority));

        // forceRefresh runs the sync even for an existing merchant.
        var result = await strategy.ExecuteAsync(_merchant.ToString(), forceRefresh: true);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(result.EntityFound);
        // The seeded name is unchanged after the sync.
        Assert.Equal("Shop", (await _db.GetQuery<Merchant>().Where(m => m.Id == _merchant).FirstOrDefaultAsync())!.Name);
        // An unknown id reports that no entity was found.
        Assert.False((await strategy.ExecuteAsync(DbObjectId.NewId().ToString())).EntityFound);
    }

    // ---- rules ---------------------------------------------------------------------------------------------------

    [Fact]
    public async Task Lockout_FiveFailuresLockForThirtyMinutesWithTheRemainingCountRight()
    {
        var contact = await NewContact();
        // Four failures in a row, with 4, 3, 2 and then 1 attempts left.
        foreach (var remaining in new[] { 4, 3, 2, 1 })
        {
            var failed = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateAsync(contact.PrimaryEmail, "wrong"));
            // After n failures the Data reads failed_attempts n, remaining_attempts 5 − n,
            // is_locked false.
            Assert.Equal((5 - remaining, remaining, false), ((int)failed.Data["failed_attempts"]!, (int)failed.Data["remaining_attempts"]!, (bool)failed.Data["is_locked"]!));
            Assert.Contains($"You have {remaining} attempt(s) remaining", failed.Message);
        }
        // The fifth failure locks the account.
        var locking = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateAsync(contact.PrimaryEmail, "wrong"));
        Assert.Equal((5, true), ((int)locking.Data["failed_attempts"]!, (bool)locking.Data["is_locked"]!));
        Assert.StartsWith("Account has been locked", locking.Message);
        // The lock lasts 30 minutes from the moment of locking.
        Assert.InRange((await Credentials(contact.Id))!.LockoutEndUtc!.Value, DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(30));

        var locked = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateAsync(contact.PrimaryEmail, Password)); // even the right password
        // minutes_remaining comes out as 30 right after locking.
        Assert.Equal(30d, (double)locked.Data["minutes_remaining"]!);

        // Unlocking is keyed by e-mail; an unknown address returns false.
        Assert.True(await Auth.UnlockAccountAsync(contact.PrimaryEmail));
        Assert.False(await Auth.UnlockAccountAsync("nobody@shop.test"));
        // A failure after unlocking still throws, and the right password then signs in.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateAsync(contact.PrimaryEmail, "wrong"));
        Assert.NotNull(await Auth.AuthenticateAsync(contact.PrimaryEmail, Password));
        Assert.Equal(0, (await Credentials(contact.Id))!.AccessFailedCount); // a sign-in clears the count, and storing the refresh token keeps it cleared

        // failures made at the same time all count (the store increments)
        await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateAsync(contact.PrimaryEmail, "wrong"))));
        // All five parallel failures are counted, reaching the lockout threshold.
        Assert.Equal(5, (await Credentials(contact.Id))!.AccessFailedCount);
        // The account is now locked again, so even the right password is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth.AuthenticateAsync(contact.PrimaryEmail, Password));
    }

    [Fact]
    public async Task RefreshTokens_ExpiredOrWithoutExpiryAreRefusedAndCleared()
    {
        var contact = await NewContact();
        var credentials = (await Credentials(contact.Id))!;
        // Checks two cases, no expiry and an expiry one minute in the past.
        foreach (var expiry in new DateTime?[] { null, DateTime.UtcNow.AddMinutes(-1) })
        {
            // A fresh token is written straight into the record before each case.
            credentials.RefreshToken = $"token-{Guid.NewGuid():N}";
            credentials.RefreshTokenExpiresUtc = expiry;
            await _db.GetQuery<AuthCredentials>().ReplaceAsync(credentials);
            Assert.Null(await Auth.ValidateRefreshTokenAsync(credentials.RefreshToken)); // S5 for null
            // A refused token is also removed from the stored record.
            Assert.Null((await Credentials(contact.Id))!.RefreshToken);
        }
    }

    [Fact]
    public async Task Totp_AcceptsOneStepOfDriftRefusesReplaysAndTakesBackupCodesOnceInAnyCase()
    {
        var contact = await NewContact();
        var setup = await Totp.EnableTotpAsync(contact.Id);
        // Waits while the second within the 30-second step is 0 or 27–29, so the step cannot roll
        // over between computing a code here and the service checking it; at second 28 it waits
        // about 2 seconds.
        while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 30 is 0 or > 26)
            await Task.Delay(500); // keep clear of a step boundary
        // Setup verification also accepts the previous step's code.
        Assert.True(await Totp.VerifyTotpSetupAsync(contact.Id, TotpCode(setup.SecretKey!, -1)));

        // Codes two steps away on either side are refused.
        foreach (var step in new[] { -2, 2 })
            Assert.False((await Totp.ValidateTotpAsync(contact.Id, TotpCode(setup.SecretKey!, step))).IsValid);
        // Steps −1, 0 and +1 are each accepted once; a second use gets the replay error.
        foreach (var step in new[] { -1, 0, 1 })
        {
            var code = TotpCode(setup.SecretKey!, step);
            Assert.True((await Totp.ValidateTotpAsync(contact.Id, code)).IsValid);
            Assert.Equal("Code has already been used", (await Totp.ValidateTotpAsync(contact.Id, code)).Error);
        }
        // A five-digit code is refused.
        Assert.False((await Totp.ValidateTotpAsync(contact.Id, "12345")).IsValid);

        var backup = setup.BackupCodes![0];
        // The backup code is accepted in lower case and is then used up.
        Assert.True((await Totp.ValidateTotpAsync(contact.Id, backup.ToLowerInvariant())).IsValid); // lesser point: any letter case
        // The same code in its original case is now refused as well.
        Assert.False((await Totp.ValidateTotpAsync(contact.Id, backup)).IsValid);
        // Only one of the ten codes was consumed.
        Assert.Equal(9, await Totp.GetRemainingBackupCodesAsync(contact.Id));
    }

    [Fact]
    public async Task NumberPatterns_TokensStartNumbersDisabledPatternsAndConcurrentCallers()
    {
        var numbers = Get<NumberGenerationService>();
        var now = DateTime.UtcNow;
        var merchant = await _db.GetQuery<Merchant>().InsertOneAsync(new Merchant
        {
            Name = "Patterns",
            NumberGenerationPatterns = new NumberGenerationPatterns
            {
                SalesOrderPattern = NumberPatternExamples.GetInternationalPatterns().SalesOrderPattern,
                InvoicePattern = new NumberPattern { Template = "{PREFIX}/{YY}{MM}/{#}", Prefix = "BILL", StartNumber = 1000, SequenceDigits = 6, ResetMonthly = true, IsEnabled = true },
                QuotePattern = new NumberPattern { Template = "Q-{####}", SequenceDigits = 3, IsEnabled = false },
                CreditNotePattern = new NumberPattern { Template = "CN-{YYMMDD}-{####}", StartNumber = 1, SequenceDigits = 3, ResetDaily = true, IsEnabled = true }
            }
        });
        // The merchant code is the last three characters of the id, upper-cased.
        var code = merchant.Id.ToString()[^3..].ToUpperInvariant(); // S15: the end of the id, not its time stamp
        // The international pattern puts the merchant code before ORD.
        Assert.Equal($"{code}-ORD-{now.Year}-00001", await numbers.GenerateSalesOrderNumberAsync(merchant.Id));
        // Invoices start at 1000; {#} gives the bare number, without padding to six digits.
        Assert.Equal($"BILL/{now:yyMM}/1000", await numbers.GenerateInvoiceNumberAsync(merchant.Id));
        Assert.Equal($"BILL/{now:yyMM}/1001", await numbers.GenerateInvoiceNumberAsync(merchant.Id));
        // A pattern with IsEnabled false falls back to the default quote number.
        Assert.Equal($"QUO-{now.Year}-0001", await numbers.GenerateQuoteNumberAsync(merchant.Id)); // disabled: the default
        // With SequenceDigits 3, {####} yields 001; the padding follows SequenceDigits, not the
        // number of # signs.
        Assert.Equal($"CN-{now:yyMMdd}-001", await numbers.GenerateCreditNoteNumberAsync(merchant.Id));

        // Twenty parallel calls must get 002 to 021, each exactly once, with no gaps and no
        // duplicates.
        var concurrent = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => numbers.GenerateCreditNoteNumberAsync(merchant.Id)));
        Assert.Equal(Enumerable.Range(2, 20).Select(n => $"CN-{now:yyMMdd}-{n:D3}"), concurrent.Order());
    }

    // ---- helpers ---------------------------------------------------------------------------------------------------

    /// <summary>The RFC 6238 code (HMAC-SHA1, 30 s, 6 digits) of the Base32 secret, steps away from now</summary>
    private static string TotpCode(string base32Secret, int stepOffset)
    {
        // Each Base32 character becomes its 5-bit index in the standard alphabet; 32 characters
        // give 160 bits.
        var bits = string.Concat(base32Secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // Groups the bits into bytes; 160 / 8 = 20 key bytes, and any leftover bits fewer than 8
        // are dropped.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is the number of whole 30-second steps since the Unix epoch, plus the
        // offset, as an 8-byte long.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + stepOffset);
        // The RFC hashes the counter in big-endian order, so it is reversed on little-endian
        // machines.
        if (BitConverter.IsLittleEndian)
            Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        // Dynamic truncation: the low four bits of the last byte pick a 4-byte window, and 0x7F
        // clears the sign bit.
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // The last six decimal digits, zero-padded, so 42 becomes "000042".
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// Debian's aiosmtpd on a free 127.0.0.1 port, keeping what it receives in a Maildir; UseForThisProcess points the
    /// SMTP_* variables of this process at it
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// The aiosmtpd process, which is killed on Dispose.
        /// </summary>
        private readonly Process _process;
        /// <summary>
        /// A unique temporary Maildir directory, deleted on Dispose.
        /// </summary>
        private readonly string _maildir = Path.Combine(Path.GetTempPath(), $"torrozo-mail-{Guid.NewGuid():N}");
        private readonly int _port;

        public SmtpSink()
        {
            // Asks the operating system for a free loopback port, then releases it so aiosmtpd can
            // bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Runs the aiosmtpd module on that port with the Mailbox handler, which writes each
            // received message into the Maildir.
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{_port} -c aiosmtpd.handlers.Mailbox {_maildir}")
                { UseShellExecute = false })!;
            // Tries to connect every 100 ms; after 100 tries (about 10 seconds), or once the
            // process has exited, the second catch turns the error into a startup failure.
            for (var i = 0; ; i++)
            {
                try { using var client = new TcpClient("127.0.0.1", _port); return; }
                catch (SocketException) when (i < 100 && !_process.HasExited) { Thread.Sleep(100); }
                catch (SocketException e) { throw new InvalidOperationException("aiosmtpd did not start (apt-get install python3-aiosmtpd)", e); }
            }
        }

        public void UseForThisProcess()
        {
            // Sets plain, unencrypted SMTP on the sink's port and a fixed sender address for this
            // whole process.
            Environment.SetEnvironmentVariable("SMTP_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("SMTP_PORT", _port.ToString());
            Environment.SetEnvironmentVariable("SMTP_ENABLE_SSL", "false");
            Environment.SetEnvironmentVariable("SMTP_FROM_EMAIL", "noreply@torrozo.test");
        }

        public record Mail(string From, string To, string Subject, string Body);

        /// <summary>
        /// Mailbox puts delivered messages in the Maildir's "new" subdirectory; until the first
        /// delivery the directory does not exist, so an empty list is returned.
        /// </summary>
        public List<Mail> Messages() => System.IO.Directory.Exists(Path.Combine(_maildir, "new"))
            ? System.IO.Directory.GetFiles(Path.Combine(_maildir, "new")).Select(f => Parse(File.ReadAllText(f))).ToList()
            : new List<Mail>();

        /// <summary>The message (or the count of messages) with the subject sent to the address, waiting a little for it</summary>
        public Mail WaitFor(string to, string subject, int count = 1)
        {
            // Polls up to 50 times at 100 ms, about 5 seconds, and matches To and Subject exactly.
            for (var i = 0; i < 50; i++)
            {
                var found = Messages().Where(m => m.To == to && m.Subject == subject).ToList();
                // Returns the first match once at least count messages are there; callers waiting
                // for a count ignore the message returned.
                if (found.Count >= count)
                    return found[0];
                Thread.Sleep(100);
            }
            // Fails the test with the expected count, subject and address.
            throw new Xunit.Sdk.XunitException($"no {count} mail(s) '{subject}' to {to} arrived");
        }

        private static Mail Parse(string raw)
        {
            // Normalises CRLF to LF so a single blank line, "\n\n", separates the headers from the
            // body.
            raw = raw.Replace("\r\n", "\n");
            var split = raw.IndexOf("\n\n", StringComparison.Ordinal);
            // Joins folded header lines, splits "Name: value" lines, lower-cases the names, and
            // keeps the first value of any repeated header.
            var headers = Regex.Replace(raw[..split], @"\n[ \t]+", " ").Split('\n').Where(l => l.Contains(':'))
                .GroupBy(l => l[..l.IndexOf(':')].ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First()[(g.First().IndexOf(':') + 1)..].Trim());
            var body = raw[(split + 2)..];
            // Decodes Base64 (whitespace removed) or quoted-printable (soft line breaks "=\n"
            // removed) as UTF-8; any other encoding leaves the body as it is.
            body = headers.GetValueOrDefault("content-transfer-encoding")?.ToLowerInvariant() switch
            {
                "base64" => Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", ""))),
                "quoted-printable" => Encoding.UTF8.GetString(QuotedPrintable(body.Replace("=\n", ""))),
                _ => body
            };
            // A missing header becomes an empty string.
            return new Mail(headers.GetValueOrDefault("from", ""), headers.GetValueOrDefault("to", ""), headers.GetValueOrDefault("subject", ""), body);
        }

        private static byte[] QuotedPrintable(string text)
        {
            var bytes = new List<byte>();
            // "=" followed by two hex digits becomes that byte, so "=C2=A3" gives the two UTF-8
            // bytes of "£"; any other character is added as its own UTF-8 bytes.
            for (var i = 0; i < text.Length; i++)
                if (text[i] == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    bytes.AddRange(Encoding.UTF8.GetBytes(text[i].ToString()));
            return bytes.ToArray();
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, then removes the Maildir together
            // with its messages.
            if (!_process.HasExited)
                _process.Kill();
            _process.Dispose();
            if (System.IO.Directory.Exists(_maildir))
                System.IO.Directory.Delete(_maildir, true);
        }
    }
}
