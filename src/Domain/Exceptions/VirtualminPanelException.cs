using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;

/// <summary>
/// A request that could not be completed against the Virtualmin panel.
/// </summary>
internal sealed class VirtualminPanelException(string message, Exception? inner)
    : Exception(message, inner)
{
    /// <summary>What kind of failure this was.</summary>
    public VirtualminFailureKind Kind { get; }
}
