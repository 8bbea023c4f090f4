using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;

/// <summary>
/// A request that could not be completed against the Virtualmin panel.
/// </summary>
internal sealed class VirtualminPanelException(
    VirtualminProgram program,
    VirtualminFailureKind kind,
    int? status = null,
    string? message = null,
    Exception? inner = null)
    : Exception($"Virtualmin {program}: {message}", inner)
{
    /// <summary>The program that was sent.</summary>
    public VirtualminProgram Program { get; } = program;

    /// <summary>What kind of failure this was.</summary>
    public VirtualminFailureKind Kind { get; } = kind;

    /// <summary>The answer's HTTP status, where headers had arrived.</summary>
    public int? Status { get; } = status;
}
