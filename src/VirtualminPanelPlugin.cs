/*
 * Gives the host program one object for every Virtualmin job. The constructor builds a single API
 * client from the host's transport, clock and logger, and shares it among a directory and three
 * job classes. Each public method then hands the call straight on: account changes go to the
 * writer, reads and listings to the reader, SSO links and login details to the login class, and
 * the connection check to the directory. Beyond those four objects the plug-in keeps no state, so
 * the same instance can serve any server named in a context.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Virtualmin.Application;
using Renrelia.Hostpanel.Plugins.Virtualmin.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.Virtualmin;

/// <summary>
/// The plug-in as the host program calls it: built from what the host hands in, it joins the
/// Virtualmin classes and hands each job on to them.
/// </summary>
public sealed class VirtualminPanelPlugin
{
    private readonly VirtualminDirectory _directory;
    private readonly VirtualminAccountReader _reader;
    private readonly VirtualminAccountWriter _writer;
    private readonly VirtualminAccountLogins _logins;

    /// <summary>
    /// The directory has to be built first, because the reader, writer and logins all take it. The
    /// writer and logins also take the same client, so every job sends through one
    /// VirtualminApiClient and one logger.
    /// </summary>
    public VirtualminPanelPlugin(IPanelTransport transport, TimeProvider timeProvider, ILoggerFactory loggerFactory)
    {
        var api = new VirtualminApiClient(transport, timeProvider, loggerFactory.CreateLogger<VirtualminApiClient>());
        _directory = new VirtualminDirectory(api);
        // The reader is handed no API client. Whatever it reads from the panel comes through the
        // shared directory, and it gets its own TimeProvider.
        _reader = new VirtualminAccountReader(_directory, timeProvider);
        _writer = new VirtualminAccountWriter(api, _directory);
        _logins = new VirtualminAccountLogins(api, _directory);
    }

    public Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct)
        => _writer.CreateAsync(context, ct);

    public Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct)
        => _writer.SuspendAsync(context, ct);

    public Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct)
        => _writer.UnsuspendAsync(context, ct);

    public Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct)
        => _writer.TerminateAsync(context, ct);

    public Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct)
        => _writer.ChangePackageAsync(context, ct);

    public Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct)
        => _writer.ChangePasswordAsync(context, ct);

    /// <summary>
    /// FlowTests expects an empty ProvisioningRef to come back as an UnknownProvisioningRef refusal
    /// rather than as a result that is not found.
    /// </summary>
    public Task<ValueResult<PanelAccount, PanelRefusalReason>> GetAccountAsync(PanelAccountContext context, CancellationToken ct)
        => _reader.GetAccountAsync(context, ct);

    public Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct)
        => _reader.GetUsageAsync(context, ct);

    public Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct)
        => _reader.ListAccountsAsync(context, ct);

    public Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(
        PanelListPackagesContext context,
        CancellationToken ct)
        => _reader.ListPackagesAsync(context, ct);

    /// <summary>
    /// The flow tests pin three outcomes here. A panel that reports create-login-link as missing
    /// gives NotSupported. A returned link that is not on the panel's own address, or a failure
    /// answer, gives a ServerRejected refusal.
    /// </summary>
    public Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct)
        => _logins.CreateSsoLinkAsync(context, ct);

    public Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(PanelAccountContext context, CancellationToken ct)
        => _logins.GetLoginDetailsAsync(context, ct);

    /// <summary>Checks the connection: the panel's version, or refused where the panel gives none.</summary>
    public Task<ValueResult<string, PanelRefusalReason>> CheckConnectionAsync(PanelServerConnection server, CancellationToken ct)
        => VirtualminAccess.RunAsync(
            server,
            async endpoint => await _directory.ReadPanelVersionAsync(endpoint, ct) is { } version
                ? ValueResult<string, PanelRefusalReason>.Done(version)
                : ValueResult<string, PanelRefusalReason>.Refused(PanelRefusalReason.ServerRejected),
            ValueResult<string, PanelRefusalReason>.Refused);
}
