// Stand-in for a Virtualmin server: the real one commands other machines and is not rebuilt here.
// It answers the remote API (POST /virtual-server/remote.cgi, JSON answers) on the address its start
// command gives, keeps its domains in memory, and reads its login, version and plans from
// virtualmin.json beside it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Primitives;

namespace Virtualmin.StandIn;

public sealed record StandInLogin(string User, string Password);

public sealed record StandInPlan(string Name, long? QuotaBlocks, long? BandwidthBytes, int? Mailboxes, int? Databases, int? Domains);

public sealed record StandInSettings(StandInLogin Login, string Version, IReadOnlyList<StandInPlan> Plans);

public static class VirtualminStandIn
{
    public static WebApplication Build(string[] args)
    {
        var settings = JsonSerializer.Deserialize<StandInSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "virtualmin.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var panel = new StandInPanel(settings);
        var app = WebApplication.CreateBuilder(args).Build();
        // Only POST is mapped, and every answer is JSON whatever the form asks. The real
        // remote.cgi also accepts GET, and it answers in JSON only when json=1 is sent.
        app.MapPost("/virtual-server/remote.cgi", async (HttpContext http) =>
        {
            if (!IsLogin(http.Request.Headers.Authorization, settings.Login))
            {
                http.Response.Headers.WWWAuthenticate = "Basic realm=\"Virtualmin\"";
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }

            var form = await http.Request.ReadFormAsync();
            return Results.Json(panel.Run(form, $"{http.Request.Scheme}://{http.Request.Host}"));
        });
        return app;
    }

    private static bool IsLogin(StringValues header, StandInLogin login)
    {
        var value = header.ToString();
        if (!value.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value[6..].Trim())) == $"{login.User}:{login.Password}";
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>The panel's state and programs. Each answer is the remote API's JSON: status, error, data, output.</summary>
internal sealed class StandInPanel(StandInSettings settings)
{
    private readonly Dictionary<string, HostedDomain> _domains = new(StringComparer.OrdinalIgnoreCase);

    public object Run(IFormCollection form, string panelAddress)
    {
        var program = form["program"].ToString();
        lock (_domains)
        {
            // Here generate-letsencrypt-cert always fails without contacting anyone. Virtualmin
            // actually requests a certificate from Let's Encrypt.
            return program switch
            {
                "list-domains" => ListDomains(form),
                "list-plans" => Success(data: settings.Plans.Select(PlanEntry).ToList()),
                "create-domain" => CreateDomain(form),
                "disable-domain" => WithDomain(form, domain => domain.Disabled
                    ? Failure($"Virtual server {domain.Name} is already disabled")
                    : Change(() => (domain.Disabled, domain.DisabledWhy) = (true, Value(form, "why")))),
                "enable-domain" => WithDomain(form, domain => domain.Disabled
                    ? Change(() => (domain.Disabled, domain.DisabledWhy) = (false, null))
                    : Failure($"Virtual server {domain.Name} is not disabled")),
                "delete-domain" => WithDomain(form, domain => Change(() => _domains.Remove(domain.Name))),
                "modify-domain" => WithDomain(form, domain => ModifyDomain(domain, form)),
                "create-login-link" => WithDomain(form, domain => Success(
                    output: $"{panelAddress}/session_login.cgi?dom={domain.Name}&token={Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}\n")),
                "info" => Success(output: $"host:\n    virtualmin version: {settings.Version}\n"),
                "generate-letsencrypt-cert" => WithDomain(form, domain => Failure(
                    $"Requesting a certificate for {domain.Name} from Let's Encrypt failed : the certificate authority cannot be reached")),
                _ => new { status = "error", error = $"Remote program {program} does not exist" },
            };
        }
    }

    private static string? Value(IFormCollection form, string name) => form.TryGetValue(name, out var value) ? value.ToString() : null;

    private static object Success(IReadOnlyList<object>? data = null, string? output = null)
        => new { status = "success", data = data ?? [], output };

    private static object Failure(string error) => new { status = "failure", error };

    private static object Change(Action change)
    {
        change();
        return Success(output: ".. done\n");
    }

    private static string Figure(long? value) => value is { } figure ? figure.ToString(CultureInfo.InvariantCulture) : "Unlimited";

    private static object Entry(string name, Dictionary<string, string?> values)
        => new { name, values = values.Where(value => value.Value is not null).ToDictionary(value => value.Key, value => new[] { value.Value }) };

    private static object PlanEntry(StandInPlan plan) => Entry(plan.Name, new()
    {
        ["name"] = plan.Name,
        ["server_block_quota"] = Figure(plan.QuotaBlocks),
        ["maximum_mailbox"] = Figure(plan.Mailboxes),
        ["maximum_dbs"] = Figure(plan.Databases),
        ["maximum_doms"] = Figure(plan.Domains),
    });

    /// <summary>
    /// Used disk and used bandwidth are always "0" here, whereas Virtualmin reports what the domain
    /// has really used.
    /// </summary>
    private static object DomainEntry(HostedDomain domain) => Entry(domain.Name, new()
    {
        ["username"] = domain.User,
        ["plan"] = domain.Plan.Name,
        ["disabled"] = domain.Disabled ? "Yes" : "No",
        ["disabled_why"] = domain.DisabledWhy,
        ["contact_email"] = domain.Email,
        ["description"] = domain.Description,
        ["server_block_quota"] = Figure(domain.QuotaBlocks),
        ["server_byte_quota_used"] = "0",
        ["bandwidth_byte_limit"] = Figure(domain.BandwidthBytes),
        ["bandwidth_byte_usage"] = "0",
        ["maximum_mailboxes"] = Figure(domain.Plan.Mailboxes),
        ["maximum_databases"] = Figure(domain.Plan.Databases),
        ["maximum_sub-servers"] = Figure(domain.Plan.Domains),
    });

    private StandInPlan? FindPlan(string? name) => settings.Plans.FirstOrDefault(plan => plan.Name == name);

    private object WithDomain(IFormCollection form, Func<HostedDomain, object> run)
    {
        var name = Value(form, "domain");
        return name is not null && _domains.TryGetValue(name, out var domain)
            ? run(domain)
            : Failure($"Virtual server {name} does not exist");
    }

    private object ListDomains(IFormCollection form)
    {
        IEnumerable<HostedDomain> found = _domains.Values;
        if (form.TryGetValue("domain", out var names))
        {
            if (names.FirstOrDefault(name => !_domains.ContainsKey(name!)) is { } missing)
            {
                return Failure($"Virtual server {missing} does not exist");
            }

            found = names.Distinct(StringComparer.OrdinalIgnoreCase).Select(name => _domains[name!]);
        }

        if (Value(form, "user") is { } user)
        {
            found = found.Where(domain => domain.User == user).ToList();
            if (!found.Any())
            {
                return Failure($"No top-level domain owned by {user} exists");
            }
        }

        var sorted = found.OrderBy(domain => domain.Name, StringComparer.Ordinal).ToList();
        return form.ContainsKey("name-only")
            ? Success(output: string.Concat(sorted.Select(domain => domain.Name + "\n")))
            : Success(data: sorted.Select(DomainEntry).ToList());
    }

    private object CreateDomain(IFormCollection form)
    {
        var name = Value(form, "domain");
        var user = Value(form, "user");
        var password = Value(form, "pass");
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
        {
            return Failure("Missing domain, username or password");
        }

        if (_domains.ContainsKey(name))
        {
            return Failure($"A virtual server with the domain name {name} already exists");
        }

        if (_domains.Values.Any(domain => domain.User == user))
        {
            return Failure($"The username {user} is already in use");
        }

        if (FindPlan(Value(form, "plan")) is not { } plan)
        {
            return Failure($"Plan {Value(form, "plan")} does not exist");
        }

        _domains[name] = new HostedDomain(name, user, plan)
        {
            Password = password,
            Email = Value(form, "email"),
            Description = Value(form, "desc"),
            QuotaBlocks = plan.QuotaBlocks,
            BandwidthBytes = plan.BandwidthBytes,
        };
        return Success(output: $"Creating virtual server {name} .. done\n");
    }

    /// <summary>Checks every change first, so a refused call changes nothing.</summary>
    private object ModifyDomain(HostedDomain domain, IFormCollection form)
    {
        var password = Value(form, "pass");
        var planName = Value(form, "apply-plan");
        var plan = planName is null ? null : FindPlan(planName);
        long quota = 0, bandwidth = 0;
        var error = password is "" ? "Missing new password"
            : planName is not null && plan is null ? $"Plan {planName} does not exist"
            : Value(form, "quota") is { } q && !long.TryParse(q, NumberStyles.None, CultureInfo.InvariantCulture, out quota) ? "Quota must be a whole number of blocks"
            : Value(form, "bw") is { } b && !long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out bandwidth) ? "Bandwidth limit must be a whole number of bytes"
            : null;
        if (error is not null)
        {
            return Failure(error);
        }

        return Change(() =>
        {
            domain.Password = password ?? domain.Password;
            if (plan is not null)
            {
                (domain.Plan, domain.QuotaBlocks, domain.BandwidthBytes) = (plan, plan.QuotaBlocks, plan.BandwidthBytes);
            }

            domain.QuotaBlocks = form.ContainsKey("quota") ? quota : domain.QuotaBlocks;
            domain.BandwidthBytes = form.ContainsKey("bw") ? bandwidth : domain.BandwidthBytes;
        });
    }

    private sealed class HostedDomain(string name, string user, StandInPlan plan)
    {
        public string Name { get; } = name;
        public string User { get; } = user;
        public StandInPlan Plan { get; set; } = plan;
        public required string Password { get; set; }
        public string? Email { get; init; }
        public string? Description { get; init; }
        public bool Disabled { get; set; }
        public string? DisabledWhy { get; set; }
        public long? QuotaBlocks { get; set; }
        public long? BandwidthBytes { get; set; }
    }
}
