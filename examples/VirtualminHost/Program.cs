// The host program's part, in short: a server record from host.json (the Virtualmin stand-in on this
// machine by default), the plug-in's start class, and the one job named on the command line, run with
// its name=value pairs. Every pair also goes in as a product key (diskQuotaMb, bandwidthMb, letsEncrypt).
//   dotnet run --project examples/VirtualminHost -- create username=alice domain=alice.example password=S3cret package=Starter
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Virtualmin;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: VirtualminHost JOB [name=value ...]; jobs: create, suspend, unsuspend, terminate, change-package, "
        + "change-password, account, usage, list-accounts, list-packages, sso, login, check");
    return 2;
}

var values = args.Skip(1).Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
string Value(string name) => values.GetValueOrDefault(name, "");
PanelAccountLevel? level = values.TryGetValue("level", out var named) ? Enum.Parse<PanelAccountLevel>(named, ignoreCase: true) : null;

var server = JsonSerializer.Deserialize<PanelServerConnection>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "host.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var service = new PanelService(Value("domain"));

using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
var plugin = new VirtualminPanelPlugin(new HostTransport(), TimeProvider.System, loggerFactory);
var ct = CancellationToken.None;

object result = args[0] switch
{
    "create" => await plugin.CreateAccountAsync(new PanelCreateAccountContext(server, level, Value("username"), Value("domain"),
        Value("password"), new PanelPackage(Value("package")), new PanelClient(Value("email"), Value("name")), values), ct),
    "suspend" => await plugin.SuspendAccountAsync(new PanelSuspendContext(server, service, Value("reason")), ct),
    "unsuspend" => await plugin.UnsuspendAccountAsync(new PanelAccountContext(server, service), ct),
    "terminate" => await plugin.TerminateAccountAsync(new PanelTerminateContext(server, service), ct),
    "change-package" => await plugin.ChangePackageAsync(new PanelChangePackageContext(server, service, new PanelPackage(Value("package")), values), ct),
    "change-password" => await plugin.ChangePasswordAsync(new PanelChangePasswordContext(server, service, Value("password")), ct),
    "account" => await plugin.GetAccountAsync(new PanelAccountContext(server, service), ct),
    "usage" => await plugin.GetUsageAsync(new PanelAccountContext(server, service), ct),
    "list-accounts" => await plugin.ListAccountsAsync(new PanelListAccountsContext(server, level, values.GetValueOrDefault("cursor")), ct),
    "list-packages" => await plugin.ListPackagesAsync(new PanelListPackagesContext(server), ct),
    "sso" => await plugin.CreateSsoLinkAsync(new PanelSsoContext(server, service), ct),
    "login" => await plugin.GetLoginDetailsAsync(new PanelAccountContext(server, service), ct),
    "check" => await plugin.CheckConnectionAsync(server, ct),
    _ => $"unknown job {args[0]}",
};

// A listing is printed one item a line, then the rest of the answer.
switch (result)
{
    case PanelAccountListResult list:
        list.Accounts.ToList().ForEach(Console.WriteLine);
        Console.WriteLine(list with { Accounts = [] });
        break;
    case Hostpanel.Sdk.Plugins.Results.ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason> packages:
        packages.Value?.ToList().ForEach(Console.WriteLine);
        Console.WriteLine(packages with { Value = null });
        break;
    default:
        Console.WriteLine(result);
        break;
}

return 0;

/// <summary>The host's transport: a plain HttpClient for every server.</summary>
internal sealed class HostTransport : IPanelTransport
{
    public HttpClient CreateClient(PanelServerConnection server) => new();
}
