/*
 * Builds VirtualminCommand values, each pairing a VirtualminProgram with an ordered list of
 * parameters made from Flag, Text and Secret entries; nothing here runs a command. Several methods
 * target the same program with different parameters: ListDomains serves the name listing and the
 * single, multiple and per-user lookups, and ModifyDomain serves the plan, limit and password
 * changes. Optional inputs are added only when present, and free text first passes through Clean.
 * Both methods that take a password pass it as Secret rather than Text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

internal static class VirtualminCommands
{
    /// <summary>
    /// Search value that PanelInfo sends to the info program.
    /// </summary>
    private const string HostSection = "host";

    public static VirtualminCommand ListTopLevelNames() =>
        new(
            VirtualminProgram.ListDomains,
            new[] { VirtualminParameter.Flag("name-only"), VirtualminParameter.Flag("toplevel") });

    public static VirtualminCommand FindDomains(IReadOnlyList<string> domains)
    {
        var parameters = new List<VirtualminParameter> { VirtualminParameter.Flag("multiline") };
        // Adds one domain parameter per entry, in the given order. Duplicates repeat, and an empty
        // list leaves only the multiline flag with no domain filter.
        parameters.AddRange(domains.Select(domain => VirtualminParameter.Text("domain", domain)));
        return new(VirtualminProgram.ListDomains, parameters);
    }

    public static VirtualminCommand CreateLoginLink(string domain) =>
        new(VirtualminProgram.CreateLoginLink, new[] { VirtualminParameter.Text("domain", domain), });

    public static VirtualminCommand PanelInfo() =>
        new(VirtualminProgram.Info, new[] { VirtualminParameter.Text("search", HostSection), });

    public static VirtualminCommand FindDomain(string domain) =>
        new(
            VirtualminProgram.ListDomains,
            new[]
            {
                VirtualminParameter.Flag("multiline"), VirtualminParameter.Text("domain", domain),
            });

    public static VirtualminCommand FindDomainsOfUser(string username) =>
        new(
            VirtualminProgram.ListDomains,
            new[]
            {
                VirtualminParameter.Flag("multiline"), VirtualminParameter.Flag("toplevel"),
                VirtualminParameter.Text("user", username),
            });

    public static VirtualminCommand ListPlans() =>
        new(VirtualminProgram.ListPlans, new[] { VirtualminParameter.Flag("multiline"), });

    public static VirtualminCommand CreateDomain(
        string domain,
        string username,
        string password,
        string plan,
        string? email,
        string? description)
    {
        var parameters = new List<VirtualminParameter>
        {
            VirtualminParameter.Text("domain", domain),
            VirtualminParameter.Text("user", username),
            VirtualminParameter.Secret("pass", password),
            VirtualminParameter.Text("plan", plan),
            VirtualminParameter.Flag("limits-from-plan"),
            VirtualminParameter.Flag("default-features"),
        };
        // A null, empty or whitespace-only email is left out rather than sent as an empty value.
        if (!string.IsNullOrWhiteSpace(email))
        {
            parameters.Add(VirtualminParameter.Text("email", email));
        }

        // Cleaning can leave nothing, e.g. "\r\n" becomes two spaces and then trims to "", so the
        // desc parameter is skipped; "Shop\n" is sent as "Shop".
        var text = Clean(description);
        if (text.Length > 0)
        {
            parameters.Add(VirtualminParameter.Text("desc", text));
        }

        return new(VirtualminProgram.CreateDomain, parameters);
    }

    public static VirtualminCommand DisableDomain(string domain, string? reason)
    {
        var parameters = new List<VirtualminParameter> { VirtualminParameter.Text("domain", domain), };
        // Same rule as the description: a reason that cleans to empty adds no why parameter.
        var text = Clean(reason);
        if (text.Length > 0)
        {
            parameters.Add(VirtualminParameter.Text("why", text));
        }

        return new(VirtualminProgram.DisableDomain, parameters);
    }

    public static VirtualminCommand EnableDomain(string domain) =>
        new(VirtualminProgram.EnableDomain, new[] { VirtualminParameter.Text("domain", domain), });

    public static VirtualminCommand DeleteDomain(string domain) =>
        new(VirtualminProgram.DeleteDomain, new[] { VirtualminParameter.Text("domain", domain), });

    public static VirtualminCommand ChangePlan(string domain, string plan) =>
        new(
            VirtualminProgram.ModifyDomain,
            new[] { VirtualminParameter.Text("domain", domain), VirtualminParameter.Text("apply-plan", plan), });

    public static VirtualminCommand ChangeLimits(string domain, long? quotaBlocks, long? bandwidthBytes)
    {
        var parameters = new List<VirtualminParameter> { VirtualminParameter.Text("domain", domain), };
        // Each limit is optional, and null means that parameter is not sent, so with both null the
        // command carries only the domain. Invariant culture keeps the text independent of the
        // current locale, e.g. 1048576 is sent as "1048576".
        if (quotaBlocks is { } quota)
        {
            parameters.Add(VirtualminParameter.Text("quota", quota.ToString(CultureInfo.InvariantCulture)));
        }

        if (bandwidthBytes is { } bandwidth)
        {
            parameters.Add(VirtualminParameter.Text("bw", bandwidth.ToString(CultureInfo.InvariantCulture)));
        }

        return new(VirtualminProgram.ModifyDomain, parameters);
    }

    public static VirtualminCommand GenerateLetsEncryptCert(string domain) =>
        new(
            VirtualminProgram.GenerateLetsEncryptCert,
            new[]
            {
                VirtualminParameter.Text("domain", domain), VirtualminParameter.Flag("renew"),
                VirtualminParameter.Flag("check-first"),
            });

    public static VirtualminCommand ChangePassword(string domain, string password) =>
        new(
            VirtualminProgram.ModifyDomain,
            new[] { VirtualminParameter.Text("domain", domain), VirtualminParameter.Secret("pass", password), });

    /// <summary>
    /// Returns empty for null. Otherwise each control character, including tab and newline, becomes
    /// a space before trimming, so "a\tb" becomes "a b" while ends are stripped.
    /// </summary>
    private static string Clean(string? text)
    {
        return text is null
            ? string.Empty
            : new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
    }
}
