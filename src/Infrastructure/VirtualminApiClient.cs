using System.Net.Http.Headers;
using System.Text.Json;

using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;

using Renrelia.Hostpanel.Plugins.Virtualmin.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Virtualmin.Infrastructure.Dtos;

using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Infrastructure
{
    /// <summary>
    /// The remote API reached with a form POST. The programme travels as a form field
    /// and the answer is JSON. A rejected credential (401/403) or any other unsuccessful
    /// HTTP status is raised; a <c>failure</c> status is surfaced as a refused reply;
    /// an <c>error</c> status is raised when it reports denied remote access or a
    /// missing programme, and any other status is treated as a malformed answer.
    /// </summary>
    internal sealed class VirtualminApiClient : IVirtualminApi
    {
        /// <summary>The time allowed to read an answer body.</summary>
        public static readonly TimeSpan BodyTimeout = TimeSpan.FromSeconds(60);

        /// <summary>The time allowed until the answer's headers arrive.</summary>
        public static readonly TimeSpan HeadersTimeout = TimeSpan.FromSeconds(60);

        /// <summary>The largest answer read.</summary>
        public const int MaxResponseBytes = 16 * 1024 * 1024;

        private const string RemotePath = "/virtual-server/remote.cgi";
        private const string ProgramField = "program";
        private const string JsonField = "json";
        private const string JsonOn = "1";
        private const string BasicScheme = "Basic";
        private const string SuccessStatus = "success";
        private const string FailureStatus = "failure";
        private const string ErrorStatus = "error";
        private const int MaxLoggedErrorLength = 300;

        private readonly IPanelTransport _transport;
        private readonly PluginHttp _pluginHttp;
        private readonly ILogger<VirtualminApiClient> _logger;

        public VirtualminApiClient(IPanelTransport transport, TimeProvider timeProvider, ILogger<VirtualminApiClient> logger)
        {
            _transport = transport;
            _pluginHttp = new PluginHttp(timeProvider);
            _logger = logger;
        }

        public async Task<VirtualminReply> SendAsync(VirtualminEndpoint endpoint, VirtualminCommand command, CancellationToken ct)
        {
            using HttpClient client = _transport.CreateClient(endpoint.Server);
            using HttpRequestMessage request = BuildRequest(endpoint, command);

            // Stays null when the fault comes before any headers arrive (connection or header
            // timeout). Once set, a later fault while reading the body is reported with that
            // status.
            int? headStatus = null;
            try
            {
                using HttpResponseMessage response = await _pluginHttp.SendAsync(client, request, HeadersTimeout, ct);
                int status = (int)response.StatusCode;
                headStatus = status;
                // Checked before the status code and the body, so an answer from another host is
                // never classified or read as the panel's.
                PluginHttp.EnsureFinalHost(response, endpoint.BaseAddress);

                // Tested before the generic non-success check so that 401 and 403 get their own
                // failure kind.
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    throw new VirtualminPanelException(
                        command.Program, VirtualminFailureKind.CredentialsRejected, status, "the panel rejected the credentials");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new VirtualminPanelException(
                        command.Program, VirtualminFailureKind.UnexpectedStatus, status, "unexpected HTTP status");
                }

                // At most 16 MiB (16,777,216 bytes) within 60 seconds; the body is read only after
                // the status checks pass.
                byte[] bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, BodyTimeout, ct);
                string body = System.Text.Encoding.UTF8.GetString(bytes);
                return ToReply(Deserialize(body, command.Program, status), command, status);
            }
            catch (PluginHttpException fault)
            {
                // Maps the transport fault to a panel failure, carrying the HTTP status only if
                // headers had already arrived.
                throw Failed(command.Program, headStatus, fault);
            }
        }

        /// <summary>
        /// A POST form: the programme, the JSON switch and the command's parameters, with
        /// HTTP Basic authorisation set on this request only.
        /// </summary>
        private static HttpRequestMessage BuildRequest(VirtualminEndpoint endpoint, VirtualminCommand command)
        {
            List<KeyValuePair<string, string>> fields = new()
            {
                new(ProgramField, VirtualminProgramNames.NameOf(command.Program)),
                new(JsonField, JsonOn),
            };

            foreach (var parameter in command.Parameters)
            {
                // A null value is still sent as an empty field, so the parameter name reaches the
                // panel.
                fields.Add(new(parameter.Name, parameter.Value ?? string.Empty));
            }

            // The token is Base64 of UTF-8 "user:password". For example, "a:b" becomes "YTpi".
            string token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(endpoint.UserName + ":" + endpoint.Password));

            return new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint.BaseAddress, RemotePath))
            {
                Content = new FormUrlEncodedContent(fields),
                Headers = { Authorization = new AuthenticationHeaderValue(BasicScheme, token) },
            };
        }

        /// <summary>Malformed JSON is the same category as every other malformed answer.</summary>
        private static VirtualminReplyWire Deserialize(string body, VirtualminProgram program, int status)
        {
            try
            {
                // A body of JSON null yields null here and is reported as an empty answer.
                return JsonSerializer.Deserialize<VirtualminReplyWire>(body)
                    ?? throw new VirtualminPanelException(
                        program, VirtualminFailureKind.MalformedAnswer, status, "the answer is empty");
            }
            catch (JsonException)
            {
                // An empty or non-JSON body lands here as well, with the same failure kind as a
                // wrong shape.
                throw new VirtualminPanelException(
                    program, VirtualminFailureKind.MalformedAnswer, status, "the answer is not the remote API's JSON");
            }
        }

        /// <summary>
        /// An item without a name or values, or a column that is or holds null, is
        /// refused rather than carried.
        /// </summary>
        private static VirtualminEntry ToEntry(VirtualminEntryWire wire, VirtualminCommand command, int status)
        {
            if (wire is null || string.IsNullOrEmpty(wire.Name) || wire.Values is null)
            {
                throw Malformed(command, status, "the listing holds an item that is not a named block");
            }

            Dictionary<string, IReadOnlyList<string>> values = [];

            foreach (var column in wire.Values)
            {
                // A JSON null column, or a null inside one, is refused; so OfType below removes
                // nothing.
                if (column.Value is null || column.Value.Any(item => item is null))
                {
                    throw Malformed(command, status, "the listing holds an empty value");
                }

                values[column.Key] = column.Value.OfType<string>().ToList();
            }

            return new VirtualminEntry(wire.Name, values);
        }

        private static VirtualminPanelException Malformed(VirtualminCommand command, int status, string problem)
            => new(command.Program, VirtualminFailureKind.MalformedAnswer, status, problem);

        /// <summary>
        /// The refusal's text for the log: scrubbed of the request's own arguments and
        /// cut to a bounded length.
        /// </summary>
        private static string Describe(string error, VirtualminCommand command)
        {
            string text = VirtualminErrorText.Scrub(error, command);

            // Scrubbing can remove every character, so an empty result is logged as "no text"
            // rather than as a blank.
            if (text.Length == 0)
            {
                return "no text";
            }

            if (text.Length <= MaxLoggedErrorLength)
            {
                return text;
            }

            // A surrogate pair is never split.
            bool keepSurrogatePair = char.IsHighSurrogate(text[MaxLoggedErrorLength - 1]);
            // With a high surrogate at index 299, only 299 chars are kept, so its low half is
            // dropped with it rather than left orphaned.
            return text[..(keepSurrogatePair ? MaxLoggedErrorLength - 1 : MaxLoggedErrorLength)];
        }

        private VirtualminPanelException Failed(VirtualminProgram program, int? status, PluginHttpException fault)
        {
            _logger.LogWarning("Virtualmin {Program} failed ({Fault}).", program, fault.Fault);

            (VirtualminFailureKind kind, string detail) = fault.Fault switch
            {
                PluginHttpFault.TooLarge => (VirtualminFailureKind.ResponseTooLarge, "the answer is too large"),
                PluginHttpFault.UnexpectedHost => (VirtualminFailureKind.UnexpectedHost, "the answer did not come from the panel's address"),
                PluginHttpFault.Transport => (VirtualminFailureKind.TransportFailed, "the connection to the panel failed"),
                PluginHttpFault.TimedOut => (VirtualminFailureKind.TimedOut, "the panel did not answer in time"),
                _ => throw new ArgumentOutOfRangeException(nameof(fault), fault.Fault, "Unknown HTTP fault."),
            };

            return new VirtualminPanelException(program, kind, status, detail);
        }

        /// <summary>
        /// Maps the answer's status word: <c>success</c> carries the listing,
        /// <c>failure</c> is logged and surfaced as a refused reply, and a recognised
        /// <c>error</c> is raised. Anything else is a malformed answer.
        /// </summary>
        private VirtualminReply ToReply(VirtualminReplyWire wire, VirtualminCommand command, int status)
        {
            // The status words are compared ignoring case. A null or missing status matches none
            // of them and ends as a malformed answer.
            if (string.Equals(wire.Status, SuccessStatus, StringComparison.OrdinalIgnoreCase))
            {
                // A missing data array is an empty listing. One bad item fails the whole reply
                // rather than being skipped.
                return VirtualminReply.Success(wire.Data?.Select(entry => ToEntry(entry, command, status)).ToList() ?? [], wire.Output);
            }

            // A refusal is surfaced, not raised.
            if (string.Equals(wire.Status, FailureStatus, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Virtualmin {Program} was refused by the panel: {Error}", command.Program, Describe(wire.Error, command));
                // Only the logged text is scrubbed and cut; the caller receives the panel's error
                // text unchanged.
                return VirtualminReply.Failure(wire.Error);
            }

            if (string.Equals(wire.Status, ErrorStatus, StringComparison.OrdinalIgnoreCase)
                && VirtualminRefusals.IsRemoteAccessDenied(wire.Error))
            {
                throw new VirtualminPanelException(
                    command.Program, VirtualminFailureKind.AccessDenied, status, "the panel does not let this user run remote commands");
            }

            // An error status whose text matches neither recognised refusal falls through to the
            // malformed-answer case.
            if (string.Equals(wire.Status, ErrorStatus, StringComparison.OrdinalIgnoreCase)
                && VirtualminRefusals.IsProgramMissing(wire.Error))
            {
                throw new VirtualminPanelException(
                    command.Program, VirtualminFailureKind.ProgramMissing, status, "the panel has no such remote program");
            }

            throw Malformed(command, status, "the answer has no known status");
        }
    }
}
