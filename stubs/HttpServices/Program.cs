// Stand-in for the HTTP services the game calls (server list, companion chat proxy, voice service,
// bug report and forge log API, update feed), on 127.0.0.1. Start:
// dotnet run --project stubs/HttpServices
// Options: --host (127.0.0.1), --port (8080), --data DIR (the game server stand-in's), --name,
// --account-port (9958), --game-port (5816), --updates DIR (DATA/updates).
using RenraDex.Stubs.HttpServices;

var options = new HttpServicesOptions();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--host": options.Host = args[i + 1]; break;
        case "--port": options.Port = int.Parse(args[i + 1]); break;
        case "--data": options.DataFolder = args[i + 1]; break;
        case "--name": options.ServerName = args[i + 1]; break;
        case "--account-port": options.AccountPort = int.Parse(args[i + 1]); break;
        case "--game-port": options.GamePort = int.Parse(args[i + 1]); break;
        case "--updates": options.UpdatesFolder = args[i + 1]; break;
        default: Console.Error.WriteLine("Unknown option " + args[i]); return 1;
    }
}

var app = await HttpServicesHost.StartAsync(options);
Console.WriteLine($"HTTP services on {string.Join(", ", app.Urls)}, data in {options.DataFolder}. Ctrl+C stops.");
await app.WaitForShutdownAsync();
return 0;
