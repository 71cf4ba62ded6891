// Stand-in for the pharmacy cloud (sync server and licence server): see SyncServerStandIn.
// Usage: SyncServer [port=5080] [branch user=pharmacy] [password=secret]
using AlsaNor.Stubs.SyncServer;

var port = args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 5080;
var user = args.Length > 1 ? args[1] : "pharmacy";
var password = args.Length > 2 ? args[2] : "secret";

await using var server = await SyncServerStandIn.StartAsync(port);
string tenantId = server.AddTenant(user, password, "صيدلية");
Console.WriteLine($"Sync server stand-in on {server.BaseAddress} — branch login '{user}' (tenant {tenantId}). Ctrl+C stops it.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
