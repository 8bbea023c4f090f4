using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Application;
/// <summary>
/// Gets an endpoint for a server connection and runs a request on it.
///
/// <para>
/// A server with no usable endpoint is refused as having no transport before anything is sent.
/// </para>
///
/// <para>
/// A request the panel turned away is refused as access denied rather than surfaced as a failure.
/// </para>
/// </summary>
internal static class VirtualminAccess
{
    public static async Task<TResult> RunAsync<TResult>(PanelServerConnection server, Func<VirtualminEndpoint, Task<TResult>> run, Func<PanelRefusalReason, TResult> refuse)
    {
        // A server with no endpoint is refused before run is called, so nothing is sent.
        var endpoint = VirtualminEndpoints.From(server);
        if (endpoint is null)
        {
            return refuse(PanelRefusalReason.NoTransport);
        }

        try
        {
            // Only a panel exception of kind AccessDenied becomes a refusal. Other kinds and other
            // exceptions reach the caller.
            return await run(endpoint);
        }
        catch (VirtualminPanelException exception) when (exception.Kind == VirtualminFailureKind.AccessDenied)
        {
            return refuse(PanelRefusalReason.AccessDenied);
        }
    }
}
