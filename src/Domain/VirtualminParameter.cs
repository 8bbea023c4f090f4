using System.Text;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// One parameter of a Virtualmin API request: a name, and a value unless it is a flag, which is sent with no value at all.
/// </summary>
internal sealed record VirtualminParameter(string Name, string? Value, bool IsSecret)
{
    /// <summary>A switch the API expects with no value at all.</summary>
    public static VirtualminParameter Flag(string name) => new(name, null, IsSecret: false);

    /// <summary>An ordinary named value.</summary>
    public static VirtualminParameter Text(string name, string value) => new(name, value, IsSecret: false);

    /// <summary>A value that is never shown in the parameter's text form.</summary>
    public static VirtualminParameter Secret(string name, string value) => new(name, value, IsSecret: true);

    // Keeps a secret value out of the text form.
    private bool PrintMembers(StringBuilder builder)
    {
        // A record's ToString calls PrintMembers, so this decides the text form. A secret shows as
        // *** and a flag's null value as nothing.
        builder.Append("Name = ").Append(Name);
        builder.Append(", Value = ").Append(IsSecret ? "***" : Value);
        return true;
    }
}
