/*
 * Tests the admin services that AddB3IdentityAdmin registers by having each test build its own
 * service provider and resolve query or command interfaces from a scope. Every provider talks to
 * the identity-provider app of the shared StandIn class fixture. The realm data is shared by all
 * tests in the class, and the command tests change it by adding users, roles, claims and tenants.
 * Each provider gets the test's RecordingLogger as its IErrorLogger, so anything the admin
 * services log ends up in one list.
 */
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin;
using TELTATRO.Identity.Client.Admin.Model;
using TELTATRO.Identity.Client.Configuration;
using TELTATRO.Identity.Client.StartupExtensions;

namespace TELTATRO.Identity.Client.Tests;

/// <summary>The admin queries and commands through AddB3IdentityAdmin against the stand-in.</summary>
public class AdminTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// xUnit creates a new AdminTests for each test, so each test gets a fresh logger, while the
    /// StandIn fixture and its realm live for the whole class.
    /// </summary>
    private readonly RecordingLogger _logger = new();

    /// <summary>
    /// Returns a scope so that scoped services resolve, and the caller disposes it with using. If
    /// config is null, the fixture's default configuration with the b3-admin client is used;
    /// passing another config swaps the admin client.
    /// </summary>
    private IServiceScope Admin(OIDCConfiguration? config = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IErrorLogger>(_logger);
        services.AddB3IdentityAdmin(config ?? standIn.Config());
        return services.BuildServiceProvider().CreateScope();
    }

    [Fact]
    public async Task UserQueries_ReadUsersTenantsAndLastSignIn()
    {
        using var scope = Admin();
        var users = scope.ServiceProvider.GetRequiredService<IIdentityUserQueries>();
        // The IDs are looked up in the realm by username, so the assertions compare against
        // whatever IDs the fixture generated.
        string alice = standIn.UserID("alice"), bob = standIn.UserID("bob"), erin = standIn.UserID("erin");

        Assert.Equal(alice, (await users.GetUsers("Adams")).Single().ID);
        // Order() makes the comparison independent of the order the service returns users in.
        Assert.Equal(["alice", "bob", "dave"], (await users.GetUserListForTenant("acme")).Select(u => u.UserName).Order());
        // An unknown tenant code gives an empty list rather than an exception.
        Assert.Empty(await users.GetUserListForTenant("unknown"));
        Assert.Equal("+1 555 0100", (await users.GetUser(alice)).PhoneNumber);
        Assert.Contains(await users.GetUserClaims(alice), c => c is { ClaimType: "department", ClaimValue: "sales" });
        Assert.Equal(["Admin"], (await users.GetUserRoles(alice)).Select(r => r.Name));
        // The result is a (found, tenant code) pair; a user without a tenant claim gives (false,
        // null).
        Assert.Equal((true, "acme"), await users.GetUserTenantClaim(alice));
        Assert.Equal((true, "globex"), await users.GetUserTenantClaim(erin));
        Assert.Equal((false, null), await users.GetUserTenantClaim(bob));
        // The result is keyed by user ID, with true meaning locked.
        Assert.Equal(new Dictionary<string, bool> { [alice] = false, [erin] = true }, await users.GetIsLockedStateByUsers([alice, erin]));
        Assert.Equal(["Admin"], (await users.GetRolesByUsers([alice]))[alice].Select(r => r.Name));

        // A real code-flow sign-in records a sign-in time for alice that the lookup below can
        // read.
        await standIn.SignIn("alice", "alice-password");
        // Alice's ID is passed twice. The result keeps one entry per ID.
        var lookup = await scope.ServiceProvider.GetRequiredService<IIdentityUserSignInQueries>().GetLastSignIns([alice, bob, alice]);
        Assert.InRange(lookup.ByUserID[alice]!.Value, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
        // Bob has not signed in within this class. He is absent from ByUserID but not listed as
        // unavailable, so "never signed in" is kept separate from "could not be read".
        Assert.False(lookup.ByUserID.ContainsKey(bob));
        Assert.Empty(lookup.UnavailableUserIDs);
    }

    [Fact]
    public async Task RoleQueries_HideDefaultRolesFilterHoldersAndWalkComposites()
    {
        using var scope = Admin();
        var roles = scope.ServiceProvider.GetRequiredService<IIdentityRoleQueries>();
        var all = await roles.GetRoles();
        string RoleID(string name) => all.Single(r => r.Name == name).ID;

        // Ordinal order puts the uppercase "Admin" first. Roles such as default-roles-b3 and
        // offline_access, which ApiTests sees in alice's token, are expected to be missing from
        // this list.
        Assert.Equal(["Admin", "portal-user", "reporting", "support"], all.Select(r => r.Name).Order(StringComparer.Ordinal));
        Assert.Equal("Admin", await roles.GetUserRolesCSV(standIn.UserID("alice")));
        // The filter "CAROL@" matches carol's address regardless of case and narrows the
        // portal-user holders to her.
        Assert.Equal(["carol"], (await roles.GetRoleUsers(RoleID("portal-user"), "CAROL@")).Select(u => u.UserName));
        Assert.Empty(await roles.GetRoleUsers("no-such-role-id"));

        // The result is keyed by the ID of each composite role passed in and lists the roles it
        // contains.
        var contents = await scope.ServiceProvider.GetRequiredService<IIdentityCompositeRoleQueries>().GetCompositeRoleContents([RoleID("Admin")]);
        Assert.Equal(["portal-user", "reporting"], contents[RoleID("Admin")].Select(r => r.Name).Order());
    }

    [Fact]
    public async Task UserCommands_ChangeTheStandInsUsers()
    {
        using var scope = Admin();
        var commands = scope.ServiceProvider.GetRequiredService<IIdentityUserCommands>();
        var queries = scope.ServiceProvider.GetRequiredService<IIdentityUserQueries>();
        var reporting = (await scope.ServiceProvider.GetRequiredService<IIdentityRoleQueries>().GetRoles()).Single(r => r.Name == "reporting");

        // Only an email and a first name are given. The call returns a success flag together with
        // the created record, whose ID the rest of the test uses.
        var (added, frank) = await commands.AddUser(new UserRecord { Email = "frank@example.com", FirstName = "Frank" });
        Assert.True(added);
        var id = frank!.ID;
        // A failed password change returns the policy's messages, and an empty list means the
        // change succeeded.
        Assert.Equal(["Invalid password: minimum length 8."], await commands.ChangePassword(id, "short"));
        Assert.Empty(await commands.ChangePassword(id, "frank-password"));
        // Role and claim commands return (success, error), with a null error on success.
        Assert.Equal((true, null), await commands.AddUserRole(id, reporting.ID));
        Assert.Equal(["reporting"], (await queries.GetUserRoles(id)).Select(r => r.Name));
        Assert.Equal((true, null), await commands.RemoveUserRole(id, reporting.ID));
        Assert.Empty(await queries.GetUserRoles(id));

        Assert.Equal((true, null), await commands.AddUserClaim(id, "team", "blue"));
        // Setting Enabled to false is what makes IsUserLocked report true, and UnlockUser reverses
        // it.
        await commands.UpdateUser(new UserRecord { ID = id, LastName = "Fisher", Enabled = false, PhoneNumber = "+1 555 0199" });
        Assert.True(await queries.IsUserLocked(id));
        await commands.UnlockUser(id);
        Assert.False(await queries.IsUserLocked(id));
        await commands.SetEmail(id, "frank.fisher@example.com");
        await commands.SetPhoneNumber(id, "+1 555 0200");
        // Attributes map each name to a list of values.
        Assert.Equal(["blue"], (await queries.GetUser(id)).Attributes["team"]);
        // The returned claims are expected to be exactly phoneNumber, set by SetPhoneNumber, and
        // team, replaced from blue to red. FirstName is a profile field, not a claim, so it does
        // not appear.
        var claims = await commands.UpdateUserProfile(id, new UserProfileUpdate { FirstName = "Franklin", Attributes = new() { ["team"] = "red" } });
        Assert.Equal(["phoneNumber=+1 555 0200", "team=red"], claims.Select(c => $"{c.ClaimType}={c.ClaimValue}").Order());
        await commands.RemoveUserClaim(id, "team");
        var detail = await queries.GetUser(id);
        // The last name from UpdateUser and the email from SetEmail survive the profile update,
        // which changed only the first name.
        Assert.Equal(("Franklin", "Fisher", "frank.fisher@example.com"), (detail.FirstName, detail.LastName, detail.Email));
        Assert.False(detail.Attributes.ContainsKey("team"));

        Assert.Equal((true, null), await commands.AddUserToTenant(id, "globex"));
        Assert.Contains(await queries.GetUserListForTenant("globex"), u => u.ID == id);
        Assert.True(await commands.RemoveUserFromTenant(id, "globex"));
        Assert.DoesNotContain(await queries.GetUserListForTenant("globex"), u => u.ID == id);
        // Searching "frank" would still match the changed email "frank.fisher@…", so the empty
        // result shows the user is gone.
        await commands.DeleteUser(id);
        Assert.Empty(await queries.GetUsers("frank"));
    }

    [Fact]
    public async Task TenantCommands_RegisterWithParentAndUnregister()
    {
        using var scope = Admin();
        var tenants = scope.ServiceProvider.GetRequiredService<IIdentityTenantCommands>();

        // The code is passed with spaces around it and the parent is acme. The realm organization
        // ends up named "initech" and records the parent in its Description.
        await tenants.RegisterTenant(" initech ", "acme");
        // Realm.Sync is locked because the running server changes the same realm lists on its own
        // request threads.
        lock (standIn.Realm.Sync)
            Assert.Equal("acme->initech", standIn.Realm.Organizations.Single(o => o.Name == "initech").Description);
        await tenants.UnregisterTenant("initech");
        // A second unregister of a tenant that no longer exists is expected to complete without
        // throwing.
        await tenants.UnregisterTenant("initech");
        lock (standIn.Realm.Sync)
            Assert.DoesNotContain(standIn.Realm.Organizations, o => o.Name == "initech");
    }

    [Fact]
    public async Task DirectoryQueries_HideHiddenRoleHoldersAndCheckEmails()
    {
        using var scope = Admin();
        var directory = scope.ServiceProvider.GetRequiredService<IIdentityUserDirectoryQueries>();
        // Holders of the support role are to be hidden; dave is an acme user who holds it.
        string[] hidden = ["support"], acme = ["acme"];

        // Dave is dropped from acme's users because he holds a hidden role.
        Assert.Equal(["alice", "bob"], (await directory.GetTenantUsersExcludingRoles(acme, hidden)).Select(u => u.UserName).Order());
        Assert.DoesNotContain(await directory.FindUsersExcludingRoles("example.com", hidden), u => u.UserName == "dave");
        Assert.Equal(AddUserCheckOutcome.NoAccount, (await directory.CheckEmailForAdd("nobody@example.com", acme, hidden)).Outcome);
        Assert.Equal(AddUserCheckOutcome.HiddenAccount, (await directory.CheckEmailForAdd("dave@example.com", acme, hidden)).Outcome);
        // Spaces and letter case in the address are ignored, and alice is already in acme.
        Assert.Equal(AddUserCheckOutcome.AlreadyMember, (await directory.CheckEmailForAdd(" Alice@Example.com ", acme, hidden)).Outcome);
        // Carol has an account, holds no hidden role and is not in acme.
        Assert.Equal(AddUserCheckOutcome.Restorable, (await directory.CheckEmailForAdd("carol@example.com", acme, hidden)).Outcome);
    }

    [Fact]
    public async Task AudienceUserCommands_CreateWithMembershipAndRole_OrWriteNothing()
    {
        using var scope = Admin();
        var audience = scope.ServiceProvider.GetRequiredService<IIdentityAudienceUserCommands>();
        var queries = scope.ServiceProvider.GetRequiredService<IIdentityUserQueries>();
        AudienceUserRequest Request(string name, string role, string tenant) =>
            new() { User = new UserRecord { UserName = name, Email = name + "@example.com" }, AudienceRoleName = role, TenantCode = tenant };

        // One call creates the user, grants the role and adds the tenant membership, and the two
        // queries below confirm each part.
        var created = await audience.AddAudienceUser(Request("gina", "portal-user", "globex"));
        Assert.Equal(AudienceUserOutcome.Created, created.Outcome);
        Assert.Equal(["portal-user"], (await queries.GetUserRoles(created.User!.ID)).Select(r => r.Name));
        Assert.Contains(await queries.GetUserListForTenant("globex"), u => u.UserName == "gina");

        // Neither a failed role grant nor a failed tenant membership may leave hank's account
        // behind, as the empty search afterwards checks.
        Assert.Equal(AudienceUserOutcome.RoleGrantFailed, (await audience.AddAudienceUser(Request("hank", "no-such-role", "globex"))).Outcome);
        Assert.Equal(AudienceUserOutcome.TeamMembershipFailed, (await audience.AddAudienceUser(Request("hank", "portal-user", "no-such-tenant"))).Outcome);
        Assert.Empty(await queries.GetUsers("hank"));

        // GrantAudience gives an existing user the role and the tenant without creating an
        // account.
        Assert.Equal(AudienceGrantOutcome.Granted, await audience.GrantAudience(standIn.UserID("bob"), "portal-user", "globex"));
        Assert.Contains(await queries.GetUserListForTenant("globex"), u => u.UserName == "bob");
    }

    [Fact]
    public async Task TakenAccounts_AreRefused()
    {
        using var scope = Admin();

        // The username is taken, so AddUser returns (false, null).
        Assert.Equal((false, null), await scope.ServiceProvider.GetRequiredService<IIdentityUserCommands>().AddUser(new UserRecord { UserName = "alice" }));
        // The username is new but the email is taken, which is still refused.
        var audienceUser = new AudienceUserRequest { User = new UserRecord { UserName = "alice2", Email = "alice@example.com" }, AudienceRoleName = "portal-user", TenantCode = "acme" };
        Assert.Equal(AudienceUserOutcome.AccountAlreadyExists, (await scope.ServiceProvider.GetRequiredService<IIdentityAudienceUserCommands>().AddAudienceUser(audienceUser)).Outcome);
    }

    [Fact]
    public async Task AdminClientWithoutTheAdminAPI_FailsFastOnTenantsAndReadsNoSignIns()
    {
        // The web client's credentials are used in place of the admin client's, so the admin API
        // refuses its calls.
        using var scope = Admin(standIn.Config("b3-web", "web-secret"));
        var alice = standIn.UserID("alice");

        // Tenant listing surfaces the refusal as an HttpRequestException carrying 403.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => scope.ServiceProvider.GetRequiredService<IIdentityUserQueries>().GetUserListForTenant("acme"));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, refused.StatusCode);
        // The sign-in lookup does not throw when refused. It reports every requested ID as
        // unavailable, matching what AllUnavailable builds.
        var lookup = await scope.ServiceProvider.GetRequiredService<IIdentityUserSignInQueries>().GetLastSignIns([alice]);
        Assert.Equal(LastSignInLookup.AllUnavailable([alice]).UnavailableUserIDs, lookup.UnavailableUserIDs);
        Assert.Empty(lookup.ByUserID);
    }
}
