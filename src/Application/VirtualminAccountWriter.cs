namespace Renrelia.Hostpanel.Plugins.Virtualmin.Application;

using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Virtualmin.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;

/// <summary>The account half of the panel: who is hosted, what they may consume, and that they exist only while paid for.</summary>
internal sealed class VirtualminAccountWriter
{
    private readonly IVirtualminApi _api;
    private readonly VirtualminDirectory _directory;

    public VirtualminAccountWriter(IVirtualminApi api, VirtualminDirectory directory)
    {
        _api = api;
        _directory = directory;
    }

    public Task<PanelCreateResult> CreateAsync(PanelCreateAccountContext context, CancellationToken ct)
        => VirtualminAccess.RunAsync(context.Server, endpoint => CreateOnAsync(endpoint, context, ct), PanelCreateResult.Refused);

    /// <summary>
    /// A refused disable on an account that is already disabled is reported as AlreadyDone.
    /// </summary>
    public Task<PanelActionResult> SuspendAsync(PanelSuspendContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service, (endpoint, domain) => this.MoveToStateAsync(
            endpoint,
            domain,
            VirtualminCommands.DisableDomain(domain, context.Reason),
            found => found.IsDisabled,
            PanelActionResult.NotFound,
            ct));

    /// <summary>
    /// A refused enable on an account that is already enabled is reported as AlreadyDone.
    /// </summary>
    public Task<PanelActionResult> UnsuspendAsync(PanelAccountContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service, (endpoint, domain) => this.MoveToStateAsync(
            endpoint,
            domain,
            VirtualminCommands.EnableDomain(domain),
            found => !found.IsDisabled,
            PanelActionResult.NotFound,
            ct));

    public Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct)
        => this.OnExistingAccountAsync(
            context.Server,
            context.Service,
            (endpoint, current) => ChangePlanOnAsync(endpoint, current, context.Package.Name, context.ProductOptions, ct),
            ct);

    public Task<PanelActionResult> TerminateAsync(PanelTerminateContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service, (endpoint, domain) => TerminateOnAsync(endpoint, domain, ct));

    public Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service, (endpoint, domain) => ChangePasswordOnAsync(endpoint, domain, context.NewPassword, ct));

    /// <summary>
    /// Virtualmin reports every failure in one free-text <c>error</c> field, so the plugin has to turn that text into one of the shared
    /// classifications the connectors look up. A refusal nobody recognised is thrown as an exception
    /// instead: a reply the plugin cannot tell apart is a reason for an operator to look, not for the platform to withdraw an offering.
    /// </summary>
    private static PanelRefusalReason Refusal(VirtualminReply reply, VirtualminCommand command)
        => VirtualminRefusals.Classify(reply.Error, command)
           ?? throw new VirtualminPanelException(
               command.Program,
               Domain.Enums.VirtualminFailureKind.UnrecognisedRefusal,
               message: "the panel refused the call for a reason the plugin does not recognise");

    private static Task<PanelActionResult> OnAccountAsync(
        PanelServerConnection server,
        PanelService service,
        Func<VirtualminEndpoint, string, Task<PanelActionResult>> run)
        => VirtualminAccess.RunAsync(
            server,
            endpoint => VirtualminDomainRules.TryNormalizeDomain(service.ProvisioningRef, out var domain)
                ? run(endpoint, domain)
                : Task.FromResult(PanelActionResult.Refused(PanelRefusalReason.InvalidDomainName)),
            PanelActionResult.Refused);

    /// <summary>
    /// The requested domain has already been normalized, so this is an exact comparison with the
    /// stored name.
    /// </summary>
    private static PanelCreateResult OwnedAccount(VirtualminEndpoint endpoint, VirtualminDomain existing, string requestedDomain)
        => existing.Name == requestedDomain
            ? PanelCreateResult.AlreadyExists(existing.Name, existing.Name, endpoint.ControlPanelUrl)
            : PanelCreateResult.Refused(PanelRefusalReason.InvalidRequest);

    private static bool IsOnPlan(VirtualminDomain account, string plan)
        => string.Equals(account.PlanName, plan, StringComparison.Ordinal);

    private Task<PanelActionResult> OnExistingAccountAsync(
        PanelServerConnection server,
        PanelService service,
        Func<VirtualminEndpoint, VirtualminDomain, Task<PanelActionResult>> run,
        CancellationToken ct)
    {
        return OnAccountAsync(
            server,
            service,
            async (endpoint, domain) =>
            {
                var account = await _directory.FindDomainAsync(endpoint, domain, ct).ConfigureAwait(false);
                // A missing account is reported as NotFound before the operation sees it, so the
                // operation always gets a found account.
                return account is null
                    ? PanelActionResult.NotFound()
                    : await run(endpoint, account).ConfigureAwait(false);
            });
    }

    private async Task<PanelCreateResult> CreateOnAsync(VirtualminEndpoint endpoint, PanelCreateAccountContext context, CancellationToken ct)
    {
        // Every local check runs before the panel is called, so a malformed request never reaches
        // Virtualmin.
        if (!VirtualminAccountLevels.IsSupported(context.Level))
        {
            return PanelCreateResult.Refused(PanelRefusalReason.RequestedFeatureNotOffered);
        }

        if (!VirtualminDomainRules.IsUsername(context.Username))
        {
            return PanelCreateResult.Refused(PanelRefusalReason.InvalidRequest);
        }

        if (!VirtualminDomainRules.TryNormalizeDomain(context.DomainName, out var domain))
        {
            return PanelCreateResult.Refused(PanelRefusalReason.InvalidDomainName);
        }

        if (!VirtualminDomainRules.IsPassword(context.Password))
        {
            return PanelCreateResult.Refused(PanelRefusalReason.WeakPassword);
        }

        if (!VirtualminProductOptions.TryRead(context.ProductOptions, out var options))
        {
            return PanelCreateResult.Refused(PanelRefusalReason.RequestedFeatureNotOffered);
        }

        // The lookup is by username, not domain, so a retry after a lost reply or a crash settles
        // the existing account instead of creating a second one.
        var existing = await _directory.FindByUsernameAsync(endpoint, context.Username, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            return await OwnedWithLimitsAsync(endpoint, existing, domain, options, ct).ConfigureAwait(false);
        }

        // A plan is resolved only for a new account; an existing one keeps its plan here.
        var plan = await _directory.ResolvePlanAsync(endpoint, context.Package.Name, ct).ConfigureAwait(false);
        if (plan is null)
        {
            return PanelCreateResult.Refused(PanelRefusalReason.PackageNotFoundOnPanel);
        }

        // An unusable contact address is left out rather than refusing the whole create.
        var contactEmail = VirtualminDomainRules.IsEmail(context.Client.Email) ? context.Client.Email : null;
        var command = VirtualminCommands.CreateDomain(domain, context.Username, context.Password, plan, contactEmail, context.Client.Name);
        var reply = await _api.SendAsync(endpoint, command, ct).ConfigureAwait(false);

        if (reply.Succeeded)
        {
            // Null current limits force every configured limit onto the new account. If this call
            // is refused, the account still exists; a retried create finds it by username and
            // settles the limits there.
            var limits = await ApplyLimitsAsync(endpoint, domain, diskLimitBytes: null, bandwidthLimitBytes: null, options, ct)
                .ConfigureAwait(false);
            if (limits.Refusal is { } refusal)
            {
                return PanelCreateResult.Refused(refusal);
            }

            if (options.LetsEncrypt)
            {
                // Asking for a certificate is a courtesy added after the fact: the account is
                // already hosted, and a CA having a bad day must not be reported as a failed provision.
                await RequestCertificateAsync(endpoint, domain, ct).ConfigureAwait(false);
            }

            return PanelCreateResult.Created(domain, endpoint.ControlPanelUrl);
        }

        // Lost a race with another provision for the same customer: settle it instead of
        // reporting a failure for work that now exists.
        existing = await _directory.FindByUsernameAsync(endpoint, context.Username, ct).ConfigureAwait(false);

        // The username is still free, so the refusal was real and is classified; an unrecognised
        // one throws instead of returning.
        return existing is not null
            ? await OwnedWithLimitsAsync(endpoint, existing, domain, options, ct).ConfigureAwait(false)
            : PanelCreateResult.Refused(Refusal(reply, command));
    }

    /// <summary>
    /// An account that is already hosted -- created here, or one this customer and this plugin hosted before a crash cut us off
    /// after the server had run. The limits are the one thing <c>create-domain</c> could not be sent, so they are what we settle.
    /// </summary>
    private async Task<PanelCreateResult> OwnedWithLimitsAsync(
        VirtualminEndpoint endpoint,
        VirtualminDomain existing,
        string requestedDomain,
        VirtualminProductOptions options,
        CancellationToken ct)
    {
        var result = OwnedAccount(endpoint, existing, requestedDomain);

        // Only a matching domain goes on to the limits; a username that holds a different domain
        // is returned as InvalidRequest without touching that account.
        if (result.Outcome != PanelOperationOutcome.AlreadyInState)
        {
            return result;
        }

        // The account's current limits are passed so that only the limits that differ are sent
        // again.
        var (_, refusal) = await ApplyLimitsAsync(endpoint, existing.Name, existing.DiskLimitBytes, existing.BandwidthLimitBytes, options, ct)
            .ConfigureAwait(false);

        return refusal is { } reason
            ? PanelCreateResult.Refused(reason)
            : result;
    }

    private async Task<PanelActionResult> ChangePlanOnAsync(
        VirtualminEndpoint endpoint,
        VirtualminDomain current,
        string package,
        IReadOnlyDictionary<string, string> rawOptions,
        CancellationToken ct)
    {
        if (!VirtualminProductOptions.TryRead(rawOptions, out var options))
        {
            return PanelActionResult.Refused(PanelRefusalReason.RequestedFeatureNotOffered);
        }

        // When the account is already on the package, the name is used without a directory lookup.
        var plan = IsOnPlan(current, package)
            ? package
            : await _directory.ResolvePlanAsync(endpoint, package, ct).ConfigureAwait(false);
        if (plan is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.PackageNotFoundOnPanel);
        }

        // The package is already resolved, so that question is settled either way; what is left to settle is the limits.
        if (IsOnPlan(current, plan))
        {
            // Applied false means nothing needed to change, which is reported as AlreadyDone
            // rather than Done.
            var (applied, refusal) = await ApplyLimitsAsync(endpoint, current.Name, current.DiskLimitBytes, current.BandwidthLimitBytes, options, ct)
                .ConfigureAwait(false);

            return refusal is { } reason
                ? PanelActionResult.Refused(reason)
                : applied ? PanelActionResult.Done() : PanelActionResult.AlreadyDone();
        }

        var moved = await this.MoveToStateAsync(
                endpoint,
                current.Name,
                VirtualminCommands.ChangePlan(current.Name, plan),
                found => IsOnPlan(found, plan),
                PanelActionResult.NotFound,
                ct)
            .ConfigureAwait(false);

        // NotFound and Refused are returned before any limits are sent, so limits only change on
        // an account that is on the requested plan.
        if (moved.Outcome is not (PanelOperationOutcome.Succeeded or PanelOperationOutcome.AlreadyInState))
        {
            return moved;
        }

        // The plan is only part of what the customer bought: the disk and bandwidth allowances ride
        // along on every purchase too, and leaving them behind would upgrade the plan while
        // quietly keeping the lower limits.
        var (_, limitsRefusal) = await ApplyLimitsAsync(endpoint, current.Name, diskLimitBytes: null, bandwidthLimitBytes: null, options, ct)
            .ConfigureAwait(false);

        // When the limits succeed, the plan move's own outcome is kept, so AlreadyDone from the
        // move still reads as AlreadyDone.
        return limitsRefusal is { } refused
            ? PanelActionResult.Refused(refused)
            : moved;
    }

    /// <summary>
    /// Puts the account's limits where the plan's own cannot go far enough: the disk quota and the
    /// traffic allowance are sold alongside the plan, and Virtualmin stores them apart from it.
    /// Limits that already match the account's current values are not sent again.
    /// </summary>
    private async Task<(bool Applied, PanelRefusalReason? Refusal)> ApplyLimitsAsync(
        VirtualminEndpoint endpoint,
        string domain,
        long? diskLimitBytes,
        long? bandwidthLimitBytes,
        VirtualminProductOptions options,
        CancellationToken ct)
    {
        // The quota is sold in 1024-byte blocks and the account reports bytes, so 2048 blocks
        // match a disk limit of 2,097,152. A match is dropped from the command; a null current
        // limit never matches, so every configured limit is sent. The multiply is done in long so
        // a large block count does not wrap.
        var quotaBlocks = options.QuotaBlocks is { } quota && quota * VirtualminFigures.QuotaBlockBytes == diskLimitBytes ? null : options.QuotaBlocks;
        var bandwidthBytes = options.BandwidthBytes is { } bandwidth && bandwidth == bandwidthLimitBytes ? null : options.BandwidthBytes;

        // Nothing differs, so no call is made and Applied is false, which a same-plan change
        // reports as AlreadyDone.
        if (quotaBlocks is null && bandwidthBytes is null)
        {
            return (false, null);
        }

        var command = VirtualminCommands.ChangeLimits(domain, quotaBlocks, bandwidthBytes);
        var reply = await _api.SendAsync(endpoint, command, ct).ConfigureAwait(false);

        // Applied means a command went out, not that it succeeded, so callers must check the
        // refusal before reading Applied.
        return reply.Succeeded
            ? (true, null)
            : (true, Refusal(reply, command));
    }

    private async Task RequestCertificateAsync(VirtualminEndpoint endpoint, string domain, CancellationToken ct)
        => await _api.SendAsync(endpoint, VirtualminCommands.GenerateLetsEncryptCert(domain), ct).ConfigureAwait(false);

    /// <summary>
    /// Sends a command that moves the account into a state; when the panel refuses, the account is looked up so that one already
    /// in the wanted state counts as done and one that is gone is reported through <paramref name="whenMissing"/>.
    /// </summary>
    private async Task<PanelActionResult> MoveToStateAsync(
        VirtualminEndpoint endpoint,
        string domain,
        VirtualminCommand command,
        Func<VirtualminDomain, bool> isInState,
        Func<PanelActionResult> whenMissing,
        CancellationToken ct)
    {
        var reply = await _api.SendAsync(endpoint, command, ct).ConfigureAwait(false);
        if (reply.Succeeded)
        {
            return PanelActionResult.Done();
        }

        var onPanel = await _directory.FindDomainAsync(endpoint, domain, ct).ConfigureAwait(false);
        if (onPanel is null)
        {
            return whenMissing();
        }

        // The account is checked only after a refusal. One already in the wanted state counts as
        // AlreadyDone; otherwise the refusal is classified, and an unrecognised one throws.
        return isInState(onPanel) ? PanelActionResult.AlreadyDone() : PanelActionResult.Refused(Refusal(reply, command));
    }

    private Task<PanelActionResult> TerminateOnAsync(VirtualminEndpoint endpoint, string domain, CancellationToken ct)
        // A found domain is an account still hosted; already gone is the outcome asked for.
        => this.MoveToStateAsync(
            endpoint,
            domain,
            VirtualminCommands.DeleteDomain(domain),
            _ => false,
            PanelActionResult.AlreadyDone,
            ct);

    private async Task<PanelActionResult> ChangePasswordOnAsync(VirtualminEndpoint endpoint, string domain, string newPassword, CancellationToken ct)
    {
        // Whether the account exists is checked first, so a missing account reports NotFound
        // rather than WeakPassword.
        if (!VirtualminDomainRules.IsPassword(newPassword))
        {
            return await _directory.FindDomainAsync(endpoint, domain, ct).ConfigureAwait(false) is null
                ? PanelActionResult.NotFound()
                : PanelActionResult.Refused(PanelRefusalReason.WeakPassword);
        }

        var command = VirtualminCommands.ChangePassword(domain, newPassword);
        var reply = await _api.SendAsync(endpoint, command, ct).ConfigureAwait(false);

        if (reply.Succeeded)
        {
            return PanelActionResult.Done();
        }

        // An unchanged call would have to mean the scheme itself already holds this password, but the command is sent
        // precisely because the portal one may not, so the refusal stands even for an account we know exists.
        return await _directory.FindDomainAsync(endpoint, domain, ct).ConfigureAwait(false) is null
            ? PanelActionResult.NotFound()
            : PanelActionResult.Refused(Refusal(reply, command));
    }
}
