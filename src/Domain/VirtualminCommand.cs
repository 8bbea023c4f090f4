using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain
{
    /// <summary>
    /// A request: which programme to run on the panel, and its parameters.
    /// </summary>
    internal sealed record VirtualminCommand(VirtualminProgram Program, IReadOnlyList<VirtualminParameter> Parameters);
}
