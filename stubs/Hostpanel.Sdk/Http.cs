// Stand-in for the host program's plug-in SDK (Hostpanel.Sdk), which no registry serves:
// only the members that the Virtualmin plug-in calls.
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>The host's HTTP set-up for one panel server.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient(PanelServerConnection server);
}

public enum PluginHttpFault
{
    TooLarge,
    UnexpectedHost,
    Transport,
    TimedOut,
}

public sealed class PluginHttpException(PluginHttpFault fault, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>
/// Sends and reads with deadlines on the given clock. Each fault is a <see cref="PluginHttpException"/>;
/// the caller's own cancellation stays an <see cref="OperationCanceledException"/>.
/// </summary>
public sealed class PluginHttp(TimeProvider timeProvider)
{
    /// <summary>Sends the request and waits for the answer's headers, no longer than <paramref name="headersTimeout"/>.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan headersTimeout, CancellationToken ct)
        => WithDeadlineAsync(
            token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token),
            headersTimeout,
            ct);

    /// <summary>Refuses an answer whose final address, after any redirects, is not the panel's scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expected)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null
            || !string.Equals(final.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
            || final.Port != expected.Port)
        {
            throw new PluginHttpException(PluginHttpFault.UnexpectedHost, "The answer came from another address.");
        }
    }

    /// <summary>Reads the whole body, refusing one past <paramref name="maxBytes"/> or slower than <paramref name="timeout"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
        => WithDeadlineAsync(
            async token =>
            {
                if (response.Content.Headers.ContentLength > maxBytes)
                {
                    throw TooLarge();
                }

                await using var stream = await response.Content.ReadAsStreamAsync(token);
                using var body = new MemoryStream();
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, token)) > 0)
                {
                    if (body.Length + read > maxBytes)
                    {
                        throw TooLarge();
                    }

                    body.Write(buffer, 0, read);
                }

                return body.ToArray();
            },
            timeout,
            ct);

    private static PluginHttpException TooLarge() => new(PluginHttpFault.TooLarge, "The answer is larger than allowed.");

    private async Task<T> WithDeadlineAsync<T>(Func<CancellationToken, Task<T>> run, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = new CancellationTokenSource(timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            return await run(linked.Token);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            // Either our deadline or the client's own time-out ended the wait.
            throw new PluginHttpException(PluginHttpFault.TimedOut, "The answer did not arrive in time.", exception);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, "The connection failed.", exception);
        }
    }
}
