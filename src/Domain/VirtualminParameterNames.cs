namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// The parameter names sent to the panel's programs.
/// </summary>
internal static class VirtualminParameterNames
{
    /// <summary>The domain's name.</summary>
    public const string Domain = "domain";

    /// <summary>The domain's owner's user name.</summary>
    public const string User = "user";

    /// <summary>The domain's owner's password.</summary>
    public const string Password = "pass";

    /// <summary>The domain's Virtualmin plan.</summary>
    public const string Plan = "plan";

    /// <summary>Takes the plan's limits into the domain.</summary>
    public const string LimitsFromPlan = "limits-from-plan";

    /// <summary>Turns on the default features.</summary>
    public const string DefaultFeatures = "default-features";

    /// <summary>The domain owner's email address.</summary>
    public const string Email = "email";

    /// <summary>A description.</summary>
    public const string Description = "desc";

    /// <summary>The reason given for an action.</summary>
    public const string Why = "why";

    /// <summary>Applies a plan.</summary>
    public const string ApplyPlan = "apply-plan";

    /// <summary>Asks for multi-line output.</summary>
    public const string Multiline = "multiline";

    /// <summary>Restricts a listing to top-level entries.</summary>
    public const string TopLevel = "toplevel";

    /// <summary>Asks for names only.</summary>
    public const string NameOnly = "name-only";

    /// <summary>A search term.</summary>
    public const string Search = "search";

    /// <summary>Asks for quota information.</summary>
    public const string Quota = "quota";

    /// <summary>Asks for bandwidth information.</summary>
    public const string Bandwidth = "bw";

    /// <summary>Renews a certificate.</summary>
    public const string Renew = "renew";

    /// <summary>Checks before acting.</summary>
    public const string CheckFirst = "check-first";
}
