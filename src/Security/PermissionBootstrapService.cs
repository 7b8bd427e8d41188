/*
 * Seeds the permission catalogue, one group per permission category and three role templates, in a
 * fixed order, and reports the outcome in a PermissionBootstrapResult instead of throwing.
 * BootstrapPermissionsAsync builds 33 permission definitions in memory and upserts each one. It
 * then passes the records the repository returned to the grouping and template steps, so those
 * steps work with stored Ids rather than the unsaved definitions. The same overwriteExisting flag
 * reaches every repository upsert. The order is fixed: permissions first, then groups and
 * templates, because both later steps store permission Ids produced by the first.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Global;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Common.Interfaces;
using TorroZo.Data.Repositories.Security;


namespace TorroZo.Services.Security;

/// <summary>
/// Keeps no state of its own beyond the injected repositories and does no existence check itself.
/// Whether a rerun creates new rows or matches existing ones is decided inside UpsertByCodeAsync
/// and UpsertByRoleAsync, which receive overwriteExisting unchanged.
/// </summary>
public class PermissionBootstrapService : IOEliteService
{
	/// <summary>
	/// Exposes the injected OeCore. Every log call in this class goes through this property rather
	/// than the field.
	/// </summary>
	public OeCore OeCore => oeCore;
    private readonly OeCore oeCore;
    /// <summary>
    /// Written to in step 2, once per definition, keyed by the definition's Code.
    /// </summary>
    private readonly PermissionRepository permissionRepo;
    /// <summary>
    /// Written to in step 3, once per distinct Category in the definition table.
    /// </summary>
    private readonly PermissionGroupRepository permissionGroupRepo;
    /// <summary>
    /// Written to in step 4, once for each of the three PlatformRole values seeded.
    /// </summary>
    private readonly RolePermissionTemplateRepository roleTemplateRepo;


    /// <summary>
    /// Stores the four dependencies as given, with no null checks. A missing repository therefore
    /// only shows up when its step runs. The resulting exception is then caught in
    /// BootstrapPermissionsAsync and reported as a failed result rather than thrown.
    /// </summary>
    public PermissionBootstrapService(
        OeCore oeCore,
        PermissionRepository permissionRepo,
        PermissionGroupRepository permissionGroupRepo,
        RolePermissionTemplateRepository roleTemplateRepo)
    {
        this.oeCore = oeCore;
        this.permissionRepo = permissionRepo;
        this.permissionGroupRepo = permissionGroupRepo;
        this.roleTemplateRepo = roleTemplateRepo;
    }

    /// <summary>
    /// Bootstrap permissions and seed database; records already stored are left as they are unless overwriteExisting
    /// </summary>
    public async Task<PermissionBootstrapResult> BootstrapPermissionsAsync(bool overwriteExisting = false)
    {
        // The START banner is always logged, but the COMPLETE banner is logged only on success. A
        // START with no COMPLETE after it marks a failed run, next to the error logged in the
        // catch block.
        OeCore.LogInformation("==================== PERMISSION BOOTSTRAP START ====================");

        // Starts with Success false and all counts zero. If a step fails, the counts set by steps
        // that had already finished stay in the returned result.
        var result = new PermissionBootstrapResult();

        // A single catch covers all four steps, with no per-item recovery. One failing upsert
        // stops the remaining permissions, groups and templates. Rows already written by earlier
        // upserts are not undone here.
        try
        {
            // Step 1: Define permissions manually
            OeCore.LogInformation("Step 1: Loading manual permission definitions...");
            // Rebuilt on every call from the fixed table: 33 definitions in 11 categories.
            var discoveredPermissions = GetManualPermissionDefinitions();
            OeCore.LogInformation($"Loaded {discoveredPermissions.Count} manual permissions");

            // Step 2: Upsert permissions to database
            OeCore.LogInformation("Step 2: Upserting permissions to database...");
            // Collects what the repository returns, not the definitions themselves. The later
            // steps read p.Id, and the definitions built in GetManualPermissionDefinitions never
            // set an Id.
            var createdPermissions = new List<Permission>();
            // Upserts run one at a time, in table order, so the admin and system permissions are
            // written first and the profile permissions last.
            foreach (var perm in discoveredPermissions)
            {
                // overwriteExisting is forwarded unchanged. With false, the method's own summary
                // says stored records are left as they are.
                var created = await permissionRepo.UpsertByCodeAsync(perm, overwriteExisting);
                // Whatever the upsert returns is added for every definition, so this list always
                // has one entry per definition, in table order.
                createdPermissions.Add(created);
            }
            // Counts upsert calls, not newly inserted rows. Against an already seeded database
            // with overwriteExisting false, it still reports 33.
            result.PermissionsCreated = createdPermissions.Count;
            OeCore.LogInformation($"Upserted {result.PermissionsCreated} permissions");

            // Step 3: Create permission groups
            OeCore.LogInformation("Step 3: Creating permission groups...");
            // Grouping uses the upserted records, so each group's PermissionIds hold the Ids the
            // repository returned.
            var groups = await OrganizeIntoGroupsAsync(createdPermissions, overwriteExisting);
            // With the current table this is 11. Like the permission count, it counts upserted
            // groups whether or not any were new.
            result.GroupsCreated = groups.Count;
            OeCore.LogInformation($"Created {result.GroupsCreated} permission groups");

            // Step 4: Seed role templates
            OeCore.LogInformation("Step 4: Seeding role templates...");
            // Receives the same upserted list. SeedRoleTemplatesAsync picks each role's subset
            // from it by Code.
            await SeedRoleTemplatesAsync(createdPermissions, overwriteExisting);
            // A fixed number matching the three UpsertByRoleAsync calls in SeedRoleTemplatesAsync.
            // It is not read back from the repository, so adding or removing a template there
            // means changing this number too.
            result.RoleTemplatesCreated = 3; // SuperAdmin, MerchantOwner, Customer
            OeCore.LogInformation($"Seeded {result.RoleTemplatesCreated} role templates");

            // Set only after all four steps have returned without throwing.
            result.Success = true;
            OeCore.LogInformation("==================== PERMISSION BOOTSTRAP COMPLETE ====================");
        }
        catch (Exception ex)
        {
            result.Success = false;
            // Only the message goes into the result. The full exception, including its stack
            // trace, is passed to LogError on the next line.
            result.Error = ex.Message;
            OeCore.LogError($"Permission bootstrap failed: {ex.Message}", ex);
        }

        // Returned on both paths. Callers must check Success, because failures never propagate as
        // exceptions from this method.
        return result;
    }

    /// <summary>
    /// Get manual permission definitions for core system permissions
    /// </summary>
    private List<Permission> GetManualPermissionDefinitions()
    {
        // Each entry's i18n_key is "permissions." followed by its Code with the colon turned into
        // a dot, and i18n_description_key adds ".description". For example, "orders:refund" gives
        // "permissions.orders.refund" and "permissions.orders.refund.description". routePattern
        // appears only on the first entry of a category, and System Administration and Profile
        // have none. Table order matters beyond display. The position of a category's first entry
        // sets that group's SortOrder. That entry's icon also becomes the group icon.
        var permissions = new List<Permission>
        {
            // ==================== ADMIN PERMISSIONS ====================
            new Permission
            {
                // The four entries with the System level all set IsSystemProtected and
                // IsAssignmentProtected. Only admin:manage_permissions and admin:manage_roles also
                // set IsCodeProtected. Their "admin:" and "system:" Code prefixes are what
                // SeedRoleTemplatesAsync uses to keep them out of the MerchantOwner template, so
                // renaming one of these codes changes which roles receive it. All later entries
                // are Public. Their SortOrder runs in blocks of 100 per category (Dashboard 100,
                // Products 200, up to Profile 1000), with steps of 10 inside a block.
                Code = "admin:manage_permissions",
                DisplayName = "Manage Permissions",
                Description = "Create, update, and delete permission definitions",
                Category = "System Administration",
                Module = "admin",
				ProtectionLevel = PermissionProtectionLevel.System,
				IsSystemProtected = true,
				IsCodeProtected = true,
                IsAssignmentProtected = true,
                Metadata = new() { ["icon"] = "shield", ["i18n_key"] = "permissions.admin.manage_permissions", ["i18n_description_key"] = "permissions.admin.manage_permissions.description" },
                SortOrder = 10
            },
            new Permission
            {
                Code = "admin:manage_roles",
                DisplayName = "Manage Roles",
                Description = "Configure role permission templates",
                Category = "System Administration",
                Module = "admin",
				ProtectionLevel = PermissionProtectionLevel.System,
				IsSystemProtected = true,
				IsCodeProtected = true,
				IsAssignmentProtected = true,
                Metadata = new() { ["icon"] = "user-shield", ["i18n_key"] = "permissions.admin.manage_roles", ["i18n_description_key"] = "permissions.admin.manage_roles.description" },
                SortOrder = 20
            },
            new Permission
            {
                Code = "admin:view_all",
                DisplayName = "View All Data",
                Description = "Bypass tenant restrictions and view all system data",
                Category = "System Administration",
                Module = "admin",
				ProtectionLevel = PermissionProtectionLevel.System,
                IsSystemProtected = true,
                IsAssignmentProtected = true,
                Metadata = new() { ["icon"] = "eye", ["i18n_key"] = "permissions.admin.view_all", ["i18n_description_key"] = "permissions.admin.view_all.description" },
                SortOrder = 30
            },
            new Permission
            {
                Code = "system:bootstrap",
                DisplayName = "Bootstrap System",
                Description = "Re-run permission bootstrap and seeding",
                Category = "System Administration",
                Module = "admin",
                ProtectionLevel = PermissionProtectionLevel.System,
                IsSystemProtected = true,
                IsAssignmentProtected = true,
                Metadata = new() { ["icon"] = "refresh-cw", ["i18n_key"] = "permissions.system.bootstrap", ["i18n_description_key"] = "permissions.system.bootstrap.description" },
                SortOrder = 40
            },

			// ==================== DASHBOARD PERMISSIONS ====================
			new Permission
            {
                Code = "dashboard:view",
                DisplayName = "View Dashboard",
                Description = "Access main dashboard and analytics",
                Category = "Dashboard",
                Module = "core",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/dashboards/**", ["icon"] = "dashboard", ["i18n_key"] = "permissions.dashboard.view", ["i18n_description_key"] = "permissions.dashboard.view.description" },
                SortOrder = 100
            },
            new Permission
            {
                Code = "dashboard:edit",
                DisplayName = "Edit Dashboard",
                Description = "Customize dashboard widgets and layouts",
                Category = "Dashboard",
                Module = "core",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "edit", ["i18n_key"] = "permissions.dashboard.edit", ["i18n_description_key"] = "permissions.dashboard.edit.description" },
                SortOrder = 110
            },

            // Products
            new Permission
            {
                Code = "products:view",
                DisplayName = "View Products",
                Description = "View product catalog and details",
                Category = "Products",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/apps/ecommerce/products/**", ["icon"] = "package", ["i18n_key"] = "permissions.products.view", ["i18n_description_key"] = "permissions.products.view.description" },
                SortOrder = 200
            },
            new Permission
            {
                Code = "products:create",
                DisplayName = "Create Products",
                Description = "Add new products to catalog",
                Category = "Products",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "plus-circle", ["i18n_key"] = "permissions.products.create", ["i18n_description_key"] = "permissions.products.create.description" },
                SortOrder = 210
            },
            new Permission
            {
                Code = "products:edit",
                DisplayName = "Edit Products",
                Description = "Modify existing product information",
                Category = "Products",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "edit", ["i18n_key"] = "permissions.products.edit", ["i18n_description_key"] = "permissions.products.edit.description" },
                SortOrder = 220
            },
            new Permission
            {
                Code = "products:delete",
                DisplayName = "Delete Products",
                Description = "Remove products from catalog",
                Category = "Products",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "trash", ["i18n_key"] = "permissions.products.delete", ["i18n_description_key"] = "permissions.products.delete.description" },
                SortOrder = 230
            },

            // Inventory
            new Permission
            {
                Code = "inventory:manage",
                DisplayName = "Manage Inventory",
                Description = "Manage stock levels and inventory operations",
                Category = "Inventory",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/inventory/**", ["icon"] = "warehouse", ["i18n_key"] = "permissions.inventory.manage", ["i18n_description_key"] = "permissions.inventory.manage.description" },
                SortOrder = 300
            },

            // Customers
            new Permission
            {
                Code = "customers:view",
                DisplayName = "View Customers",
                Description = "View customer list and details",
                Category = "Customers",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/apps/ecommerce/customers/**", ["icon"] = "users", ["i18n_key"] = "permissions.customers.view", ["i18n_description_key"] = "permissions.customers.view.description" },
                SortOrder = 400
            },
            new Permission
            {
                Code = "customers:create",
                DisplayName = "Create Customers",
                Description = "Add new customers",
                Category = "Customers",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "user-plus", ["i18n_key"] = "permissions.customers.create", ["i18n_description_key"] = "permissions.customers.create.description" },
                SortOrder = 410
            },
            new Permission
            {
                Code = "customers:edit",
                DisplayName = "Edit Customers",
                Description = "Modify customer information",
                Category = "Customers",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "user-edit", ["i18n_key"] = "permissions.customers.edit", ["i18n_description_key"] = "permissions.customers.edit.description" },
                SortOrder = 420
            },
            new Permission
            {
                Code = "customers:delete",
                DisplayName = "Delete Customers",
                Description = "Remove customers",
                Category = "Customers",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "user-minus", ["i18n_key"] = "permissions.customers.delete", ["i18n_description_key"] = "permissions.customers.delete.description" },
                SortOrder = 430
            },

            // Orders
            new Permission
            {
                Code = "orders:view",
                DisplayName = "View Orders",
                Description = "View order list and details",
                Category = "Orders",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/apps/ecommerce/orders/**", ["icon"] = "shopping-cart", ["i18n_key"] = "permissions.orders.view", ["i18n_description_key"] = "permissions.orders.view.description" },
                SortOrder = 500
            },
            new Permission
            {
                Code = "orders:create",
                DisplayName = "Create Orders",
                Description = "Create new orders",
                Category = "Orders",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "plus-circle", ["i18n_key"] = "permissions.orders.create", ["i18n_description_key"] = "permissions.orders.create.description" },
                SortOrder = 510
            },
            new Permission
            {
                Code = "orders:edit",
                DisplayName = "Edit Orders",
                Description = "Modify order information",
                Category = "Orders",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "edit", ["i18n_key"] = "permissions.orders.edit", ["i18n_description_key"] = "permissions.orders.edit.description" },
                SortOrder = 520
            },
            new Permission
            {
                Code = "orders:delete",
                DisplayName = "Delete Orders",
                Description = "Cancel or delete orders",
                Category = "Orders",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "x-circle", ["i18n_key"] = "permissions.orders.delete", ["i18n_description_key"] = "permissions.orders.delete.description" },
                SortOrder = 530
            },
            new Permission
            {
                Code = "orders:fulfill",
                DisplayName = "Fulfill Orders",
                Description = "Process and fulfill orders",
                Category = "Orders",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "check-circle", ["i18n_key"] = "permissions.orders.fulfill", ["i18n_description_key"] = "permissions.orders.fulfill.description" },
                SortOrder = 540
            },
            new Permission
            {
                Code = "orders:refund",
                DisplayName = "Refund Orders",
                Description = "Issue refunds for orders",
                Category = "Orders",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "rotate-ccw", ["i18n_key"] = "permissions.orders.refund", ["i18n_description_key"] = "permissions.orders.refund.description" },
                SortOrder = 550
            },

            // Marketing
            new Permission
            {
                Code = "marketing:view",
                DisplayName = "View Marketing",
                Description = "View marketing campaigns and promotions",
                Category = "Marketing",
                Module = "marketing",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/apps/ecommerce/marketing/**", ["icon"] = "megaphone", ["i18n_key"] = "permissions.marketing.view", ["i18n_description_key"] = "permissions.marketing.view.description" },
                SortOrder = 600
            },
            new Permission
            {
                Code = "marketing:create",
                DisplayName = "Create Campaigns",
                Description = "Create marketing campaigns",
                Category = "Marketing",
                Module = "marketing",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "plus-circle", ["i18n_key"] = "permissions.marketing.create", ["i18n_description_key"] = "permissions.marketing.create.description" },
                SortOrder = 610
            },
            new Permission
            {
                Code = "marketing:edit",
                DisplayName = "Edit Campaigns",
                Description = "Modify marketing campaigns",
                Category = "Marketing",
                Module = "marketing",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "edit", ["i18n_key"] = "permissions.marketing.edit", ["i18n_description_key"] = "permissions.marketing.edit.description" },
                SortOrder = 620
            },
            new Permission
            {
                Code = "marketing:delete",
                DisplayName = "Delete Campaigns",
                Description = "Remove marketing campaigns",
                Category = "Marketing",
                Module = "marketing",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "trash", ["i18n_key"] = "permissions.marketing.delete", ["i18n_description_key"] = "permissions.marketing.delete.description" },
                SortOrder = 630
            },

            // Finance
            new Permission
            {
                Code = "finance:view",
                DisplayName = "View Finance",
                Description = "View financial data and reports",
                Category = "Finance",
                Module = "finance",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/finance/**", ["icon"] = "dollar-sign", ["i18n_key"] = "permissions.finance.view", ["i18n_description_key"] = "permissions.finance.view.description" },
                SortOrder = 700
            },
            new Permission
            {
                Code = "finance:edit",
                DisplayName = "Edit Finance",
                Description = "Modify financial data",
                Category = "Finance",
                Module = "finance",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "edit", ["i18n_key"] = "permissions.finance.edit", ["i18n_description_key"] = "permissions.finance.edit.description" },
                SortOrder = 710
            },
            new Permission
            {
                Code = "transactions:view",
                DisplayName = "View Transactions",
                Description = "View transaction history",
                Category = "Finance",
                Module = "finance",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "list", ["i18n_key"] = "permissions.transactions.view", ["i18n_description_key"] = "permissions.transactions.view.description" },
                SortOrder = 720
            },

            // Settings
            new Permission
            {
                Code = "settings:view",
                DisplayName = "View Settings",
                Description = "View system and merchant settings",
                Category = "Settings",
                Module = "core",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/system/**", ["icon"] = "settings", ["i18n_key"] = "permissions.settings.view", ["i18n_description_key"] = "permissions.settings.view.description" },
                SortOrder = 800
            },
            new Permission
            {
                Code = "settings:edit",
                DisplayName = "Edit Settings",
                Description = "Modify system and merchant settings",
                Category = "Settings",
                Module = "core",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "edit", ["i18n_key"] = "permissions.settings.edit", ["i18n_description_key"] = "permissions.settings.edit.description" },
                SortOrder = 810
            },

            // User Management
            new Permission
            {
                Code = "users:manage",
                DisplayName = "Manage Users",
                Description = "Manage user accounts and permissions",
                Category = "User Management",
                Module = "core",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["routePattern"] = "/apps/user/**", ["icon"] = "user-cog", ["i18n_key"] = "permissions.users.manage", ["i18n_description_key"] = "permissions.users.manage.description" },
                SortOrder = 900
            },

            // Profile
            new Permission
            {
                Code = "profile:view",
                DisplayName = "View Profile",
                Description = "View own profile information",
                Category = "Profile",
                Module = "core",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "user", ["i18n_key"] = "permissions.profile.view", ["i18n_description_key"] = "permissions.profile.view.description" },
                SortOrder = 1000
            },
            new Permission
            {
                Code = "profile:edit",
                DisplayName = "Edit Profile",
                Description = "Edit own profile information",
                Category = "Profile",
                Module = "core",
                ProtectionLevel = PermissionProtectionLevel.Public,
                Metadata = new() { ["icon"] = "user-edit", ["i18n_key"] = "permissions.profile.edit", ["i18n_description_key"] = "permissions.profile.edit.description" },
                SortOrder = 1010
            }
        };

        // A new list is returned on each call, so nothing is shared between bootstrap runs.
        return permissions;
    }

    /// <summary>
    /// Organize permissions into logical groups by category
    /// </summary>
    private async Task<List<PermissionGroup>> OrganizeIntoGroupsAsync(List<Permission> permissions, bool overwriteExisting)
    {
        // GroupBy keeps categories in the order they first appear, so index gives System
        // Administration 0, Dashboard 10, Products 20, and so on up to Profile at 100. Code
        // lowercases the category and replaces spaces with underscores, so "User Management"
        // becomes "user_management". The icon comes from the group's first permission, for example
        // "shield" for System Administration. Grouping uses the exact Category text. Two
        // categories differing only in case would form separate groups, yet both would be upserted
        // under one Code.
        var categoryGroups = permissions
            .GroupBy(p => p.Category)
            .Select((g, index) => new PermissionGroup
            {
                Name = g.Key,
                Code = g.Key.ToLower().Replace(" ", "_"),
                Description = $"Permissions related to {g.Key}",
                PermissionIds = g.Select(p => p.Id).ToList(),
                IsActive = true,
                SortOrder = index * 10,
                Icon = g.FirstOrDefault()?.Metadata.ContainsKey("icon") == true
                    ? g.First().Metadata["icon"].ToString()
                    : null
            })
            .ToList();

        // Holds whatever the repository returns for each group. Its count becomes GroupsCreated.
        var createdGroups = new List<PermissionGroup>();
        // Groups are upserted one at a time in ascending SortOrder, using the same
        // overwriteExisting flag as the permissions.
        foreach (var group in categoryGroups)
        {
            var created = await permissionGroupRepo.UpsertByCodeAsync(group, overwriteExisting);
            createdGroups.Add(created);
        }

        // One entry per distinct category, even when every upsert matched an existing group.
        return createdGroups;
    }

    /// <summary>
    /// Seed default role permission templates
    /// </summary>
    private async Task SeedRoleTemplatesAsync(List<Permission> allPermissions, bool overwriteExisting)
    {
        // SuperAdmin - gets all permissions
        var allPermissionIds = allPermissions.Select(p => p.Id).ToList();
        // The SuperAdmin template lists every upserted permission Id in table order: 33 with the
        // current table.
        await roleTemplateRepo.UpsertByRoleAsync(new RolePermissionTemplate
        {
            Role = PlatformRole.SuperAdmin,
            PermissionIds = allPermissionIds,
            Description = "Global administrator with full system access",
            IsActive = true
        }, overwriteExisting);

        // MerchantOwner - gets all except admin permissions
        var merchantPermissionIds = allPermissions
            .Where(p => !p.Code.StartsWith("admin:") && !p.Code.StartsWith("system:"))
            .Select(p => p.Id)
            .ToList();
        // The filter above matches on the Code prefix. It drops the three "admin:" codes and
        // "system:bootstrap", so MerchantOwner gets 33 − 4 = 29 Ids. Any new code that starts with
        // either prefix is also left out of this template.
        await roleTemplateRepo.UpsertByRoleAsync(new RolePermissionTemplate
        {
            Role = PlatformRole.MerchantOwner,
            PermissionIds = merchantPermissionIds,
            Description = "Merchant owner with full business management access",
            IsActive = true
        }, overwriteExisting);

        
        // Customer - limited access
        var customerCodes = new[] { "dashboard:view", "orders:view", "profile:view", "profile:edit" };
        // Keeps only permissions whose Code exactly equals one of the four listed codes. A listed
        // code with no matching definition is skipped without an error, so a misspelled code just
        // makes the template smaller. Today this yields 4 Ids.
        var customerPermissionIds = allPermissions
            .Where(p => customerCodes.Contains(p.Code))
            .Select(p => p.Id)
            .ToList();
        // The three template upserts run in sequence. If an earlier one throws, the later
        // templates are not written, and the bootstrap returns Success false.
        await roleTemplateRepo.UpsertByRoleAsync(new RolePermissionTemplate
        {
            Role = PlatformRole.Customer,
            PermissionIds = customerPermissionIds,
            Description = "Customer with limited self-service access",
            IsActive = true
        }, overwriteExisting);
    }
}

/// <summary>
/// Result of permission bootstrap operation
/// </summary>
public class PermissionBootstrapResult
{
    /// <summary>
    /// True only when all four bootstrap steps ran without an exception.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// Number of permission definitions passed through an upsert (33 today), not the number of rows
    /// newly inserted.
    /// </summary>
    public int PermissionsCreated { get; set; }
    /// <summary>
    /// Number of category groups upserted: 11 with the current table.
    /// </summary>
    public int GroupsCreated { get; set; }
    /// <summary>
    /// Set to the fixed value 3 on success, not a count reported by the repository.
    /// </summary>
    public int RoleTemplatesCreated { get; set; }
    /// <summary>
    /// Holds the exception message when Success is false. It stays null on success.
    /// </summary>
    public string? Error { get; set; }
}
