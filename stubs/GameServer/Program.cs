// Stand-in for the game's account server and game server, both on 127.0.0.1, for running and
// testing the game here. Start: dotnet run --project stubs/GameServer -- --account NAME:PASSWORD
// Options: --host (127.0.0.1), --account-port (9958), --game-port (5816), --data DIR,
// --account NAME:PASSWORD (adds the account or sets its password; repeatable),
// --moderator NAME (makes that account a moderator: permission 2 and the [GM] tag on its character's
// name, which the game's GM window and map editor read; repeatable).
using System.Net;
using RenraDex.Stubs.GameServer;

string host = "127.0.0.1", data = StubStore.ResolveFolder(null);
int accountPort = 9958, gamePort = 5816;
var accounts = new List<string>();
var moderators = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--host": host = args[i + 1]; break;
        case "--account-port": accountPort = int.Parse(args[i + 1]); break;
        case "--game-port": gamePort = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--account": accounts.Add(args[i + 1]); break;
        case "--moderator": moderators.Add(args[i + 1]); break;
        default: Console.Error.WriteLine("Unknown option " + args[i]); return 1;
    }
}

var store = new StubStore(data);
foreach (var entry in accounts)
{
    int colon = entry.IndexOf(':');
    if (colon <= 0) { Console.Error.WriteLine("--account takes NAME:PASSWORD"); return 1; }
    store.SetAccount(entry[..colon], entry[(colon + 1)..]);
}
foreach (var name in moderators)
{
    var moderator = store.Find(name);
    if (moderator == null) { Console.Error.WriteLine($"--moderator: no account {name}"); return 1; }
    store.Update(() => moderator.Permission = 2);
}

var tickets = new LoginTickets();
using var game = new GameServer(store, tickets, WorldSettings.Load(data));
int boundGame = game.Start(IPAddress.Parse(host), gamePort);
using var account = new AccountServer(store, tickets, host, () => boundGame);
int boundAccount = account.Start(IPAddress.Parse(host), accountPort);
Console.WriteLine($"Account server on {host}:{boundAccount}, game server on {host}:{boundGame}, data in {data}. Ctrl+C stops.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
