// Stand-in for the host program's plug-in SDK (Hostpanel.Sdk), which no registry serves:
// only the members that the Virtualmin plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The level an account is held at; none (null) is the whole account.</summary>
public enum PanelAccountLevel
{
    Reseller,
    User,
}

/// <summary>Why a panel refused a job.</summary>
public enum PanelRefusalReason
{
    NoTransport,
    AccessDenied,
    UnknownProvisioningRef,
    ServerRejected,
    InvalidDomainName,
    InvalidRequest,
    RequestedFeatureNotOffered,
    WeakPassword,
    PackageNotFoundOnPanel,
    InvalidPassword,
    InvalidIdentity,
    InvalidDomain,
    AtLocalLimit,
}

public enum PanelAccountStatus
{
    Active,
    Suspended,
}

/// <summary>How a job ended.</summary>
public enum PanelOperationOutcome
{
    Succeeded,
    AlreadyInState,
    NotFound,
    NotSupported,
    Refused,
}
