// Stand-in for the host program's plug-in SDK (Hostpanel.Sdk), which no registry serves:
// only the members that the Virtualmin plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>A value read from the panel, or why there is none.</summary>
public sealed record ValueResult<TValue, TReason>(PanelOperationOutcome Outcome, TValue? Value = default, TReason? Reason = null)
    where TReason : struct
{
    public static ValueResult<TValue, TReason> Done(TValue value) => new(PanelOperationOutcome.Succeeded, value);

    public static ValueResult<TValue, TReason> NotFound() => new(PanelOperationOutcome.NotFound);

    public static ValueResult<TValue, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, Reason: reason);
}
