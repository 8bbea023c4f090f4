using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Infrastructure.Dtos
{
    /// <summary>
    /// The reply as it appears on the wire: the status word, the error text, the
    /// listing and the programme's output.
    /// </summary>
    internal sealed record VirtualminReplyWire(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("error")] string Error,
        [property: JsonPropertyName("data")] IReadOnlyList<VirtualminEntryWire> Data,
        [property: JsonPropertyName("output")] string Output = null);
}
