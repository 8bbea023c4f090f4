/*
 * Pins down the pure rules the plugin's jobs rely on, calling each one directly with no HTTP
 * involved. These cover normalising domains and checking usernames, passwords and emails, and
 * reading megabyte product options. They also cover classifying refusal wording, scrubbing sent
 * values from error text, accepting login links only on the panel's own origin, and parsing the
 * version, the domain list, and domain and plan entries. Entry builds a VirtualminEntry with one
 * value per label for the reader tests.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Tests;

/// <summary>The rules the jobs rest on: names, product keys, refusal wording, error text, links and figures.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Shared command whose sent values, a domain and a password, drive the refusal and scrubbing
    /// tests below.
    /// </summary>
    private static readonly VirtualminCommand ChangePassword = VirtualminCommands.ChangePassword("ann.example", "hunter2");

    [Theory]
    [InlineData(" Example.COM ", "example.com")]
    [InlineData("a-1.b.example", "a-1.b.example")]
    [InlineData("localhost", null)]
    [InlineData("example.com.", null)]
    [InlineData("-a.example", null)]
    [InlineData("a_b.example", null)]
    [InlineData("", null)]
    public void Domains_are_normalised_or_refused(string value, string? expected)
    {
        // The result and the output must agree: trimmed and lower-cased on success, empty on
        // refusal. Single labels, a trailing dot, a leading hyphen and underscores are all
        // refused.
        Assert.Equal(expected is not null, VirtualminDomainRules.TryNormalizeDomain(value, out var domain));
        Assert.Equal(expected ?? string.Empty, domain);
    }

    /// <summary>
    /// Per these cases, a lower-case or underscore start followed by dots, digits and hyphens is
    /// accepted; capitals, a leading digit and 33 characters are refused.
    /// </summary>
    [Theory]
    [InlineData("_ann.b-2", true)]
    [InlineData("Ann", false)]
    [InlineData("2ann", false)]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456", false)]
    public void Usernames_follow_the_system_rule(string value, bool valid) => Assert.Equal(valid, VirtualminDomainRules.IsUsername(value));

    /// <summary>
    /// A space is allowed, but empty text and a tab are refused.
    /// </summary>
    [Theory]
    [InlineData("a b", true)]
    [InlineData("", false)]
    [InlineData("tab\tin", false)]
    public void Passwords_need_text_without_control_characters(string value, bool valid)
        => Assert.Equal(valid, VirtualminDomainRules.IsPassword(value));

    /// <summary>
    /// Each refused case breaks one rule: no dot in the host, a host starting with a dot, two at
    /// signs, or a space.
    /// </summary>
    [Theory]
    [InlineData("ann@mail.example", true)]
    [InlineData("ann@example", false)]
    [InlineData("ann@.example.com", false)]
    [InlineData("a@b@c.example", false)]
    [InlineData("ann @mail.example", false)]
    public void Emails_need_one_at_and_a_dotted_host(string value, bool valid) => Assert.Equal(valid, VirtualminDomainRules.IsEmail(value));

    /// <summary>
    /// For disk, diskQuotaMb=500 gives 512,000 (500 × 1024); for bandwidth, bandwidthMb=500 gives
    /// 524,288,000 bytes (500 × 1024 × 1024). 10,000,000 is accepted for disk, while 10,000,001 for
    /// bandwidth is refused. Zero, a plus sign, and letsEncrypt values other than true (in any
    /// case) are refused, and unknown keys are ignored.
    /// </summary>
    [Theory]
    [InlineData("diskQuotaMb=500", true, 512_000L, null, false)]
    [InlineData("bandwidthMb=500;letsEncrypt=TRUE;other=x", true, null, 524_288_000L, true)]
    [InlineData("diskQuotaMb=10000000", true, 10_240_000_000L, null, false)]
    [InlineData("diskQuotaMb=0", false, null, null, false)]
    [InlineData("bandwidthMb=10000001", false, null, null, false)]
    [InlineData("diskQuotaMb=+5", false, null, null, false)]
    [InlineData("letsEncrypt=yes", false, null, null, false)]
    public void Product_keys_are_read_in_megabytes(string keys, bool valid, long? blocks, long? bandwidth, bool letsEncrypt)
    {
        // Turns a=1;b=2 into a dictionary; each test pair holds exactly one equals sign.
        var raw = keys.Split(';').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);

        Assert.Equal(valid, VirtualminProductOptions.TryRead(raw, out var options));
        // Options is compared even on refusal, so a refused read must yield the all-empty value.
        Assert.Equal(new VirtualminProductOptions(blocks, bandwidth, letsEncrypt), options);
    }

    /// <summary>
    /// Password wording counts only when the command carried a secret; matching ignores case. A
    /// message naming only a sent value, or blank text, gives no reason.
    /// </summary>
    [Theory]
    [InlineData("Invalid password: too short", true, PanelRefusalReason.InvalidPassword)]
    [InlineData("Invalid password: too short", false, null)]
    [InlineData("The password and the username are the same", true, PanelRefusalReason.InvalidPassword)]
    [InlineData("The username is taken", true, PanelRefusalReason.InvalidIdentity)]
    [InlineData("A VIRTUAL SERVER with that name ALREADY EXISTS", true, PanelRefusalReason.InvalidDomain)]
    [InlineData("You cannot create any more servers", true, PanelRefusalReason.AtLocalLimit)]
    [InlineData("Server ann.example failed", true, null)]
    [InlineData("Error at limit.example", false, null)]
    [InlineData("  ", true, null)]
    public void Refusals_are_read_from_the_wording_less_the_values_sent(string error, bool withSecret, PanelRefusalReason? expected)
    {
        // DisableDomain with a null reason carries no secret, only limit.example, whose word limit
        // must not be read as AtLocalLimit wording.
        var command = withSecret ? ChangePassword : VirtualminCommands.DisableDomain("limit.example", null);

        Assert.Equal(expected, VirtualminRefusals.Classify(error, command));
    }

    [Fact]
    public void Error_text_masks_secrets_anywhere_and_other_values_only_alone()
    {
        // The password is masked even inside other text and in another case. The domain is
        // replaced only where it stands alone, so joann.example stays. Line breaks become spaces,
        // so \r\n gives two.
        var text = VirtualminErrorText.Scrub("Bad pass xHUNTER2x for ann.example, not joann.example\r\nnext", ChangePassword);

        Assert.Equal("Bad pass x***x for <value>, not joann.example  next", text);
    }

    /// <summary>
    /// Only an https link on the panel's host and port, without user info, is accepted. A relative
    /// path is resolved against the panel, the first usable line wins, and the host is lower-cased.
    /// Protocol-relative and backslash paths, http, another port and null all give null.
    /// </summary>
    [Theory]
    [InlineData("Link:\n/session_login.cgi?t=1\n/other", "https://panel.example:10000/session_login.cgi?t=1")]
    [InlineData("https://PANEL.example:10000/x", "https://panel.example:10000/x")]
    [InlineData("http://panel.example:10000/x", null)]
    [InlineData("https://panel.example/x", null)]
    [InlineData("https://ann@panel.example:10000/x", null)]
    [InlineData("//evil.example/x\n/\\evil.example", null)]
    [InlineData(null, null)]
    public void Login_links_are_taken_only_on_the_panel(string? output, string? expected)
        => Assert.Equal(expected, VirtualminLoginLinks.Read(output, new Uri("https://panel.example:10000/"))?.AbsoluteUri);

    /// <summary>
    /// The first line reading virtualmin version, in any case, with a colon or equals sign wins; a
    /// value with markup, or a webmin line, gives null.
    /// </summary>
    [Theory]
    [InlineData("virtualmin version: 7.1-2", "7.1-2")]
    [InlineData("host:\n  Virtualmin Version = 8.0\nvirtualmin version: 9", "8.0")]
    [InlineData("virtualmin version: 7.1 <b>", null)]
    [InlineData("webmin version: 2.1", null)]
    public void Panel_version_is_a_plain_string(string output, string? expected) => Assert.Equal(expected, VirtualminPanelVersion.Read(output));

    /// <summary>
    /// Blank lines are skipped and names are lower-cased, de-duplicated and sorted; a single line
    /// that is not a domain makes the whole result null.
    /// </summary>
    [Theory]
    [InlineData("b.example\n\r\nA.example\na.example\n", "a.example,b.example")]
    [InlineData("a.example\nnot a domain\n", null)]
    public void Domain_listing_is_sorted_and_refused_whole_on_a_bad_line(string output, string? expected)
    {
        var names = VirtualminDomainNames.Read(output);
        Assert.Equal(expected, names is null ? null : string.Join(',', names));
    }

    [Fact]
    public void Domain_reader_scales_blocks_and_reads_the_flags()
    {
        // The name is lower-cased, the plan trimmed, and disabled text counts as disabled. 500
        // blocks become 512,000 and the zero used figure stays 0. The zero bandwidth limit, the
        // negative usage and the mailbox count above int range are left null.
        var domain = VirtualminDomainReader.Read(Entry(
            "Ann.Example",
            ("plan", " Starter "), ("disabled", "late payment"), ("server_block_quota", "500"), ("server_byte_quota_used", "0"),
            ("bandwidth_byte_limit", "0"), ("bandwidth_byte_usage", "-5"), ("maximum_mailboxes", "3000000000"), ("maximum_databases", "4")));

        Assert.Equal(
            new VirtualminDomain("ann.example", "Starter", true, 0, 512_000, null, null, null, null, 4, null),
            domain);
    }

    /// <summary>
    /// Only the off words No, FALSE, 0 and empty clear the flag, in any case.
    /// </summary>
    [Theory]
    [InlineData("No", false)]
    [InlineData("FALSE", false)]
    [InlineData("0", false)]
    [InlineData("", false)]
    [InlineData("Yes", true)]
    public void Disabled_is_off_only_for_the_off_words(string value, bool disabled)
        => Assert.Equal(disabled, VirtualminDomainReader.Read(Entry("a.example", ("disabled", value))).IsDisabled);

    [Fact]
    public void Plan_reader_leaves_out_the_nameless()
    {
        // A blank name leaves the entry unusable, so Read returns null instead of a nameless plan.
        Assert.Null(VirtualminPlanReader.Read(Entry("1", ("name", " "))));
        // The name comes from the name label, 2048 blocks become 2,097,152 (2048 × 1024), and the
        // unparsable mailbox limit becomes null while the other figures are kept.
        Assert.Equal(
            new("Gold", 2_097_152, null, null, null, 5, 1),
            VirtualminPlanReader.Read(Entry("2", ("name", "Gold"), ("server_block_quota", "2048"), ("maximum_mailbox", "x"), ("maximum_dbs", "5"), ("maximum_doms", "1"))));
    }

    /// <summary>
    /// Each label carries a single value, wrapped in a one-item list.
    /// </summary>
    private static VirtualminEntry Entry(string name, params (string Label, string Value)[] values)
        => new(name, values.ToDictionary(value => value.Label, value => (IReadOnlyList<string>)[value.Value]));
}
