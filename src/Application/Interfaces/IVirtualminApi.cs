using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Application.Interfaces;

/// <summary>
/// The single seam through which every Virtualmin program is driven.
/// </summary>
internal interface IVirtualminApi
{
    /// <summary>
    /// Sends one program's <c>program=value</c> pairs and reports what the panel made of them.
    /// </summary>
    Task<VirtualminReply> SendAsync(VirtualminEndpoint endpoint, VirtualminCommand command, CancellationToken ct);
}
