using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Infrastructure.Dtos
{
    /// <summary>
    /// One item of the <c>data</c> array: a name and its columns, each column a list
    /// of strings.
    /// </summary>
    internal sealed record VirtualminEntryWire(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("values")] IReadOnlyDictionary<string, IReadOnlyList<string>> Values);
}
