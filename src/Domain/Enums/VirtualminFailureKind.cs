namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;

/// <summary>
/// The kinds of failure a Virtualmin call's answer can carry.
/// </summary>
internal enum VirtualminFailureKind
{
    /// <summary>The answer was neither a success nor a credential refusal.</summary>
    UnexpectedStatus = 1,

    /// <summary>Virtualmin refused the account's credentials.</summary>
    CredentialsRejected = 2,

    /// <summary>Virtualmin refused the request as a whole.</summary>
    AccessDenied = 3,

    /// <summary>The answer was larger than the read is willing to take.</summary>
    ResponseTooLarge = 4,

    /// <summary>The answer did not arrive within the read's deadline.</summary>
    TimedOut = 5,

    /// <summary>The answer could not be read.</summary>
    MalformedAnswer = 6,

    /// <summary>Virtualmin refused a specific action.</summary>
    ReadRefused = 7,

    /// <summary>Virtualmin refused an action in wording this plugin does not recognise.</summary>
    UnrecognisedRefusal = 8,

    /// <summary>The answer never arrived at all.</summary>
    TransportFailed = 9,

    /// <summary>Virtualmin named an unexpected host.</summary>
    UnexpectedHost = 10,

    /// <summary>The Virtualmin server has no program answering at the expected URL.</summary>
    ProgramMissing = 11,
}
