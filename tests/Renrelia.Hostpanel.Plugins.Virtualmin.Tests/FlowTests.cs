/*
 * Runs whole jobs through VirtualminPanelPlugin against a Panel fixture. Panel.StartAsync gives a
 * panel that remembers accounts across calls: bob is created and then acted on. Panel.Answering
 * replies to each form-encoded request with whatever a function returns for the form text.
 * Assertions compare the SDK result objects the plug-in hands back, or the forms recorded on
 * panel.Transport. Those forms show which checks happen before anything is sent, which mistakes
 * come back as refusals and which are raised.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Tests;

/// <summary>The branches and error paths of the jobs, through the start class.</summary>
public sealed class FlowTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Each row changes one thing from a valid create. The User level is refused as not offered,
    /// and so is the upper-case name "Ann". A doubled dot in the domain is an invalid name, and an
    /// empty password is weak. A disk quota of "0" is not offered, the plan Gold is unknown, and
    /// the user bob is already taken.
    /// </summary>
    [Theory]
    [InlineData(PanelAccountLevel.User, "ann", "ann.example", "S3cret", "Starter", "", PanelRefusalReason.RequestedFeatureNotOffered)]
    [InlineData(null, "Ann", "ann.example", "S3cret", "Starter", "", PanelRefusalReason.InvalidRequest)]
    [InlineData(null, "ann", "ann..example", "S3cret", "Starter", "", PanelRefusalReason.InvalidDomainName)]
    [InlineData(null, "ann", "ann.example", "", "Starter", "", PanelRefusalReason.WeakPassword)]
    [InlineData(null, "ann", "ann.example", "S3cret", "Starter", "0", PanelRefusalReason.RequestedFeatureNotOffered)]
    [InlineData(null, "ann", "ann.example", "S3cret", "Gold", "", PanelRefusalReason.PackageNotFoundOnPanel)]
    [InlineData(null, "bob", "ann.example", "S3cret", "Starter", "", PanelRefusalReason.InvalidRequest)]
    public async Task Create_refuses_a_mistake_without_creating(
        PanelAccountLevel? level, string user, string domain, string password, string package, string quota, PanelRefusalReason reason)
    {
        await using var panel = await Panel.StartAsync();
        // bob is created first so that the last row has an existing user to clash with.
        await CreateAsync(panel, null, "bob", "bob.example", "S3cret", "Starter", "");

        var result = await CreateAsync(panel, level, user, domain, password, package, quota);

        Assert.Equal(PanelCreateResult.Refused(reason), result);
        // Only bob's create-domain form was ever sent. So every refusal, including the unknown
        // plan and the taken user that need the panel's data, is decided before create-domain goes
        // out.
        Assert.Single(panel.Transport.Forms, form => form.StartsWith("program=create-domain"));
    }

    [Fact]
    public async Task Repeated_state_changes_answer_already_done_and_a_missing_account_not_found()
    {
        await using var panel = await Panel.StartAsync();
        await CreateAsync(panel, null, "bob", "bob.example", "S3cret", "Starter", "");
        var bob = new PanelAccountContext(panel.Server, new("bob.example"));
        var gone = new PanelAccountContext(panel.Server, new("gone.example"));
        var plugin = panel.Plugin;

        // The first suspend only sets the state. The second identical call is expected to answer
        // AlreadyDone rather than pass on the panel's failure.
        await plugin.SuspendAccountAsync(new(panel.Server, bob.Service, "why"), None);
        Assert.Equal(PanelActionResult.AlreadyDone(), await plugin.SuspendAccountAsync(new(panel.Server, bob.Service, "why"), None));
        await plugin.UnsuspendAccountAsync(bob, None);
        Assert.Equal(PanelActionResult.AlreadyDone(), await plugin.UnsuspendAccountAsync(bob, None));
        // Both limits are 5 MB. Repeating the same change gives AlreadyDone, so the plug-in must
        // see that the account already has these limits.
        var limits = new PanelChangePackageContext(panel.Server, bob.Service, new("starter"), new Dictionary<string, string> { ["diskQuotaMb"] = "5", ["bandwidthMb"] = "5" });
        Assert.Equal(PanelActionResult.Done(), await plugin.ChangePackageAsync(limits, None));
        Assert.Equal(PanelActionResult.AlreadyDone(), await plugin.ChangePackageAsync(limits, None));
        // An empty new password is refused as weak even for an existing account.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.WeakPassword), await plugin.ChangePasswordAsync(new(panel.Server, bob.Service, ""), None));
        await plugin.TerminateAccountAsync(new(panel.Server, bob.Service), None);
        Assert.Equal(PanelActionResult.AlreadyDone(), await plugin.TerminateAccountAsync(new(panel.Server, bob.Service), None));

        Assert.Equal(PanelActionResult.NotFound(), await plugin.SuspendAccountAsync(new(panel.Server, gone.Service, null), None));
        Assert.Equal(PanelActionResult.NotFound(), await plugin.UnsuspendAccountAsync(gone, None));
        // The same empty password on a missing account gives NotFound, not WeakPassword, so the
        // account is looked up before the password is judged.
        Assert.Equal(PanelActionResult.NotFound(), await plugin.ChangePasswordAsync(new(panel.Server, gone.Service, ""), None));
        Assert.Equal(PanelActionResult.NotFound(), await plugin.ChangePackageAsync(new(panel.Server, gone.Service, new("Starter"), new Dictionary<string, string>()), None));
        Assert.Equal(PanelOperationOutcome.NotFound, (await plugin.GetUsageAsync(gone, None)).Outcome);
        Assert.Equal(PanelSsoResult.NotFound(), await plugin.CreateSsoLinkAsync(new(panel.Server, gone.Service), None));
        Assert.Equal(PanelOperationOutcome.NotFound, (await plugin.GetLoginDetailsAsync(gone, None)).Outcome);
        // A reference that is not a domain name at all is refused as InvalidDomainName rather than
        // reported as not found.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.InvalidDomainName), await plugin.TerminateAccountAsync(new(panel.Server, new("not a domain")), None));
        Assert.Equal(PanelRefusalReason.UnknownProvisioningRef, (await plugin.GetAccountAsync(new(panel.Server, new("")), None)).Reason);
    }

    /// <summary>
    /// Each row lacks one thing an endpoint needs. Row one has no host or IP, and row two a blank
    /// host with a bad IP. Row three uses port 0, row four an empty password and row five no user
    /// name.
    /// </summary>
    [Theory]
    [InlineData(null, null, 10000, "admin", "pw")]
    [InlineData(" ", "bad host!", 10000, "admin", "pw")]
    [InlineData("panel.example", null, 0, "admin", "pw")]
    [InlineData("panel.example", null, null, "admin", "")]
    [InlineData("panel.example", null, null, null, "pw")]
    public async Task A_server_without_an_endpoint_is_refused_before_anything_is_sent(
        string? host, string? ip, int? port, string? user, string? password)
    {
        // The fixture throws if anything is sent. A NoTransport result therefore proves the server
        // was judged before the transport was touched.
        var panel = Panel.Answering(_ => throw new InvalidOperationException("sent"));
        var server = new PanelServerConnection(host, ip, port, true, user, password);

        Assert.Equal(PanelRefusalReason.NoTransport, (await panel.Plugin.CheckConnectionAsync(server, None)).Reason);
        Assert.Equal(PanelRefusalReason.NoTransport, (await panel.Plugin.ListAccountsAsync(new(server, null, null), None)).Reason);
    }

    [Fact]
    public async Task A_login_that_may_not_run_remote_commands_is_refused_as_access_denied()
    {
        var panel = Panel.Answering(_ => """{"status":"error","error":"You are not allowed to run remote commands"}""");

        // The panel's "not allowed to run remote commands" error, raised as AccessDenied in
        // ApiClientTests, becomes an AccessDenied refusal here instead of an exception.
        Assert.Equal(PanelCreateResult.Refused(PanelRefusalReason.AccessDenied), await CreateAsync(panel, null, "ann", "ann.example", "pw", "Starter", ""));
    }

    [Fact]
    public async Task Accounts_are_listed_a_page_of_100_at_a_time_by_cursor()
    {
        // These are 250 names, d000.example to d249.example, handed out in reverse order. The
        // pages can only come out sorted if the plug-in sorts them itself.
        var names = Enumerable.Range(0, 250).Select(index => $"d{index:D3}.example").Reverse();
        // A name-only request gets every name, separated by JSON newline escapes. A full request
        // gets one entry for each domain= field in its form, so each page asks only for its own
        // names.
        var panel = Panel.Answering(form => form.Contains("name-only")
            ? $$"""{"status":"success","output":"{{string.Join("\\n", names)}}"}"""
            : $$"""{"status":"success","data":[{{string.Join(',', Domains(form).Select(name => $$$"""{"name":"{{{name}}}","values":{"plan":["P"]}}"""))}}]}""");

        var pages = new List<PanelAccountListResult>();
        // Each page's NextCursor feeds the next request. The loop stops at a null cursor, or after
        // four pages if the cursor never ends.
        string? cursor = null;
        do
        {
            pages.Add(await panel.Plugin.ListAccountsAsync(new(panel.Server, PanelAccountLevel.Reseller, cursor), None));
            cursor = pages[^1].NextCursor;
        }
        while (cursor is not null && pages.Count < 4);

        Assert.Equal([100, 100, 50], pages.Select(page => page.Accounts.Count));
        // The cursor is the last name on a page, and the next page starts after it. Page two
        // therefore begins at d100.example, and the last page has no cursor.
        Assert.Equal(["d099.example", "d199.example", null], pages.Select(page => page.NextCursor));
        Assert.Equal("d100.example", pages[1].Accounts[0].DomainName);
        // Listing at User level is refused as ServerRejected, and so is a cursor that is not a
        // domain name.
        Assert.Equal(PanelRefusalReason.ServerRejected, (await panel.Plugin.ListAccountsAsync(new(panel.Server, PanelAccountLevel.User, null), None)).Reason);
        Assert.Equal(PanelRefusalReason.ServerRejected, (await panel.Plugin.ListAccountsAsync(new(panel.Server, null, "bad cursor"), None)).Reason);
        // A cursor past every name is not refused; it gives an empty page.
        Assert.Empty((await panel.Plugin.ListAccountsAsync(new(panel.Server, null, "zzz.example"), None)).Accounts);
    }

    [Theory]
    [InlineData("""{"status":"error","error":"Remote program create-login-link does not exist"}""", PanelOperationOutcome.NotSupported)]
    [InlineData("""{"status":"success","output":"https://127.0.0.1:10000/login"}""", PanelOperationOutcome.Refused)]
    [InlineData("""{"status":"failure","error":"No links today"}""", PanelOperationOutcome.Refused)]
    public async Task Sso_is_not_supported_without_the_program_and_refused_without_a_panel_link(string answer, PanelOperationOutcome outcome)
    {
        // The list-domains answer lets the lookup find ann. Every other program gets the row's
        // answer.
        var panel = Panel.Answering(form => form.StartsWith("program=list-domains")
            ? """{"status":"success","data":[{"name":"ann.example","values":{"username":["ann"]}}]}"""
            : answer);

        var result = await panel.Plugin.CreateSsoLinkAsync(new(panel.Server, new("ann.example")), None);

        // Only refused outcomes carry a reason, and that reason is always ServerRejected.
        // NotSupported has none.
        Assert.Equal((outcome, outcome == PanelOperationOutcome.Refused ? PanelRefusalReason.ServerRejected : (PanelRefusalReason?)null), (result.Outcome, result.Reason));
    }

    [Fact]
    public async Task A_refusal_the_plugin_cannot_read_is_raised_not_returned()
    {
        // The account exists, but every other program answers with a failure text the plug-in has
        // no mapping for.
        var panel = Panel.Answering(form => form.StartsWith("program=list-domains")
            ? """{"status":"success","data":[{"name":"ann.example","values":{}}]}"""
            : """{"status":"failure","error":"Something odd happened"}""");

        var write = await Assert.ThrowsAsync<VirtualminPanelException>(
            () => panel.Plugin.ChangePasswordAsync(new(panel.Server, new("ann.example"), "pw"), None));
        var read = await Assert.ThrowsAsync<VirtualminPanelException>(() => panel.Plugin.ListPackagesAsync(new(panel.Server), None));

        // The same unknown failure is raised with a different kind for a write and for a read,
        // rather than being returned as a refusal.
        Assert.Equal((VirtualminFailureKind.UnrecognisedRefusal, VirtualminFailureKind.ReadRefused), (write.Kind, read.Kind));
        // The connection check does not raise here. It turns the same failure into a
        // ServerRejected refusal.
        Assert.Equal(PanelRefusalReason.ServerRejected, (await panel.Plugin.CheckConnectionAsync(panel.Server, None)).Reason);
    }

    /// <summary>
    /// Collects every domain= value from the raw form text. The values are not URL-decoded, which
    /// suits these names made only of letters, digits and dots.
    /// </summary>
    private static IEnumerable<string> Domains(string form)
        => form.Split('&').Where(pair => pair.StartsWith("domain=")).Select(pair => pair["domain=".Length..]);

    private static Task<PanelCreateResult> CreateAsync(
        Panel panel, PanelAccountLevel? level, string user, string domain, string password, string package, string quota)
    {
        // An empty quota sends no options at all. The client email is always "not an email", and
        // bob's create-domain is still sent with it.
        var options = quota.Length == 0 ? new Dictionary<string, string>() : new() { ["diskQuotaMb"] = quota };
        return panel.Plugin.CreateAccountAsync(
            new(panel.Server, level, user, domain, password, new(package), new("not an email", null), options), None);
    }
}
