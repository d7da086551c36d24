// Stand-in for the game server's account and character database: a small JSON file in the
// stand-ins' data folder. Shared with stubs/HttpServices (linked there), which reads the same folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenraDex.Core.Network.Cryptography;

namespace RenraDex.Stubs.GameServer;

/// <summary>One account: its name, its password kept as the client's username-keyed password block, and its character.</summary>
public sealed class StubAccount
{
    public uint Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Hex of the 16-byte block the client's password cryptographer makes from the password.</summary>
    public string PasswordBlock { get; set; } = "";
    public StubCharacter? Character { get; set; }
    /// <summary>Sent in MsgHeroInfo; 2 or more makes a moderator (--moderator).</summary>
    public byte Permission { get; set; }
}

/// <summary>A character and where it stands.</summary>
public sealed partial class StubCharacter
{
    public uint Uid { get; set; }
    public string Name { get; set; } = "";
    public ushort Body { get; set; }
    public byte Class { get; set; }
    public byte Level { get; set; } = 1;
    public uint Money { get; set; }
    public uint MapId { get; set; }
    public ushort X { get; set; }
    public ushort Y { get; set; }
    public List<StubItem> Items { get; set; } = [];
}

/// <summary>An item a character owns; Position 0 is the bag, 1..12 the equipment slots.</summary>
public sealed partial class StubItem
{
    public uint Uid { get; set; }
    public uint ItemId { get; set; }
    public ushort Position { get; set; }
}

/// <summary>One forge-log row, as the forge log API hands it out.</summary>
public sealed record StubForgeLogRow(long ActionId, string ActionType, uint ItemUid, uint PlayerUid, string PlayerName, string Details, long CreatedAt);

/// <summary>
/// The stand-ins' file store: accounts.json, forge-log.json, status.json and the chat-token
/// secret, all in one data folder. Every change is written straight back.
/// </summary>
public sealed class StubStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _lock = new();
    private readonly string _accountsPath;
    private readonly List<StubAccount> _accounts;

    /// <summary>The folder the store lives in.</summary>
    public string Folder { get; }

    public StubStore(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        _accountsPath = Path.Combine(folder, "accounts.json");
        _accounts = File.Exists(_accountsPath)
            ? JsonSerializer.Deserialize<List<StubAccount>>(File.ReadAllText(_accountsPath)) ?? []
            : [];
    }

    /// <summary>The data folder: --data, else RENRADEX_STUB_DATA, else renradex-stubs in the temp folder.</summary>
    public static string ResolveFolder(string? argument) =>
        argument ?? Environment.GetEnvironmentVariable("RENRADEX_STUB_DATA")
        ?? Path.Combine(Path.GetTempPath(), "renradex-stubs");

    /// <summary>Adds the account, or sets its password when it exists.</summary>
    public StubAccount SetAccount(string name, string password)
    {
        lock (_lock)
        {
            var account = Find(name);
            if (account == null)
            {
                account = new StubAccount { Id = 1000 + (uint)_accounts.Count, Name = name };
                _accounts.Add(account);
            }
            account.PasswordBlock = Convert.ToHexString(PasswordBlock(name, password));
            Save();
            return account;
        }
    }

    /// <summary>The account of exactly that name (the password block is keyed by it), or null.</summary>
    public StubAccount? Find(string name)
    {
        lock (_lock)
            return _accounts.FirstOrDefault(a => a.Name == name);
    }

    /// <summary>The account with that id, or null.</summary>
    public StubAccount? FindById(uint id)
    {
        lock (_lock)
            return _accounts.FirstOrDefault(a => a.Id == id);
    }

    /// <summary>True when some account's character already has this name.</summary>
    public bool CharacterNameTaken(string name)
    {
        lock (_lock)
            return _accounts.Any(a => string.Equals(a.Character?.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every account's character.</summary>
    public List<StubCharacter> Characters()
    {
        lock (_lock)
            return _accounts.Where(a => a.Character != null).Select(a => a.Character!).ToList();
    }

    /// <summary>Runs a change on the store under its lock and writes the file.</summary>
    public void Update(Action change)
    {
        lock (_lock)
        {
            change();
            Save();
        }
    }

    /// <summary>A fresh UID in [floor, floor + 10 million), above every one in use there.</summary>
    public uint NextUid(uint floor)
    {
        lock (_lock)
        {
            var used = _accounts.Where(a => a.Character != null)
                .SelectMany(a => a.Character!.Items.Select(i => i.Uid).Append(a.Character.Uid));
            return Math.Max(floor, used.Where(u => u >= floor && u < floor + 10_000_000).DefaultIfEmpty(floor - 1).Max() + 1);
        }
    }

    /// <summary>The block the client's password cryptographer makes from a password: the first 16 UTF-8 bytes, zero-padded, encrypted under the name.</summary>
    public static byte[] PasswordBlock(string name, string password)
    {
        var block = new byte[16];
        var bytes = Encoding.UTF8.GetBytes(password);
        Array.Copy(bytes, block, Math.Min(bytes.Length, 16));
        return new ConquerPasswordCryptographer(name).Encrypt(block);
    }

    /// <summary>Appends a forge-log row.</summary>
    public void AppendForgeLog(string actionType, uint itemUid, StubCharacter owner, string details)
    {
        lock (_lock)
        {
            var rows = ReadForgeLog(Folder);
            rows.Add(new StubForgeLogRow(rows.Count + 1, actionType, itemUid, owner.Uid, owner.Name, details,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            File.WriteAllText(Path.Combine(Folder, "forge-log.json"), JsonSerializer.Serialize(rows, Json));
        }
    }

    /// <summary>Every forge-log row in the folder.</summary>
    public static List<StubForgeLogRow> ReadForgeLog(string folder)
    {
        var path = Path.Combine(folder, "forge-log.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<List<StubForgeLogRow>>(File.ReadAllText(path)) ?? [] : [];
    }

    /// <summary>Writes how many players are in the world, for the server list.</summary>
    public void WritePlayerCount(int count) =>
        File.WriteAllText(Path.Combine(Folder, "status.json"), JsonSerializer.Serialize(new { players = count }));

    /// <summary>Reads the player count the game server last wrote (0 when none).</summary>
    public static int ReadPlayerCount(string folder)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "status.json")));
            return doc.RootElement.GetProperty("players").GetInt32();
        }
        catch (Exception) { return 0; }
    }

    /// <summary>The secret chat tokens are signed with: created once in the folder, shared by both stand-ins.</summary>
    public static byte[] TokenSecret(string folder)
    {
        var path = Path.Combine(folder, "chat-token.key");
        lock (typeof(StubStore))
        {
            if (!File.Exists(path))
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            return File.ReadAllBytes(path);
        }
    }

    private void Save() => File.WriteAllText(_accountsPath, JsonSerializer.Serialize(_accounts, Json));
}
