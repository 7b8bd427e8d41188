/*
 * Integration tests for the permission system, run against the database the test host is
 * configured with. Before each test, InitializeAsync drops the permission, audit, impersonation,
 * credential and contact collections. It then runs the bootstrap once and seeds three contacts:
 * alice on one merchant, bob on another, and an admin with no merchant. Every test therefore
 * starts from the same seeded state: 33 permissions, 11 groups and 3 role templates. The Ids
 * helper turns permission codes into stored ids, and the Codes and CodesOf helpers sort results,
 * so assertions do not depend on storage order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Core.Accounts;
using TorroZo.Services.Security;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Permissions on the bootstrapped catalogue: effective permissions and checks, per-user grants with their audit, the
/// catalogue, role templates, permission groups, staff impersonation, the bootstrap itself, then the rules
/// </summary>
[Collection("db")]
public class PermissionsTests : IAsyncLifetime
{
    /// <summary>
    /// Built anew before each test and disposed after it; every service below is resolved from its
    /// container.
    /// </summary>
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// Kept from the InitializeAsync run so the bootstrap test can check what the first run
    /// reported.
    /// </summary>
    private PermissionBootstrapResult _firstRun = null!;
    /// <summary>
    /// xUnit creates a new class instance per test, so these ids are fresh for every test and never
    /// match records left by another test.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId(), _otherMerchant = DbObjectId.NewId();
    private readonly DbObjectId _alice = DbObjectId.NewId(), _bob = DbObjectId.NewId(), _admin = DbObjectId.NewId();

    /// <summary>
    /// GetRequiredService throws if the type is not registered, so a missing registration fails the
    /// test at once instead of giving null.
    /// </summary>
    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    /// <summary>
    /// Resolved from the container on every access rather than stored in a field.
    /// </summary>
    private PermissionService Permissions => Get<PermissionService>();
    private RoleTemplateService Templates => Get<RoleTemplateService>();

    /// <summary>
    /// Runs before each test. The drops come first so the counts asserted later start from the
    /// bootstrap alone; Product is not dropped here.
    /// </summary>
    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        foreach (var type in new[] { typeof(Permission), typeof(PermissionGroup), typeof(RolePermissionTemplate), typeof(PermissionAuditLog),
                     typeof(StaffImpersonationPermission), typeof(AuthCredentials), typeof(Contact) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
        // Must run before AddContact, because AddContact looks up permission ids by code and needs
        // the catalogue to exist.
        _firstRun = await Get<PermissionBootstrapService>().BootstrapPermissionsAsync();
        await AddContact(_alice, "alice@shop.example", _merchant);
        await AddContact(_bob, "bob@other.example", _otherMerchant);
        // The admin has no merchant, so audit entries it performs are filed under the affected
        // contact's merchant, not its own.
        await AddContact(_admin, "admin@platform.example", null);
    }

    /// <summary>
    /// Disposes the host built in InitializeAsync.
    /// </summary>
    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Each contact gets a Contact record and an AuthCredentials record; with no codes given, Ids
    /// returns an empty list.
    /// </summary>
    private async Task AddContact(DbObjectId id, string email, DbObjectId? merchant, params string[] granted)
    {
        await _db.GetQuery<Contact>().InsertOneAsync(new Contact { Id = id, PrimaryEmail = email, AssociatedMerchantId = merchant });
        await _db.GetQuery<AuthCredentials>().InsertOneAsync(new AuthCredentials { ContactId = id, GrantedPermissionIds = await Ids(granted) });
    }

    /// <summary>
    /// Loads the whole catalogue and maps each code to its id. Single throws if a code is absent or
    /// stored twice. The result keeps the order of the codes argument, which matters where a test
    /// compares id lists with Equal.
    /// </summary>
    private async Task<List<DbObjectId>> Ids(params string[] codes)
    {
        var all = await _db.GetQuery<Permission>().ToListAsync();
        return codes.Select(code => all.Single(p => p.Code == code).Id).ToList();
    }

    /// <summary>
    /// Sorts the codes so the expected arrays can be written alphabetically whatever order the
    /// service returns.
    /// </summary>
    private async Task<string[]> Codes(DbObjectId contact, PlatformRole role) =>
        (await Permissions.GetUserEffectivePermissionsAsync(contact, role)).Select(p => p.Code).Order().ToArray();

    private static string[] CodesOf(IEnumerable<Permission> permissions) => permissions.Select(p => p.Code).Order().ToArray();

    // ---------- jobs ----------

    [Fact]
    public async Task EffectivePermissionsAreTheRoleTemplatePlusGrantedMinusRevokedAndAreChecked()
    {
        // The Customer role's template holds dashboard:view, orders:view, profile:edit and
        // profile:view. Granting products:view and revoking profile:edit gives 4 + 1 − 1 = 4
        // effective codes.
        var credentials = await _db.GetQuery<AuthCredentials>().Where(c => c.ContactId == _alice).FirstOrDefaultAsync();
        credentials!.GrantedPermissionIds = await Ids("products:view");
        credentials.RevokedPermissionIds = await Ids("profile:edit");
        await _db.GetQuery<AuthCredentials>().ReplaceAsync(credentials);

        Assert.Equal(["dashboard:view", "orders:view", "products:view", "profile:view"], await Codes(_alice, PlatformRole.Customer));
        // GetUserPermissionIdsAsync returns ids as strings, so the expected ids are converted to
        // strings, and both sides are sorted before comparing.
        Assert.Equal((await Ids("dashboard:view", "orders:view", "profile:view", "products:view")).Select(id => id.ToString()).Order(),
            (await Permissions.GetUserPermissionIdsAsync(_alice, PlatformRole.Customer)).Order());
        Assert.True(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.Customer, "products:view"));
        Assert.False(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.Customer, "profile:edit"));
        // All passes only if every listed code is effective; finance:view is absent, so the second
        // check fails.
        Assert.True(await Permissions.UserHasAllPermissionsAsync(_alice, PlatformRole.Customer, ["dashboard:view", "products:view"]));
        Assert.False(await Permissions.UserHasAllPermissionsAsync(_alice, PlatformRole.Customer, ["dashboard:view", "finance:view"]));
        // Any passes on one match. profile:edit counts as absent because it is revoked, even
        // though the role holds it.
        Assert.True(await Permissions.UserHasAnyPermissionAsync(_alice, PlatformRole.Customer, ["finance:view", "orders:view"]));
        Assert.False(await Permissions.UserHasAnyPermissionAsync(_alice, PlatformRole.Customer, ["finance:view", "profile:edit"]));

        // The breakdown keeps the role's list whole, with the revoked profile:edit still in it;
        // only EffectivePermissions applies the grants and revocations.
        var breakdown = await Permissions.GetUserPermissionBreakdownAsync(_alice, PlatformRole.Customer);
        Assert.Equal(PlatformRole.Customer, breakdown.Role);
        Assert.Equal(["dashboard:view", "orders:view", "profile:edit", "profile:view"], CodesOf(breakdown.RolePermissions));
        Assert.Equal(["products:view"], CodesOf(breakdown.GrantedPermissions));
        Assert.Equal(["profile:edit"], CodesOf(breakdown.RevokedPermissions));
        Assert.Equal(["dashboard:view", "orders:view", "products:view", "profile:view"], CodesOf(breakdown.EffectivePermissions));
    }

    [Fact]
    public async Task GrantRevokeAndResetTakeEffectAtOnceAndAreAuditedByContactMerchantAndDate()
    {
        // Widened by one second so audit records written during the test fall inside the start/end
        // window used below.
        var start = DateTime.UtcNow.AddSeconds(-1);
        // The false answer is cached here, so the true answer after the grant shows that granting
        // evicts the cached result.
        Assert.False(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.Customer, "finance:view")); // now cached

        // Performer, reason, IP address and user agent given here are checked on the audit entry
        // further down.
        await Permissions.GrantPermissionsToUserAsync(_alice, await Ids("finance:view", "products:view"), _admin, "month end", "10.0.0.1", "tests");
        Assert.True(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.Customer, "finance:view"));
        // orders:view comes from the role, not a grant, yet revoking it removes it; the granted
        // finance:view and products:view stay.
        await Permissions.RevokePermissionsFromUserAsync(_alice, await Ids("orders:view"), _admin, "left sales");
        Assert.Equal(["dashboard:view", "finance:view", "products:view", "profile:edit", "profile:view"], await Codes(_alice, PlatformRole.Customer));
        // Reset empties both the granted and the revoked lists and stamps
        // PermissionsLastModifiedUtc, leaving only the role's four codes.
        await Permissions.ResetUserPermissionsAsync(_alice, PlatformRole.Customer, _admin, "back to defaults");
        Assert.Equal(["dashboard:view", "orders:view", "profile:edit", "profile:view"], await Codes(_alice, PlatformRole.Customer));
        var credentials = await _db.GetQuery<AuthCredentials>().Where(c => c.ContactId == _alice).FirstOrDefaultAsync();
        Assert.Empty(credentials!.GrantedPermissionIds!);
        Assert.Empty(credentials.RevokedPermissionIds!);
        Assert.NotNull(credentials.PermissionsLastModifiedUtc);
        // A grant to bob with no performer; its audit entry is filed under the other merchant and
        // is used by the merchant and window filters.
        await Permissions.GrantPermissionsToUserAsync(_bob, await Ids("finance:view"));

        var audit = Get<PermissionAuditService>();
        // History comes back newest first: reset, then revoke, then grant.
        var history = await audit.GetAuditHistoryAsync(_alice);
        Assert.Equal([PermissionAuditAction.PermissionsReset, PermissionAuditAction.PermissionRevoked, PermissionAuditAction.PermissionGranted],
            history.Select(l => l.Action));
        // Each entry carries alice's email, the performer's email and alice's merchant, although
        // the calls passed only contact ids.
        Assert.All(history, l => Assert.Equal(("alice@shop.example", "admin@platform.example", (DbObjectId?)_merchant), (l.ContactEmail, l.PerformedByEmail, l.MerchantId)));
        var grant = history[2];
        Assert.Equal(["finance:view", "products:view"], grant.PermissionCodes.Order());
        Assert.Equal(("month end", "10.0.0.1", "tests"), (grant.Reason, grant.IpAddress, grant.UserAgent));
        // The revoke entry stores the revoked ids rather than codes.
        Assert.Equal(await Ids("orders:view"), history[1].RevokedPermissionIds);
        // The reset entry lists the codes of the Customer template alice returned to.
        Assert.Equal(["dashboard:view", "orders:view", "profile:edit", "profile:view"], history[0].PermissionCodes.Order());
        // Paging works on the newest-first order: skipping the reset and taking one gives the
        // revoke.
        Assert.Equal([PermissionAuditAction.PermissionRevoked], (await audit.GetAuditHistoryAsync(_alice, limit: 1, skip: 1)).Select(l => l.Action));
        // The three entries for alice are filed under her merchant; bob's single entry is the only
        // one under the other merchant.
        Assert.Equal(3, (await audit.GetMerchantAuditHistoryAsync(_merchant)).Count);
        Assert.Equal(_bob, Assert.Single(await audit.GetMerchantAuditHistoryAsync(_otherMerchant)).ContactId);

        // a change ten days old lies outside the last minute, inside its own day
        await _db.GetQuery<PermissionAuditLog>().InsertOneAsync(new PermissionAuditLog { ContactId = _alice, MerchantId = _merchant, Action = PermissionAuditAction.RoleChanged, CreatedOnUtc = DateTime.UtcNow.AddDays(-10) });
        // The window from start to end holds alice's three entries and bob's one, four in all; the
        // entry backdated ten days falls outside it.
        var end = DateTime.UtcNow.AddSeconds(1);
        Assert.Equal(4, (await audit.GetRecentChangesAsync(start, end)).Count);
        // Filtering by contact drops bob's entry, leaving 3.
        Assert.Equal(3, (await audit.GetRecentChangesAsync(start, end, contactId: _alice)).Count);
        Assert.Equal([_bob], (await audit.GetRecentChangesAsync(start, end, merchantId: _otherMerchant)).Select(l => l.ContactId));
        // Newest first across the window the order is bob's grant, alice's reset, her revoke, her
        // grant; skipping 1 and taking 1 yields the reset.
        Assert.Equal([PermissionAuditAction.PermissionsReset], (await audit.GetRecentChangesAsync(start, end, limit: 1, skip: 1)).Select(l => l.Action));
        // A window from eleven to nine days before start holds only the backdated entry.
        Assert.Equal([PermissionAuditAction.RoleChanged], (await audit.GetRecentChangesAsync(start.AddDays(-11), start.AddDays(-9))).Select(l => l.Action));
        // Per-contact history has no date filter, so the backdated entry makes it 4.
        Assert.Equal(4, (await audit.GetAuditHistoryAsync(_alice)).Count);
    }

    [Fact]
    public async Task CatalogueIsListedCreatedUpdatedAndSoftDeletedWithinItsProtections()
    {
        // The bootstrap seeds 33 permissions.
        Assert.Equal(33, (await Permissions.GetAllPermissionsAsync()).Count);
        Assert.Equal(["finance:edit", "finance:view", "transactions:view"], CodesOf(await Permissions.GetPermissionsByCategoryAsync("Finance")));

        // A new permission comes back active, and is listed by the module it was created with.
        var reports = await Permissions.CreatePermissionAsync(new Permission { Code = "reports:view", DisplayName = "Reports", Category = "Finance", Module = "reports" });
        Assert.True(reports.IsActive);
        Assert.Equal(["reports:view"], CodesOf(await Permissions.GetPermissionsByModuleAsync("reports")));
        // A second permission with an existing code is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Permissions.CreatePermissionAsync(new Permission { Code = "reports:view" }));

        reports.Code = "reports:read";
        reports.DisplayName = "Read reports";
        await Permissions.UpdatePermissionAsync(reports);
        // The update changes both code and display name, as the re-read shows.
        Assert.Equal(("reports:read", "Read reports"), ((await Permissions.GetPermissionByIdAsync(reports.Id)).Code, (await Permissions.GetPermissionByIdAsync(reports.Id)).DisplayName));
        reports.Code = "finance:view";
        // Renaming to a code another permission already holds is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Permissions.UpdatePermissionAsync(reports)); // taken
        var manageRoles = (await Permissions.GetPermissionsByCategoryAsync("System Administration")).Single(p => p.Code == "admin:manage_roles");
        manageRoles.Code = "admin:roles";
        // The code of admin:manage_roles cannot be changed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Permissions.UpdatePermissionAsync(manageRoles)); // code-protected

        // Deletion is soft: the record remains readable but inactive. GetAllPermissionsAsync
        // counts only active ones, so 34 stored records still list as 33.
        Assert.True(await Permissions.DeletePermissionAsync(reports.Id));
        Assert.False((await Permissions.GetPermissionByIdAsync(reports.Id)).IsActive);
        Assert.Equal(33, (await Permissions.GetAllPermissionsAsync()).Count);
        // An unknown id yields false instead of an exception.
        Assert.False(await Permissions.DeletePermissionAsync(DbObjectId.NewId()));
        // refused for a system-level permission even without the IsSystemProtected flag (M3)
        var audits = await Permissions.CreatePermissionAsync(new Permission { Code = "system:audit", ProtectionLevel = PermissionProtectionLevel.System });
        // Deleting a permission created with System protection level is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Permissions.DeletePermissionAsync(audits.Id));
        // The seeded system:bootstrap permission cannot be deleted either.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await Permissions.DeletePermissionAsync((await Ids("system:bootstrap"))[0]));
        // A refused delete leaves the permission active.
        Assert.True((await Permissions.GetPermissionByIdAsync(audits.Id)).IsActive);
    }

    [Fact]
    public async Task RoleTemplatesAreCreatedUpdatedDuplicatedAndSoftDeleted()
    {
        // The bootstrap creates templates for exactly these three roles, returned in this order.
        Assert.Equal([PlatformRole.CustomerContact, PlatformRole.MerchantOwner, PlatformRole.SuperAdmin], (await Templates.GetAllRoleTemplatesAsync()).Select(t => t.Role));

        // Without a description one is generated from the role name, and createdBy is stored as
        // ModifiedBy.
        var sales = await Templates.CreateRoleTemplateAsync(PlatformRole.SalesAdmin, await Ids("orders:view", "orders:edit"), createdBy: _admin);
        Assert.Equal(("Permissions for SalesAdmin role", (DbObjectId?)_admin), (sales.Description, sales.ModifiedBy));
        // A role can hold only one template; a second create for SalesAdmin is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await Templates.CreateRoleTemplateAsync(PlatformRole.SalesAdmin, await Ids("orders:view")));
        // An id that matches no permission is refused, and no template is stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Templates.CreateRoleTemplateAsync(PlatformRole.FinanceAdmin, [DbObjectId.NewId()]));
        Assert.Null(await Templates.GetRoleTemplateAsync(PlatformRole.FinanceAdmin));

        // Update replaces the whole list, keeping the order given.
        await Templates.UpdateRoleTemplateAsync(PlatformRole.SalesAdmin, await Ids("orders:view", "orders:edit", "orders:refund"), _admin);
        Assert.Equal(await Ids("orders:view", "orders:edit", "orders:refund"), (await Templates.GetRoleTemplateAsync(PlatformRole.SalesAdmin)).PermissionIds);
        // Updating a role with no template is refused; UpdateRolePermissionsAsync below creates
        // one instead.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Templates.UpdateRoleTemplateAsync(PlatformRole.Support, []));

        // Duplicating copies the permission ids, writes a description naming the source role and
        // stores createdBy as ModifiedBy.
        var copy = await Templates.DuplicateRoleTemplateAsync(PlatformRole.SalesAdmin, PlatformRole.SalesOperator, createdBy: _admin);
        Assert.Equal(await Ids("orders:view", "orders:edit", "orders:refund"), copy.PermissionIds);
        Assert.Equal(("Duplicated from SalesAdmin", (DbObjectId?)_admin), (copy.Description, copy.ModifiedBy));
        // Duplicating onto a role that already has a template is refused, as is duplicating from a
        // role with none.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Templates.DuplicateRoleTemplateAsync(PlatformRole.SalesAdmin, PlatformRole.MerchantOwner));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Templates.DuplicateRoleTemplateAsync(PlatformRole.Support, PlatformRole.Admin));

        // After deletion the template reads as null and a second delete returns false. A role
        // without a template gives alice nothing, since she has no grants.
        Assert.True(await Templates.DeleteRoleTemplateAsync(PlatformRole.SalesOperator, _admin));
        Assert.Null(await Templates.GetRoleTemplateAsync(PlatformRole.SalesOperator));
        Assert.False(await Templates.DeleteRoleTemplateAsync(PlatformRole.SalesOperator));
        Assert.Empty(await Codes(_alice, PlatformRole.SalesOperator));
        // The three seeded templates plus SalesAdmin make 4; the deleted SalesOperator is not
        // counted.
        Assert.Equal(4, (await Templates.GetAllRoleTemplatesAsync()).Count);

        // the permission service's own writer upserts: a role without a template gets one
        await Permissions.UpdateRolePermissionsAsync(PlatformRole.Support, await Ids("customers:view"), _admin);
        // The first call created a template for Support.
        Assert.Equal(["customers:view"], await Codes(_alice, PlatformRole.Support));
        await Permissions.UpdateRolePermissionsAsync(PlatformRole.Support, await Ids("customers:view", "orders:view"), _admin);
        // The second call replaced the list rather than adding to it, keeping the given order.
        Assert.Equal(await Ids("customers:view", "orders:view"), (await Templates.GetRoleTemplateAsync(PlatformRole.Support)).PermissionIds);
    }

    [Fact]
    public async Task PermissionGroupsAreReadThroughTheCacheAndWritesEvictIt()
    {
        var groups = Get<PermissionGroupService>();
        // The bootstrap seeds 11 groups, all active.
        Assert.Equal(11, (await groups.GetAllActiveAsync()).Count);
        Assert.Equal(await Ids("finance:view", "finance:edit", "transactions:view"), (await groups.GetByCodeAsync("finance"))!.PermissionIds);
        // The miss is cached here, so finding the group after CreateAsync shows that creation
        // evicts the cached miss.
        Assert.Null(await groups.GetByCodeAsync("reports")); // cached as missing

        var reports = (await groups.CreateAsync(new PermissionGroup { Name = "Reports", Code = "reports", IsActive = true, PermissionIds = await Ids("finance:view") }))!;
        // The new group raises the active count from 11 to 12.
        Assert.Equal(12, (await groups.GetAllActiveAsync()).Count);
        Assert.Equal(reports.Id, (await groups.GetByCodeAsync("reports"))!.Id);
        Assert.Equal("Reports", (await groups.GetByIdAsync(reports.Id))!.Name);

        reports.Name = "Reporting";
        reports.Code = "reporting";
        // The rename evicts both the old and the new code: the old code now gives null and the new
        // one gives the renamed group.
        Assert.NotNull(await groups.UpdateAsync(reports));
        Assert.Equal("Reporting", (await groups.GetByIdAsync(reports.Id))!.Name);
        Assert.Null(await groups.GetByCodeAsync("reports"));
        Assert.Equal("Reporting", (await groups.GetByCodeAsync("reporting"))!.Name);
        // Updating an id that does not exist returns null.
        Assert.Null(await groups.UpdateAsync(new PermissionGroup { Id = DbObjectId.NewId(), Code = "ghost" }));

        // Deletion is soft: the active count drops back to 11, but the group is still readable by
        // id and code, marked inactive. A second delete returns false.
        Assert.True(await groups.DeleteAsync(reports.Id));
        Assert.Equal(11, (await groups.GetAllActiveAsync()).Count);
        Assert.False((await groups.GetByIdAsync(reports.Id))!.IsActive);
        Assert.False((await groups.GetByCodeAsync("reporting"))!.IsActive);
        Assert.False(await groups.DeleteAsync(reports.Id));
    }

    [Fact]
    public async Task StaffImpersonationIsGrantedCheckedWithinLevelAndWindowRevokedAndListed()
    {
        var staff = Get<StaffImpersonationPermissionService>();
        DbObjectId s1 = DbObjectId.NewId(), s2 = DbObjectId.NewId(), s3 = DbObjectId.NewId(), m3 = DbObjectId.NewId();
        // Captured once so every validity window below is measured from the same instant.
        var now = DateTime.UtcNow;

        // A Full grant valid from an hour ago to an hour ahead, so it is in force now.
        var full = await staff.GrantPermissionAsync(s1, _merchant, StaffImpersonationAccessLevel.Full, _admin, "ticket 42", now.AddHours(-1), now.AddHours(1));
        Assert.Equal((StaffImpersonationAccessLevel.Full, (DbObjectId?)_admin, "ticket 42", true), (full.AccessLevel, full.GrantedByContactId, full.Reason, full.IsActive));
        Assert.Equal(full.Id, (await staff.CheckImpersonationPermissionAsync(s1, _merchant))!.Id);
        // Checks are per staff member and merchant pair; s1 has nothing yet for the other
        // merchant.
        Assert.Null(await staff.CheckImpersonationPermissionAsync(s1, _otherMerchant));
        var later = await staff.GrantPermissionAsync(s1, _otherMerchant, StaffImpersonationAccessLevel.ReadOnly, validFromUtc: now.AddDays(1));
        // A grant that starts tomorrow is not returned yet.
        Assert.Null(await staff.CheckImpersonationPermissionAsync(s1, _otherMerchant)); // not yet
        await staff.GrantPermissionAsync(s1, m3, StaffImpersonationAccessLevel.Full, validUntilUtc: now.AddMinutes(-1));
        // A grant whose window ended a minute ago is not returned.
        Assert.Null(await staff.CheckImpersonationPermissionAsync(s1, m3)); // over
        await staff.GrantPermissionAsync(s3, _merchant, StaffImpersonationAccessLevel.None);
        Assert.Equal(StaffImpersonationAccessLevel.None, (await staff.CheckImpersonationPermissionAsync(s3, _merchant))!.AccessLevel);
        // A check still returns a grant at level None, but HasAnyImpersonationPermissionsAsync
        // does not count it.
        Assert.False(await staff.HasAnyImpersonationPermissionsAsync(s3));

        // One staff member times two merchants makes two records, in merchant order.
        var bulk = await staff.BulkGrantPermissionsAsync([s2], [_merchant, m3], StaffImpersonationAccessLevel.ReadOnly, _admin, "audit");
        Assert.Equal([_merchant, m3], bulk.Select(p => p.TargetMerchantId));
        Assert.True(await staff.HasAnyImpersonationPermissionsAsync(s2));
        // The merchant has grants for s1, s2 and s3.
        Assert.Equal([s1, s2, s3], (await staff.GetMerchantPermissionsAsync(_merchant)).Select(p => p.StaffContactId).Order());
        // s1 holds three grants, but only the one in force right now is listed.
        Assert.Equal([_merchant], (await staff.GetStaffPermissionsAsync(s1)).Select(p => p.TargetMerchantId));

        // Revoking returns true once; a second revoke of the same pair finds nothing active and
        // returns false.
        Assert.True(await staff.RevokePermissionAsync(s1, _merchant));
        Assert.False(await staff.RevokePermissionAsync(s1, _merchant));
        Assert.Null(await staff.CheckImpersonationPermissionAsync(s1, _merchant));
        // s1's other two grants lie outside their windows, so nothing remains in force.
        Assert.False(await staff.HasAnyImpersonationPermissionsAsync(s1));
        // Filtering by staff includes the revoked grant, making 3; filtering on inactive returns
        // just that one.
        Assert.Equal(3, (await staff.GetAllPermissionsWithFilteringAsync(staffContactId: s1)).Count);
        Assert.Equal(full.Id, Assert.Single(await staff.GetAllPermissionsWithFilteringAsync(staffContactId: s1, isActive: false)).Id);
        // ReadOnly grants: s1's future grant for the other merchant plus s2's two bulk grants, 3
        // in all.
        Assert.Equal(3, (await staff.GetAllPermissionsWithFilteringAsync(accessLevel: StaffImpersonationAccessLevel.ReadOnly)).Count);

        // editing the window brings the later grant into force; a new grant of a pair rewrites its one record
        await staff.UpdatePermissionAsync(later.Id, validFromUtc: now.AddMinutes(-1), reason: "now");
        // The update moved only the window and the reason; the access level stays ReadOnly.
        Assert.Equal((StaffImpersonationAccessLevel.ReadOnly, "now"), ((await staff.GetPermissionByIdAsync(later.Id)).AccessLevel, (await staff.GetPermissionByIdAsync(later.Id)).Reason));
        // With its start moved a minute back, the later grant is now in force.
        Assert.Equal(later.Id, (await staff.CheckImpersonationPermissionAsync(s1, _otherMerchant))!.Id);
        // A new grant for a pair that already has a record reuses that record's id, reactivating
        // it at the new level, so s1 still has 3 records.
        var again = await staff.GrantPermissionAsync(s1, _merchant, StaffImpersonationAccessLevel.ReadOnly);
        Assert.Equal((full.Id, StaffImpersonationAccessLevel.ReadOnly), (again.Id, (await staff.CheckImpersonationPermissionAsync(s1, _merchant))!.AccessLevel));
        Assert.Equal(3, (await staff.GetAllPermissionsWithFilteringAsync(staffContactId: s1)).Count);
    }

    [Fact]
    public async Task BootstrapSeedsTheCatalogueOnceAndKeepsStoredRecordsUnlessTold()
    {
        // The first run in InitializeAsync created 33 permissions, 11 groups and 3 role templates.
        Assert.Equal((true, 33, 11, 3), (_firstRun.Success, _firstRun.PermissionsCreated, _firstRun.GroupsCreated, _firstRun.RoleTemplatesCreated));
        // CountAsync returns long, hence the long literals.
        Assert.Equal((33L, 11L, 3L), (await _db.GetQuery<Permission>().CountAsync(), await _db.GetQuery<PermissionGroup>().CountAsync(), await _db.GetQuery<RolePermissionTemplate>().CountAsync()));
        // The SuperAdmin template holds the whole catalogue, 33 ids.
        Assert.Equal(33, (await Templates.GetRoleTemplateAsync(PlatformRole.SuperAdmin)).PermissionIds.Count);
        Assert.Equal(29, (await Templates.GetRoleTemplateAsync(PlatformRole.MerchantOwner)).PermissionIds.Count); // all but admin:* and system:*
        Assert.Equal(["dashboard:view", "orders:view", "profile:edit", "profile:view"], await Codes(_alice, PlatformRole.Customer));
        // The marketing module holds the four marketing codes.
        Assert.Equal(["marketing:create", "marketing:delete", "marketing:edit", "marketing:view"], CodesOf(await Permissions.GetPermissionsByModuleAsync("marketing")));
        Assert.Equal(["Customers", "Dashboard", "Finance", "Inventory", "Marketing", "Orders", "Products", "Profile", "Settings", "System Administration", "User Management"],
            (await _db.GetQuery<PermissionGroup>().ToListAsync()).Select(g => g.Name).Order());

        // an administrator's change to a template survives a second run, which adds nothing
        var ownerIds = (await Templates.GetRoleTemplateAsync(PlatformRole.MerchantOwner)).PermissionIds;
        // Dropping finance:edit leaves the MerchantOwner template with 29 − 1 = 28 ids.
        await Templates.UpdateRoleTemplateAsync(PlatformRole.MerchantOwner, ownerIds.Except(await Ids("finance:edit")).ToList());
        // Sorted ids are kept so later runs can be shown to keep the same stored permission
        // records.
        var permissionIds = (await _db.GetQuery<Permission>().ToListAsync()).Select(p => p.Id).Order().ToList();
        var second = await Get<PermissionBootstrapService>().BootstrapPermissionsAsync();
        // The second run reports the same counts as the first, yet the stored totals and ids below
        // do not change.
        Assert.Equal((true, 33, 11, 3), (second.Success, second.PermissionsCreated, second.GroupsCreated, second.RoleTemplatesCreated));
        Assert.Equal((33L, 11L, 3L), (await _db.GetQuery<Permission>().CountAsync(), await _db.GetQuery<PermissionGroup>().CountAsync(), await _db.GetQuery<RolePermissionTemplate>().CountAsync()));
        Assert.Equal(permissionIds, (await _db.GetQuery<Permission>().ToListAsync()).Select(p => p.Id).Order());
        // Without overwrite, the edited template keeps its 28 ids.
        Assert.Equal(28, (await Templates.GetRoleTemplateAsync(PlatformRole.MerchantOwner)).PermissionIds.Count);

        // With overwriteExisting the template returns to its seeded 29 ids, while counts and
        // permission ids stay the same.
        var overwrite = await Get<PermissionBootstrapService>().BootstrapPermissionsAsync(overwriteExisting: true);
        Assert.True(overwrite.Success);
        Assert.Equal(29, (await Templates.GetRoleTemplateAsync(PlatformRole.MerchantOwner)).PermissionIds.Count);
        Assert.Equal((33L, 11L, 3L), (await _db.GetQuery<Permission>().CountAsync(), await _db.GetQuery<PermissionGroup>().CountAsync(), await _db.GetQuery<RolePermissionTemplate>().CountAsync()));
        Assert.Equal(permissionIds, (await _db.GetQuery<Permission>().ToListAsync()).Select(p => p.Id).Order());
    }

    [Fact]
    public async Task TheStartSeedsTheCatalogueAndTheTierProducts()
    {
        // Drops the catalogue and the products so the startup seeding has to recreate both.
        foreach (var type in new[] { typeof(Permission), typeof(PermissionGroup), typeof(RolePermissionTemplate), typeof(Product) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));

        // Runs the host's startup seeding against the test host's services.
        await TorroZo.Host.TorroZoStartup.SeedAsync(_app.Services);

        Assert.Equal(["dashboard:view", "orders:view", "profile:edit", "profile:view"], await Codes(_alice, PlatformRole.Customer));
        // The subscription product for the Starter tier exists after seeding.
        Assert.NotNull(await Get<TorroZoSubscriptionBootstrapService>().GetSubscriptionProductForTierAsync(MerchantTier.Starter));
    }

    // ---------- rules ----------

    [Fact]
    public async Task RevokeBeatsRoleAndGrantGrantAndRevokeUndoEachOtherAndInactivePermissionsDropOut()
    {
        // finance:view is not in the Customer role, yet revoking it is still recorded.
        await Permissions.RevokePermissionsFromUserAsync(_alice, await Ids("dashboard:view", "finance:view"));
        // The grant takes finance:view out of the revoked list, and orders:view is stored as
        // granted even though the role already holds it.
        await Permissions.GrantPermissionsToUserAsync(_alice, await Ids("finance:view", "orders:view")); // orders:view is the role's already
        // Role minus dashboard:view, plus finance:view: four codes.
        Assert.Equal(["finance:view", "orders:view", "profile:edit", "profile:view"], await Codes(_alice, PlatformRole.Customer));
        var credentials = await _db.GetQuery<AuthCredentials>().Where(c => c.ContactId == _alice).FirstOrDefaultAsync();
        Assert.Equal(await Ids("finance:view", "orders:view"), credentials!.GrantedPermissionIds);
        Assert.Equal(await Ids("dashboard:view"), credentials.RevokedPermissionIds);
        // Revoking a granted code takes it out of the effective set, leaving three codes.
        await Permissions.RevokePermissionsFromUserAsync(_alice, await Ids("finance:view"));
        Assert.Equal(["orders:view", "profile:edit", "profile:view"], await Codes(_alice, PlatformRole.Customer));

        // a soft-deleted permission no longer counts, granted or from the role (bob is read for the first time)
        await Permissions.GrantPermissionsToUserAsync(_bob, await Ids("products:view"));
        var bonus = await Permissions.CreatePermissionAsync(new Permission { Code = "bonus:view" });
        await Permissions.GrantPermissionsToUserAsync(_bob, [bonus.Id]);
        await Permissions.DeletePermissionAsync(bonus.Id);
        await Permissions.DeletePermissionAsync((await Ids("profile:edit"))[0]);
        Assert.Equal(["dashboard:view", "orders:view", "products:view", "profile:view"], await Codes(_bob, PlatformRole.Customer));
    }

    [Fact]
    public async Task WildcardPermissionPassesEveryCheck()
    {
        // A permission coded "*" is created like any other.
        var all = await Permissions.CreatePermissionAsync(new Permission { Code = "*", DisplayName = "Everything" });
        await Permissions.GrantPermissionsToUserAsync(_bob, [all.Id]);

        // Once granted, "*" passes single, all and any checks, even for codes that match no stored
        // permission.
        Assert.True(await Permissions.UserHasPermissionAsync(_bob, PlatformRole.Customer, "finance:edit"));
        Assert.True(await Permissions.UserHasAllPermissionsAsync(_bob, PlatformRole.Customer, ["finance:edit", "anything:else"]));
        Assert.True(await Permissions.UserHasAnyPermissionAsync(_bob, PlatformRole.Customer, ["anything:else"]));
        // alice has no wildcard, so her result is unchanged.
        Assert.False(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.Customer, "finance:edit"));
    }

    [Fact]
    public async Task ARoleChangeWithinTheCacheWindowDoesNotCarryTheOtherRolesPermissions()
    {
        // The answer is given for MerchantOwner first, so the Customer checks run while that
        // answer may still be cached.
        Assert.True(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.MerchantOwner, "finance:view"));

        // Results are kept apart per role, so alice as Customer does not inherit MerchantOwner's
        // finance:view.
        Assert.False(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.Customer, "finance:view"));
        Assert.Equal(["dashboard:view", "orders:view", "profile:edit", "profile:view"], await Codes(_alice, PlatformRole.Customer));
        // The test expects Owner to yield 29 effective permissions, the same number as the
        // MerchantOwner template.
        Assert.Equal(29, (await Permissions.GetUserEffectivePermissionsAsync(_alice, PlatformRole.Owner)).Count);

        // a per-user change reaches every role's cached answer at once
        await Permissions.RevokePermissionsFromUserAsync(_alice, await Ids("dashboard:view"));
        // The revoke removes dashboard:view from both roles' answers at once.
        Assert.False(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.MerchantOwner, "dashboard:view"));
        Assert.False(await Permissions.UserHasPermissionAsync(_alice, PlatformRole.Customer, "dashboard:view"));
    }

    [Fact]
    public async Task GlobalAdminTemplateCannotBeDeletedNorLoseAnAssignmentProtectedPermission()
    {
        // The GlobalAdmin template holds the whole catalogue of 33 ids.
        var adminIds = (await Templates.GetRoleTemplateAsync(PlatformRole.GlobalAdmin)).PermissionIds;
        var withoutRoles = adminIds.Except(await Ids("admin:manage_roles")).ToList();

        // Neither the GlobalAdmin nor the SuperAdmin template can be deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Templates.DeleteRoleTemplateAsync(PlatformRole.GlobalAdmin));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Templates.DeleteRoleTemplateAsync(PlatformRole.SuperAdmin));
        // Dropping admin:manage_roles is refused, and the error names that code.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Templates.UpdateRoleTemplateAsync(PlatformRole.GlobalAdmin, withoutRoles));
        Assert.Contains("admin:manage_roles", error.Message);
        // The permission service's own template writer refuses the same removal.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Permissions.UpdateRolePermissionsAsync(PlatformRole.SuperAdmin, withoutRoles));
        // The refused updates leave all 33 ids in place.
        Assert.Equal(33, (await Templates.GetRoleTemplateAsync(PlatformRole.GlobalAdmin)).PermissionIds.Count);

        // dropping an unprotected permission is allowed
        await Templates.UpdateRoleTemplateAsync(PlatformRole.GlobalAdmin, adminIds.Except(await Ids("profile:edit")).ToList());
        // Removing profile:edit, which is not protected, is accepted: 33 − 1 = 32.
        Assert.Equal(32, (await Templates.GetRoleTemplateAsync(PlatformRole.GlobalAdmin)).PermissionIds.Count);
    }
}
