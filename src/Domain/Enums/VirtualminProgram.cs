using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;

/// <summary>
/// The Virtualmin program this plugin drives.
/// </summary>
/// <remarks>
/// Carried by <see cref="VirtualminCommand"/> rather than each caller naming a
/// program string.
/// </remarks>
internal enum VirtualminProgram
{
    /// <summary>Creates a Virtualmin domain.</summary>
    CreateDomain = 1,

    /// <summary>Disables a domain.</summary>
    DisableDomain = 2,

    /// <summary>Re-enables a domain.</summary>
    EnableDomain = 3,

    /// <summary>Permanently deletes a domain.</summary>
    DeleteDomain = 4,

    /// <summary>Changes a domain's owner, password, or features.</summary>
    ModifyDomain = 5,

    /// <summary>Lists the server's domains.</summary>
    ListDomains = 6,

    /// <summary>Lists the server's Virtualmin plans.</summary>
    ListPlans = 7,

    /// <summary>Creates a link logging into a domain's control panel.</summary>
    CreateLoginLink = 8,

    /// <summary>Reads information about the server or a domain.</summary>
    Info = 9,

    /// <summary>Issues or renews a domain's Let's Encrypt certificate.</summary>
    GenerateLetsEncryptCert = 10,
}
