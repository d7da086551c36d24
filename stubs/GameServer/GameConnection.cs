// Stand-in for the game server's connection layer: the Diffie-Hellman handshake (MsgHandshake,
// DHKeyExchange) under the pre-handshake key, then the game cipher (GameCryptography) and the
// [length][type][body][seal] framing NetworkManager reads and writes.
using System.Numerics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RenraDex.Core.Network.Cryptography;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

/// <summary>One client connection to the game server stand-in.</summary>
public sealed class GameConnection : IDisposable
{
    /// <summary>The protocol's pre-handshake key, as the client's NetworkManager uses it.</summary>
    private static readonly byte[] PreDhKey = Encoding.UTF8.GetBytes("DR654dt34trg4UI6");
    /// <summary>The Diffie-Hellman prime (hex) for this run, drawn once at start.</summary>
    private static readonly string Prime = RandomPrime(256).ToString("X");
    private const string Generator = "05";

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly GameCryptography _cipher = new();
    private readonly object _sendLock = new();

    public GameConnection(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
    }

    /// <summary>The account that logged in on this connection, once MsgLogin was accepted.</summary>
    public StubAccount? Account { get; set; }

    /// <summary>True once the character has asked for its location and stands on the map.</summary>
    public bool InWorld { get; set; }

    /// <summary>The character played on this connection, or null.</summary>
    public StubCharacter? Character => Account?.Character;

    /// <summary>Runs the handshake, then hands every packet to the handler until the client leaves.</summary>
    public async Task RunAsync(Action<GameConnection, byte[]> onPacket, CancellationToken ct)
    {
        await HandshakeAsync(ct);
        var buffer = new byte[8192];
        var pending = new List<byte>();
        while (!ct.IsCancellationRequested)
        {
            int read = await _stream.ReadAsync(buffer, ct);
            if (read == 0)
                return;
            var chunk = buffer.AsSpan(0, read).ToArray();
            _cipher.Decrypt(chunk);
            pending.AddRange(chunk);
            while (pending.Count >= 4)
            {
                int total = (pending[0] | pending[1] << 8) + PacketWriter.SealSize;
                if (total < 12 || total > PacketWriter.MaxSize)
                    throw new InvalidDataException($"Bad packet length {total}");
                if (pending.Count < total)
                    break;
                var packet = pending.GetRange(0, total).ToArray();
                pending.RemoveRange(0, total);
                onPacket(this, packet);
            }
        }
    }

    /// <summary>Sends a finished packet, sealed as the server's, under the game cipher.</summary>
    public void Send(byte[] packet)
    {
        var data = (byte[])packet.Clone();
        Encoding.ASCII.GetBytes("TQServer").CopyTo(data, data.Length - 8);
        lock (_sendLock)
        {
            _cipher.Encrypt(data);
            try { _stream.Write(data); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Sends the server's key-exchange packet (IVs, prime, generator, public key, ending in
    /// "TQServer") and reads the client's answer (its public key, ending in "TQClient"), both under
    /// the pre-handshake cipher, then keys the game cipher with the shared secret.
    /// </summary>
    private async Task HandshakeAsync(CancellationToken ct)
    {
        var pre = new GameCryptography();
        pre.SetKey(PreDhKey);
        var dh = new DHKeyExchange(Prime, Generator);
        byte[] clientIv = RandomNumberGenerator.GetBytes(8), serverIv = RandomNumberGenerator.GetBytes(8);

        var body = new MemoryStream();
        body.Write(RandomNumberGenerator.GetBytes(11));
        body.Write(new byte[4]);
        var padding = RandomNumberGenerator.GetBytes(12);
        WriteField(body, padding);
        WriteField(body, clientIv);
        WriteField(body, serverIv);
        WriteField(body, Encoding.ASCII.GetBytes(Prime));
        WriteField(body, Encoding.ASCII.GetBytes(Generator));
        WriteField(body, Encoding.ASCII.GetBytes(dh.PublicKey));
        body.Write(Encoding.ASCII.GetBytes("TQServer"));
        var hello = body.ToArray();
        BitConverter.GetBytes(hello.Length - 15).CopyTo(hello, 11);
        pre.Encrypt(hello);
        await _stream.WriteAsync(hello, ct);

        // The answer: 11 random bytes, its length after the length field, type, 12 padding bytes,
        // key length and key, "TQClient".
        var head = new byte[15];
        await _stream.ReadExactlyAsync(head, ct);
        pre.Decrypt(head);
        int rest = BitConverter.ToInt32(head, 11);
        if (rest < 24 || rest > 4096)
            throw new InvalidDataException("Bad handshake answer length.");
        var tail = new byte[rest];
        await _stream.ReadExactlyAsync(tail, ct);
        pre.Decrypt(tail);
        int keyLength = BitConverter.ToInt32(tail, 16);
        if (keyLength <= 0 || keyLength > rest - 20)
            throw new InvalidDataException("Bad handshake key length.");
        var clientKey = Encoding.ASCII.GetString(tail, 20, keyLength);

        _cipher.SetKey(dh.ComputeSharedSecret(clientKey));
        // The server's end takes the two IVs the other way round.
        _cipher.SetIvs(serverIv, clientIv);
    }

    private static void WriteField(Stream stream, byte[] value)
    {
        stream.Write(BitConverter.GetBytes(value.Length));
        stream.Write(value);
    }

    /// <summary>A random probable prime of the given size (Miller-Rabin, 32 rounds).</summary>
    private static BigInteger RandomPrime(int bits)
    {
        while (true)
        {
            var bytes = RandomNumberGenerator.GetBytes(bits / 8);
            bytes[0] |= 1;
            bytes[^1] |= 0x80;
            var candidate = new BigInteger(bytes, isUnsigned: true);
            if (IsProbablePrime(candidate))
                return candidate;
        }
    }

    private static bool IsProbablePrime(BigInteger n)
    {
        foreach (int small in new[] { 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37 })
            if (n % small == 0)
                return false;
        var d = n - 1;
        int r = 0;
        while (d.IsEven) { d >>= 1; r++; }
        for (int round = 0; round < 32; round++)
        {
            var a = new BigInteger(RandomNumberGenerator.GetBytes(n.GetByteCount(true) - 1), isUnsigned: true) + 2;
            var x = BigInteger.ModPow(a, d, n);
            if (x.IsOne || x == n - 1)
                continue;
            bool composite = true;
            for (int i = 1; i < r && composite; i++)
            {
                x = BigInteger.ModPow(x, 2, n);
                composite = x != n - 1;
            }
            if (composite)
                return false;
        }
        return true;
    }

    public void Dispose() => _client.Dispose();
}
