/*
 * Joins VirtualminPanelPlugin to a transport the tests can observe. Transport hands out
 * HttpClients whose Handler decodes and records every request body in Forms. The request then goes
 * either over real HTTP or to an answer function supplied by the test. Panel builds the plugin
 * with that transport and a fixed server connection. StartAsync points it at a local
 * VirtualminStandIn app on a free port, Answering points it at canned replies, and DisposeAsync
 * stops the app.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Virtualmin.StandIn;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Tests;

/// <summary>The host's transport: real HTTP, or the answers a test gives.</summary>
internal sealed class Transport(Func<HttpRequestMessage, string, Task<HttpResponseMessage>>? answer = null) : IPanelTransport
{
    /// <summary>
    /// Decoded form bodies in send order; Handler locks the list when adding because several
    /// clients may send at once.
    /// </summary>
    public List<string> Forms { get; } = [];

    /// <summary>
    /// Returns a new client on every call, all sharing this transport's Forms list and answer
    /// function; the server argument is not used to choose a route.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection server) => new(new Handler(this, answer) { InnerHandler = new HttpClientHandler() });

    /// <summary>
    /// Builds a UTF-8 JSON response, 200 unless another status is given, for use by answer
    /// functions.
    /// </summary>
    public static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>Notes each form sent, then answers it with the test's answer or over HTTP.</summary>
    private sealed class Handler(Transport transport, Func<HttpRequestMessage, string, Task<HttpResponseMessage>>? answer) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Each request body is read and URL-decoded, so tests compare readable text such as
            // why=late payment.
            var form = WebUtility.UrlDecode(await request.Content!.ReadAsStringAsync(ct));
            lock (transport.Forms)
            {
                transport.Forms.Add(form);
            }

            // With no answer function the request goes on to the inner HttpClientHandler;
            // otherwise the test's answer is awaited, with WaitAsync still honouring cancellation.
            var response = answer is null ? await base.SendAsync(request, ct) : await answer(request, form).WaitAsync(ct);
            // Canned responses arrive with no request attached, so the request is filled in for
            // any code that reads response.RequestMessage.
            response.RequestMessage ??= request;
            return response;
        }
    }
}

/// <summary>The plug-in as the host joins it, against the Virtualmin stand-in or a test's own answers.</summary>
internal sealed class Panel : IAsyncDisposable
{
    private WebApplication? _standIn;

    private Panel(Transport transport, TimeProvider time, int port)
    {
        Transport = transport;
        Server = new PanelServerConnection(null, "127.0.0.1", port, false, "panel-admin", "stand-in-secret");
        Plugin = new VirtualminPanelPlugin(transport, time, NullLoggerFactory.Instance);
    }

    public Transport Transport { get; }

    public PanelServerConnection Server { get; }

    public VirtualminPanelPlugin Plugin { get; }

    public static async Task<Panel> StartAsync()
    {
        // Port 0 lets the OS pick a free port, which is read back from app.Urls once the app has
        // started.
        var app = VirtualminStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new Panel(new Transport(), TimeProvider.System, new Uri(app.Urls.First()).Port) { _standIn = app };
    }

    public static Panel Answering(Func<HttpRequestMessage, string, Task<HttpResponseMessage>> answer, TimeProvider? time = null)
        => new(new Transport(answer), time ?? TimeProvider.System, 10000);

    /// <summary>
    /// Shorter form of Answering: the function sees only the decoded body and returns JSON text,
    /// which is sent as a 200 response.
    /// </summary>
    public static Panel Answering(Func<string, string> body) => Answering((_, form) => Task.FromResult(Transport.Json(body(form))));

    public async ValueTask DisposeAsync()
    {
        // Panels built by Answering have no app to stop.
        if (_standIn is not null)
        {
            await _standIn.DisposeAsync();
        }
    }
}
