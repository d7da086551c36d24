/*
 * Tests for the network and content layers: packet byte round trips, parsing a spell animation
 * header, a Diffie-Hellman handshake feeding the game cipher on both ends, the seeded random
 * sequence, the chunk archive header and index, and the auth cipher. Each test builds its input in
 * memory. The `Chunk` helper writes one small archive that the two chunk tests read back, one with
 * the expected magic and one with a wrong magic.
 */
using System.Text;
using RenraDex.Core.Content;
using RenraDex.Core.Network.Cryptography;
using RenraDex.Core.Network.Packets;
using Xunit;

namespace RenraDex.Tests.Core;

public class NetworkTests
{
    [Fact]
    public void PacketRoundTripsThroughWriterAndReader()
    {
        // A negative `Time` shows the sign survives `ToBytes` and `Parse`.
        var back = MsgTick.Parse(new MsgTick { Time = -5, UID = 1000042 }.ToBytes());
        Assert.Equal((-5, 1000042u), (back.Time, back.UID));
    }

    [Fact]
    public void SpellAnimationWithNoTargetsKeepsItsHeader()
    {
        // The 20-byte header alone (no targets, seal cut off) is a whole packet.
        var bytes = MsgSpellAnimation.Create(1000042, 1000, 3, 50, 60, [])[..20];
        var anim = MsgSpellAnimation.Parse(bytes);
        Assert.Equal((1000042u, (ushort)1000, (ushort)3, (ushort)50, (ushort)60), (anim.CasterUID, anim.SpellID, anim.SpellLevel, anim.X, anim.Y));
    }

    [Fact]
    public void KeyExchangeKeysBothEndsOfTheGameCipher()
    {
        byte[] clientIv = [1, 2, 3, 4, 5, 6, 7, 8], serverIv = [9, 8, 7, 6, 5, 4, 3, 2];
        var server = new DHKeyExchange("7FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF", "5");
        // Server handshake as the client parses it: 11-byte prefix, padding, skipped field, then
        // IVs, P, G and the server key, each length-prefixed.
        var hs = new List<byte>(new byte[15]);
        // Each field is written as its `BitConverter` int32 length followed by its bytes. The
        // leading 3 zero bytes are the skipped field.
        foreach (var field in new[] { new byte[3], clientIv, serverIv, Ascii("7FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF"), Ascii("5"), Ascii(server.PublicKey) })
            hs.AddRange(BitConverter.GetBytes(field.Length).Concat(field));
        hs.AddRange(Ascii("TQServer"));

        var info = DHKeyExchange.ParseServerHandshake(hs.ToArray());
        var client = new DHKeyExchange(info.P, info.G);
        var clientSecret = client.ComputeSharedSecret(info.ServerPublicKey);
        var response = client.CreateClientResponse();
        // The client public key sits in the response as text starting at offset 35, with its int32
        // length stored at offset 31.
        var clientKey = Encoding.ASCII.GetString(response, 35, BitConverter.ToInt32(response, 31));
        Assert.Equal(clientSecret, server.ComputeSharedSecret(clientKey));

        var clientCrypto = new GameCryptography();
        clientCrypto.SetKey(clientSecret);
        clientCrypto.SetIvs(info.ClientIV, info.ServerIV);
        var serverCrypto = new GameCryptography();
        serverCrypto.SetKey(server.ComputeSharedSecret(clientKey));
        // The server passes its IVs in the opposite order from the client, so each side's encrypt
        // stream lines up with the other side's decrypt stream.
        serverCrypto.SetIvs(serverIv, clientIv);

        // The stream carries across calls, so pieces split differently on each end still agree.
        var plain = Encoding.ASCII.GetBytes("a packet that spans several cipher blocks");
        byte[] a = plain[..5], b = plain[5..];
        clientCrypto.Encrypt(a); clientCrypto.Encrypt(b);
        var wire = a.Concat(b).ToArray();
        Assert.NotEqual(plain, wire);
        // The ciphertext is split at 13 while the plaintext was split at 5. Decryption still
        // matches only because cipher state carries over between calls.
        byte[] c = wire[..13], d = wire[13..];
        serverCrypto.Decrypt(c); serverCrypto.Decrypt(d);
        Assert.Equal(plain, c.Concat(d).ToArray());

        var reply = (byte[])plain.Clone();
        serverCrypto.Encrypt(reply);
        clientCrypto.Decrypt(reply);
        Assert.Equal(plain, reply);
    }

    [Fact]
    public void RandFollowsTheRuntimeSequence()
    {
        // `Srand` resets shared static state, so the three `Rand` calls must come right after it
        // in this order.
        MsvcrtRandom.Srand(1);
        Assert.Equal(new[] { 41, 18467, 6334 }, new[] { MsvcrtRandom.Rand(), MsvcrtRandom.Rand(), MsvcrtRandom.Rand() });
    }

    [Fact]
    public void ChunkHeaderAndIndexReadBack()
    {
        var bytes = Chunk(ChunkHeader.ExpectedMagic);
        using var reader = new BinaryReader(new MemoryStream(bytes));
        var header = ChunkHeader.Read(reader);
        Assert.True(header.IsValid);
        // These values match what `Chunk` writes: no compression, 2 files and an index offset of
        // 30.
        Assert.Equal((ChunkCompressionType.None, 2u, 30L), (header.Compression, header.FileCount, header.IndexOffset));
        var records = ChunkFormat.ReadIndex(reader, header);
        Assert.Equal(new[] { "ui/a.txt", "b.bin" }, records.Select(r => r.Path));
        Assert.Equal(new ChunkIndexEntry(ChunkHasher.HashPath("b.bin"), 28, 2, 2), records[1].Entry);
    }

    [Fact]
    public void ChunkWithWrongMagicIsRejected()
    {
        using var reader = new BinaryReader(new MemoryStream(Chunk(0x12345678)));
        var header = ChunkHeader.Read(reader);
        Assert.False(header.IsValid);
        // `ReadIndex` throws on an invalid header instead of reading the index.
        Assert.Throws<InvalidDataException>(() => ChunkFormat.ReadIndex(reader, header));
    }

    [Fact]
    public void AuthCipherDecryptUndoesEncrypt()
    {
        var data = Ascii("tester:secret1 login exchange");
        var sent = (byte[])data.Clone();
        // Separate fresh instances encrypt and decrypt, so the round trip cannot rely on state
        // left in the encrypting instance.
        new AuthCryptography().Encrypt(sent);
        new AuthCryptography().Decrypt(sent);
        Assert.Equal(data, sent);
    }

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    // Header, 6 data bytes at 24, index at 30, then the paths.
    private static byte[] Chunk(uint magic)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The fields take 4+4+1+1+2+4+8 = 24 bytes, so the 6 data bytes land at 24 to 29 and the
        // index starts at 30.
        w.Write(magic); w.Write(1u); w.Write((byte)ChunkCompressionType.None); w.Write((byte)ChunkFlags.PreserveExact);
        w.Write((ushort)0); w.Write(2u); w.Write(30L);
        w.Write(Ascii("abcdXY"));
        // Each entry is a path hash, an 8-byte offset and the size written twice. "ui/a.txt"
        // covers "abcd" at 24, and "b.bin" covers "XY" at 28.
        foreach (var (path, offset, size) in new[] { ("ui/a.txt", 24L, 4u), ("b.bin", 28L, 2u) })
        { w.Write(ChunkHasher.HashPath(path)); w.Write(offset); w.Write(size); w.Write(size); }
        // The paths follow the entries in the same order, each prefixed by a ushort length.
        foreach (var path in new[] { "ui/a.txt", "b.bin" }) { w.Write((ushort)path.Length); w.Write(Ascii(path)); }
        return ms.ToArray();
    }
}
