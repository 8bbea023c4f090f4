/*
 * Pins how VirtualminApiClient.SendAsync turns an HTTP exchange into either a VirtualminReply or a
 * VirtualminPanelException. Each test builds a fresh client over a Transport whose handler fakes
 * the answer, then sends one fixed password-change command to one fixed HTTPS endpoint. It checks
 * the parsed reply, or the exception's Kind and Status. Between them the tests map HTTP status,
 * body shape, size, answering host and timing onto failure kinds. They also show that only the
 * caller's own cancellation comes out as a cancellation.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Virtualmin.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Tests;

/// <summary>How VirtualminApiClient reads what comes back over HTTP.</summary>
public sealed class ApiClientTests
{
    /// <summary>
    /// The connection gives no IP and no port. The expected URL in the first test therefore shows
    /// the endpoint falling back to HTTPS on port 10000 and the remote.cgi path. From can give
    /// null; the flow tests show the plug-in turning that into a NoTransport refusal.
    /// </summary>
    private static readonly VirtualminEndpoint Endpoint =
        VirtualminEndpoints.From(new PanelServerConnection("panel.example", null, null, true, "admin", "pw"))!;

    private static readonly VirtualminCommand Command = VirtualminCommands.ChangePassword("ann.example", "hunter2");

    [Fact]
    public async Task A_reply_carries_the_listing_and_a_refusal_is_returned_with_its_text()
    {
        var sent = new List<HttpRequestMessage>();
        var reply = await SendAsync((request, _) =>
        {
            sent.Add(request);
            // The status is "SUCCESS" in capitals and is still read as success, so the status word
            // is matched without regard to case.
            return Task.FromResult(Transport.Json("""{"status":"SUCCESS","data":[{"name":"a","values":{"x":["1"]}}],"output":"ok"}"""));
        });
        var refused = await SendAsync(_ => Transport.Json("""{"status":"failure","error":"Bad hunter2"}"""));

        // The first send's request is checked for its URL and for the Basic header built from the
        // connection's login.
        Assert.Equal(("https://panel.example:10000/virtual-server/remote.cgi", "Basic YWRtaW46cHc="), (sent[0].RequestUri!.AbsoluteUri, sent[0].Headers.Authorization!.ToString()));
        Assert.Equal(("a", "1", "ok"), (reply.Entries[0].Name, reply.Entries[0].First("x"), reply.Output));
        // A failure answer is not raised; it comes back as a Failure reply carrying the panel's
        // error text word for word.
        Assert.Equal(VirtualminReply.Failure("Bad hunter2"), refused);
    }

    /// <summary>
    /// The rows cover each case. 401 and 403 mean the login was rejected. A success body under
    /// status 500 is still UnexpectedStatus. HTML, a JSON null, an unknown status word or a null
    /// inside a values array are malformed. A generic "error" is malformed too, and only the two
    /// known error texts become AccessDenied and ProgramMissing.
    /// </summary>
    [Theory]
    [InlineData(401, "", VirtualminFailureKind.CredentialsRejected)]
    [InlineData(403, "", VirtualminFailureKind.CredentialsRejected)]
    [InlineData(500, """{"status":"success"}""", VirtualminFailureKind.UnexpectedStatus)]
    [InlineData(200, "<html>login</html>", VirtualminFailureKind.MalformedAnswer)]
    [InlineData(200, "null", VirtualminFailureKind.MalformedAnswer)]
    [InlineData(200, """{"status":"maybe"}""", VirtualminFailureKind.MalformedAnswer)]
    [InlineData(200, """{"status":"success","data":[{"name":"a","values":{"x":[null]}}]}""", VirtualminFailureKind.MalformedAnswer)]
    [InlineData(200, """{"status":"error","error":"Something broke"}""", VirtualminFailureKind.MalformedAnswer)]
    [InlineData(200, """{"status":"error","error":"You are not allowed to run remote commands"}""", VirtualminFailureKind.AccessDenied)]
    [InlineData(200, """{"status":"Error","error":"Remote program modify-domain does not exist"}""", VirtualminFailureKind.ProgramMissing)]
    public async Task An_answer_that_is_not_a_reply_is_raised_by_kind(int status, string body, object kind)
    {
        // Status is the HTTP status the handler answered with, so the malformed rows report 200
        // rather than null.
        var failure = await Assert.ThrowsAsync<VirtualminPanelException>(() => SendAsync(_ => Transport.Json(body, (HttpStatusCode)status)));

        Assert.Equal(((VirtualminFailureKind)kind, status), (failure.Kind, failure.Status));
    }

    [Fact]
    public async Task A_body_past_the_limit_or_from_another_host_is_refused()
    {
        // The body is one byte over MaxResponseBytes. The response keeps HttpResponseMessage's
        // default status, which is why the assertion expects 200.
        var large = await Assert.ThrowsAsync<VirtualminPanelException>(() => SendAsync(_ => new HttpResponseMessage
        {
            Content = new StreamContent(new MemoryStream(new byte[VirtualminApiClient.MaxResponseBytes + 1])),
        }));
        // The response says it answered a request to port 10001 instead of the endpoint's 10000.
        // The client checks the response's RequestMessage URI, and a differing port alone is
        // enough for UnexpectedHost.
        var elsewhere = await Assert.ThrowsAsync<VirtualminPanelException>(() => SendAsync(_ => new HttpResponseMessage
        {
            RequestMessage = new(HttpMethod.Post, "https://panel.example:10001/virtual-server/remote.cgi"),
            Content = new StringContent("""{"status":"success"}"""),
        }));
        // No response ever exists here, so the TransportFailed exception carries a null Status.
        var broken = await Assert.ThrowsAsync<VirtualminPanelException>(() => SendAsync(_ => throw new HttpRequestException("refused")));

        Assert.Equal((VirtualminFailureKind.ResponseTooLarge, 200), (large.Kind, large.Status));
        Assert.Equal(VirtualminFailureKind.UnexpectedHost, elsewhere.Kind);
        Assert.Equal((VirtualminFailureKind.TransportFailed, (int?)null), (broken.Kind, broken.Status));
    }

    [Fact]
    public async Task Headers_or_a_body_that_do_not_come_in_time_are_timed_out_on_the_clock()
    {
        // Both timeouts are counted on the injected TimeProvider. A FakeTimeProvider that only
        // moves when Advance is called lets the test expire them without waiting in real time.
        var time = new FakeTimeProvider();
        // Each fake releases the semaphore once it has been reached: the headers handler when it
        // is called, and the Stalled body when it is read. The two waits below hold off advancing
        // the clock until both requests are blocked, so that their timers already exist when time
        // moves.
        var waiting = new SemaphoreSlim(0);
        var headers = SendAsync(
            (_, _) =>
            {
                waiting.Release();
                return new TaskCompletionSource<HttpResponseMessage>().Task;
            },
            time);
        var body = SendAsync((_, _) => Task.FromResult(new HttpResponseMessage { Content = new StreamContent(new Stalled(waiting)) }), time);

        await waiting.WaitAsync();
        await waiting.WaitAsync();
        // The clock moves HeadersTimeout plus one second in all. The body call, whose headers came
        // at once, must also have timed out by then, so its body allowance fits inside that span.
        time.Advance(VirtualminApiClient.HeadersTimeout);
        time.Advance(TimeSpan.FromSeconds(1));

        // WaitAsync with ten real seconds keeps the test from hanging if a timeout never fires.
        Assert.Equal(VirtualminFailureKind.TimedOut, (await Assert.ThrowsAsync<VirtualminPanelException>(() => headers.WaitAsync(TimeSpan.FromSeconds(10)))).Kind);
        var late = await Assert.ThrowsAsync<VirtualminPanelException>(() => body.WaitAsync(TimeSpan.FromSeconds(10)));
        // The late body keeps status 200, because headers had arrived before the read stalled.
        Assert.Equal((VirtualminFailureKind.TimedOut, 200), (late.Kind, late.Status));
    }

    [Fact]
    public async Task The_callers_own_cancellation_stays_a_cancellation()
    {
        // The transport cancels the caller's own token and then never answers. Only that
        // cancellation can end the call, and it must surface as an OperationCanceledException
        // rather than a VirtualminPanelException of kind TimedOut.
        using var cancel = new CancellationTokenSource();
        var client = new VirtualminApiClient(
            new Transport(async (_, _) =>
            {
                await cancel.CancelAsync();
                return await new TaskCompletionSource<HttpResponseMessage>().Task;
            }),
            TimeProvider.System,
            NullLogger<VirtualminApiClient>.Instance);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SendAsync(Endpoint, Command, cancel.Token));
    }

    private static Task<VirtualminReply> SendAsync(Func<HttpRequestMessage, HttpResponseMessage> answer)
        => SendAsync((request, _) => Task.FromResult(answer(request)));

    /// <summary>
    /// A new client is built for every send, so no state carries between calls. The system clock is
    /// used unless a test passes its own.
    /// </summary>
    private static Task<VirtualminReply> SendAsync(Func<HttpRequestMessage, string, Task<HttpResponseMessage>> answer, TimeProvider? time = null)
        => new VirtualminApiClient(new Transport(answer), time ?? TimeProvider.System, NullLogger<VirtualminApiClient>.Instance)
            .SendAsync(Endpoint, Command, CancellationToken.None);

    /// <summary>A body that never comes.</summary>
    private sealed class Stalled(SemaphoreSlim reading) : MemoryStream
    {
        /// <summary>
        /// Only the Memory&lt;byte&gt; overload of ReadAsync is overridden, so the body test relies
        /// on the client reading through it. The read signals the test and then waits until the
        /// client's token is cancelled.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            reading.Release();
            await Task.Delay(Timeout.Infinite, ct);
            return 0;
        }
    }
}
