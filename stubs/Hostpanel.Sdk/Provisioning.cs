// Stand-in for the host program's plug-in SDK (Hostpanel.Sdk), which no registry serves:
// only the members that the Virtualmin plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The panel server a job runs on: where it is and the login the plug-in acts with.</summary>
/// <param name="Hostname">The host name; the IP address is used where it is blank.</param>
/// <param name="Port">The panel's port, or null for the panel's own default.</param>
public sealed record PanelServerConnection(
    string? Hostname,
    string? IpAddress,
    int? Port,
    bool UseHttps,
    string? Username,
    string? Password);

/// <summary>The hosting service an account was provisioned for.</summary>
public sealed record PanelService(string ProvisioningRef);

public sealed record PanelPackage(string Name);

public sealed record PanelClient(string Email, string? Name);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSsoContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service, string? Reason);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service, string NewPassword);

public sealed record PanelChangePackageContext(
    PanelServerConnection Server,
    PanelService Service,
    PanelPackage Package,
    IReadOnlyDictionary<string, string> ProductOptions);

public sealed record PanelCreateAccountContext(
    PanelServerConnection Server,
    PanelAccountLevel? Level,
    string Username,
    string DomainName,
    string Password,
    PanelPackage Package,
    PanelClient Client,
    IReadOnlyDictionary<string, string> ProductOptions);

public sealed record PanelListAccountsContext(PanelServerConnection Server, PanelAccountLevel? Level, string? Cursor);

public sealed record PanelListPackagesContext(PanelServerConnection Server);

public sealed record PanelPackageDetails(
    string Name,
    long? DiskQuotaBytes,
    long? BandwidthBytes,
    long? Inodes,
    int? EmailAccounts,
    int? Databases,
    int? Websites);

public sealed record PanelAccount(
    string ProvisioningRef,
    string DomainName,
    PanelAccountStatus Status,
    string? PackageName,
    string? ControlPanelUrl);

public sealed record PanelUsage(
    long? DiskUsedBytes,
    long? DiskLimitBytes,
    long? BandwidthUsedBytes,
    long? BandwidthLimitBytes,
    DateTimeOffset ReadAt)
{
    public int? MailboxesLimit { get; init; }

    public int? DatabasesLimit { get; init; }

    public int? DomainsLimit { get; init; }
}

public sealed record PanelLoginDetails(
    string Username,
    string? ClientPassword,
    string DomainName,
    string? ServerIp,
    string? ControlPanelUrl);

public sealed record PanelActionResult(PanelOperationOutcome Outcome, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelOperationOutcome.Succeeded);

    public static PanelActionResult AlreadyDone() => new(PanelOperationOutcome.AlreadyInState);

    public static PanelActionResult NotFound() => new(PanelOperationOutcome.NotFound);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, reason);
}

public sealed record PanelCreateResult(
    PanelOperationOutcome Outcome,
    string? ProvisioningRef = null,
    string? DomainName = null,
    string? ControlPanelUrl = null,
    PanelRefusalReason? Reason = null)
{
    public static PanelCreateResult Created(string provisioningRef, string? controlPanelUrl)
        => new(PanelOperationOutcome.Succeeded, provisioningRef, ControlPanelUrl: controlPanelUrl);

    public static PanelCreateResult AlreadyExists(string provisioningRef, string domainName, string? controlPanelUrl)
        => new(PanelOperationOutcome.AlreadyInState, provisioningRef, domainName, controlPanelUrl);

    public static PanelCreateResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, Reason: reason);
}

public sealed record PanelSsoResult(PanelOperationOutcome Outcome, string? Url = null, PanelRefusalReason? Reason = null)
{
    public static PanelSsoResult Issued(string url) => new(PanelOperationOutcome.Succeeded, url);

    public static PanelSsoResult NotFound() => new(PanelOperationOutcome.NotFound);

    public static PanelSsoResult NotSupported() => new(PanelOperationOutcome.NotSupported);

    public static PanelSsoResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, Reason: reason);
}

public sealed record PanelUsageResult(PanelOperationOutcome Outcome, PanelUsage? Usage = null, PanelRefusalReason? Reason = null)
{
    public static PanelUsageResult Read(PanelUsage usage) => new(PanelOperationOutcome.Succeeded, usage);

    public static PanelUsageResult NotFound() => new(PanelOperationOutcome.NotFound);

    public static PanelUsageResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, Reason: reason);
}

/// <summary>One page of accounts; a null cursor ends the listing.</summary>
public sealed record PanelAccountListResult(
    PanelOperationOutcome Outcome,
    IReadOnlyList<PanelAccount> Accounts,
    string? NextCursor = null,
    PanelRefusalReason? Reason = null)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor)
        => new(PanelOperationOutcome.Succeeded, accounts, nextCursor);

    public static PanelAccountListResult Refused(PanelRefusalReason reason)
        => new(PanelOperationOutcome.Refused, Array.Empty<PanelAccount>(), Reason: reason);
}
