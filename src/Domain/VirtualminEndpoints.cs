using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>Finds the Virtualmin API for a server record.</summary>
internal static class VirtualminEndpoints
{
    /// <summary>Virtualmin's port where the record gives none.</summary>
    public const int DefaultPort = 10000;

    /// <summary>The endpoint, or null where the record has no usable address or no login.</summary>
    public static VirtualminEndpoint? From(PanelServerConnection server)
    {
        var host = string.IsNullOrWhiteSpace(server.Hostname) ? server.IpAddress?.Trim() : server.Hostname.Trim();
        var port = server.Port ?? DefaultPort;
        if (string.IsNullOrEmpty(host)
            || Uri.CheckHostName(host) == UriHostNameType.Unknown
            || port is < 1 or > 65535
            || string.IsNullOrEmpty(server.Username)
            || string.IsNullOrEmpty(server.Password))
        {
            return null;
        }

        var address = new UriBuilder(server.UseHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, host, port).Uri;
        return new VirtualminEndpoint(address, server.Username, server.Password, server);
    }
}
