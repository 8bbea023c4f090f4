/*
 * Exercises each provisioning job of VirtualminPanelPlugin end to end. Before each test, xUnit
 * calls InitializeAsync, which starts a fresh local VirtualminStandIn app on a free port;
 * DisposeAsync stops it afterwards, so no account carries over between tests. Most tests create an
 * account through CreateAsync, run one job, then read the result back through GetAccountAsync or
 * GetUsageAsync. Some tests also check the decoded form bodies that Transport recorded, to confirm
 * what was sent to the panel.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Tests;

/// <summary>One test a job, through the start class against the Virtualmin stand-in.</summary>
public sealed class JobTests : IAsyncLifetime
{
    /// <summary>
    /// One shared token, so every plugin call below reads plainly; no test here cancels.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, which is why the null-forgiving
    /// initializer is enough.
    /// </summary>
    private Panel _panel = null!;

    private VirtualminPanelPlugin Plugin => _panel.Plugin;

    private PanelServerConnection Server => _panel.Server;

    /// <summary>
    /// xUnit awaits this before each test, so each test gets its own server, its own plugin and an
    /// empty Forms list.
    /// </summary>
    public async Task InitializeAsync() => _panel = await Panel.StartAsync();

    public async Task DisposeAsync() => await _panel.DisposeAsync();

    [Fact]
    public async Task Create_takes_the_limits_from_the_product_and_a_retry_settles_the_account()
    {
        // The mixed-case domain and the second call's different options check two things: the
        // domain is lower-cased, and a repeat create for the same domain reports AlreadyInState
        // while still applying the new limits.
        var created = await CreateAsync("alice", "Alice.Example", "Starter", ("diskQuotaMb", "500"), ("letsEncrypt", "true"));
        var retried = await CreateAsync("alice", "alice.example", "Starter", ("diskQuotaMb", "700"), ("bandwidthMb", "100"));

        // Created carries the lower-cased domain and a panel URL on the port the OS chose for the
        // app.
        Assert.Equal(PanelCreateResult.Created("alice.example", $"http://127.0.0.1:{Server.Port}/"), created);
        Assert.Equal(PanelOperationOutcome.AlreadyInState, retried.Outcome);
        var usage = (await Plugin.GetUsageAsync(Account("alice.example"), None)).Usage!;
        // Limits come back in bytes: 700 × 1024 × 1024 = 734,003,200. This shows the retry's disk
        // quota replaced the first call's 500, and the retry's bandwidthMb of 100 is now set as
        // well.
        Assert.Equal((700L * 1024 * 1024, 100L * 1024 * 1024), (usage.DiskLimitBytes, usage.BandwidthLimitBytes));
        // letsEncrypt=true on the first create should lead to a certificate request; StartsWith
        // allows for further form fields after the domain.
        Assert.Contains(_panel.Transport.Forms, form => form.StartsWith("program=generate-letsencrypt-cert&json=1&domain=alice.example"));
    }

    [Fact]
    public async Task Suspend_disables_the_account_with_its_reason()
    {
        await CreateAsync("bob", "bob.example", "Starter");

        // The reason contains a newline; the form assertion below expects it to have been sent as
        // a space.
        var result = await Plugin.SuspendAccountAsync(new PanelSuspendContext(Server, new("bob.example"), "late\npayment"), None);

        Assert.Equal(PanelActionResult.Done(), result);
        Assert.Equal(PanelAccountStatus.Suspended, (await Plugin.GetAccountAsync(Account("bob.example"), None)).Value!.Status);
        // Forms holds URL-decoded bodies, so the expected text is readable rather than
        // percent-encoded.
        Assert.Contains("program=disable-domain&json=1&domain=bob.example&why=late payment", _panel.Transport.Forms);
    }

    [Fact]
    public async Task Unsuspend_enables_the_account()
    {
        await CreateAsync("bob", "bob.example", "Starter");
        // Suspension also accepts a null reason.
        await Plugin.SuspendAccountAsync(new PanelSuspendContext(Server, new("bob.example"), null), None);

        Assert.Equal(PanelActionResult.Done(), await Plugin.UnsuspendAccountAsync(Account("bob.example"), None));
        Assert.Equal(PanelAccountStatus.Active, (await Plugin.GetAccountAsync(Account("bob.example"), None)).Value!.Status);
    }

    [Fact]
    public async Task Terminate_deletes_the_account()
    {
        await CreateAsync("bob", "bob.example", "Starter");

        Assert.Equal(PanelActionResult.Done(), await Plugin.TerminateAccountAsync(new PanelTerminateContext(Server, new("bob.example")), None));
        // After deletion the lookup reports NotFound rather than failing.
        Assert.Equal(PanelOperationOutcome.NotFound, (await Plugin.GetAccountAsync(Account("bob.example"), None)).Outcome);
    }

    [Fact]
    public async Task Change_package_moves_the_plan_and_sets_the_limits()
    {
        // The 300 MB disk option is set at creation so the test can show that the package change
        // overrides it.
        await CreateAsync("bob", "bob.example", "Starter", ("diskQuotaMb", "300"));

        var result = await Plugin.ChangePackageAsync(
            new PanelChangePackageContext(Server, new("bob.example"), new("business"), Options(("bandwidthMb", "2048"))), None);

        Assert.Equal(PanelActionResult.Done(), result);
        var usage = (await Plugin.GetUsageAsync(Account("bob.example"), None)).Usage!;
        // 10L << 30 is 10 GiB and replaces the 300 MB set at creation. bandwidthMb 2048 gives 2048
        // × 2^20 = 2L << 30 bytes. The plan name comes back as Business even though business was
        // requested.
        Assert.Equal(("Business", 10L << 30, 2L << 30), ((await Plugin.GetAccountAsync(Account("bob.example"), None)).Value!.PackageName, usage.DiskLimitBytes, usage.BandwidthLimitBytes));
    }

    [Fact]
    public async Task Change_password_sends_the_new_password()
    {
        await CreateAsync("bob", "bob.example", "Starter");

        var result = await Plugin.ChangePasswordAsync(new PanelChangePasswordContext(Server, new("bob.example"), "N3w secret"), None);

        Assert.Equal(PanelActionResult.Done(), result);
        // The new password appears verbatim, space included, in the decoded form.
        Assert.Contains("program=modify-domain&json=1&domain=bob.example&pass=N3w secret", _panel.Transport.Forms);
    }

    [Fact]
    public async Task Get_account_reads_the_domain()
    {
        await CreateAsync("bob", "bob.example", "Business");

        // Upper-case input still finds the account, so the lookup normalises the domain first.
        var result = await Plugin.GetAccountAsync(Account("BOB.example"), None);

        // The account id and the domain name are both the lower-cased domain.
        Assert.Equal(new PanelAccount("bob.example", "bob.example", PanelAccountStatus.Active, "Business", $"http://127.0.0.1:{Server.Port}/"), result.Value);
    }

    [Fact]
    public async Task Get_usage_reads_the_figures_and_the_plan_limits()
    {
        await CreateAsync("bob", "bob.example", "Starter", ("bandwidthMb", "10"));

        var usage = (await Plugin.GetUsageAsync(Account("bob.example"), None)).Usage!;

        // A new account has used nothing. The Starter plan gives 1L << 30 bytes of disk, and
        // bandwidthMb 10 gives 10 << 20 = 10,485,760 bytes.
        Assert.Equal((0L, 1L << 30, 0L, 10L << 20), (usage.DiskUsedBytes, usage.DiskLimitBytes, usage.BandwidthUsedBytes, usage.BandwidthLimitBytes));
        // Mailbox, database and domain limits come from the Starter plan, not from the options.
        Assert.Equal((10, 2, 1), (usage.MailboxesLimit, usage.DatabasesLimit, usage.DomainsLimit));
    }

    [Fact]
    public async Task List_accounts_gives_every_top_level_domain_in_order()
    {
        // Accounts are created out of alphabetical order so the assertion shows the list is sorted
        // rather than kept in creation order.
        await CreateAsync("zed", "zed.example", "Starter");
        await CreateAsync("amy", "amy.example", "Business");

        var result = await Plugin.ListAccountsAsync(new PanelListAccountsContext(Server, null, null), None);

        Assert.Equal(["amy.example", "zed.example"], result.Accounts.Select(account => account.DomainName));
        // A null cursor means the whole list came back in one page.
        Assert.Null(result.NextCursor);
    }

    [Fact]
    public async Task List_packages_reads_the_plans()
    {
        var result = await Plugin.ListPackagesAsync(new PanelListPackagesContext(Server), None);

        // The first package in full: 1L << 30 bytes of disk, two unset figures, then limits of 10,
        // 2 and 1, matching the usage test.
        Assert.Equal(new PanelPackageDetails("Starter", 1L << 30, null, null, 10, 2, 1), result.Value![0]);
        // Plans keep the panel's own order, which is not alphabetical.
        Assert.Equal(["Starter", "Business", "Unlimited"], result.Value.Select(package => package.Name));
    }

    [Fact]
    public async Task Sso_link_is_on_the_panel()
    {
        await CreateAsync("bob", "bob.example", "Starter");

        var result = await Plugin.CreateSsoLinkAsync(new PanelSsoContext(Server, new("bob.example")), None);

        // Only the prefix is checked, because the token is not fixed by the test.
        Assert.StartsWith($"http://127.0.0.1:{Server.Port}/session_login.cgi?dom=bob.example&token=", result.Url);
    }

    [Fact]
    public async Task Login_details_name_the_owner()
    {
        await CreateAsync("bob", "bob.example", "Starter");

        var result = await Plugin.GetLoginDetailsAsync(Account("bob.example"), None);

        // The login name is the username passed to CreateAsync rather than the domain, and the
        // host is the server's address.
        Assert.Equal(new PanelLoginDetails("bob", null, "bob.example", "127.0.0.1", $"http://127.0.0.1:{Server.Port}/"), result.Value);
    }

    [Fact]
    public async Task Check_connection_reads_the_panel_version()
    {
        Assert.Equal("7.30.8", (await Plugin.CheckConnectionAsync(Server, None)).Value);
        // The version is obtained through the info program, as this form shows.
        Assert.Contains("program=info&json=1&search=host", _panel.Transport.Forms);
    }

    /// <summary>
    /// ToDictionary throws on a repeated key, so each option may appear only once per call.
    /// </summary>
    private static Dictionary<string, string> Options(params (string Key, string Value)[] options)
        => options.ToDictionary(option => option.Key, option => option.Value);

    /// <summary>
    /// Wraps a domain, together with the test's server, into the context that the read jobs take.
    /// </summary>
    private PanelAccountContext Account(string domain) => new(Server, new(domain));

    private Task<PanelCreateResult> CreateAsync(string user, string domain, string package, params (string, string)[] options)
        => Plugin.CreateAccountAsync(
            new PanelCreateAccountContext(Server, null, user, domain, "S3cret!", new(package), new($"{user}@mail.example", user), Options(options)),
            None);
}
