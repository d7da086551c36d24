using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenraDex.Core.Network.Cryptography;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Connection;

/// <summary>
/// Manages network connection, packet sending, and receiving for Conquer Online game.
/// Handles packet assembly, encryption/decryption, and queued packet processing.
/// </summary>
/// <remarks>
/// <para>Features:</para>
/// <list type="bullet">
/// <item>TCP socket connection to Conquer Online server</item>
/// <item>Background receive loop with packet assembly</item>
/// <item>Packet encryption/decryption</item>
/// <item>Queued outgoing packets</item>
/// <item>Event-driven packet handling</item>
/// </list>
/// </remarks>
public class NetworkManager : IDisposable
{
    /// <summary>
    /// Receive buffer size in bytes.
    /// </summary>
    private const int ReceiveBufferSize = 8192;

    /// <summary>
    /// Maximum size of a single packet in bytes.
    /// </summary>
    private const int MaxPacketSize = 1024;

    /// <summary>
    /// Packet seal/overhead size in bytes.
    /// </summary>
    private const int PacketSealSize = 8;

    /// <summary>
    /// Pre-handshake encryption key (hardcoded protocol constant).
    /// </summary>
    private static readonly byte[] PreDHKey = Encoding.UTF8.GetBytes("DR654dt34trg4UI6");
    /// <summary>
    /// Set only by the constructor; ConnectAsync refuses to run in this mode and
    /// ContinueSendingThrough refuses to mix modes.
    /// </summary>
    private readonly bool _localOnly;
    private readonly byte[] _receiveBuffer = new byte[ReceiveBufferSize];
    /// <summary>
    /// Holds one partially assembled packet; bytes past its capacity wait in the caller's copy
    /// until earlier packets are drained out of it.
    /// </summary>
    private readonly byte[] _packetBuffer = new byte[MaxPacketSize];
    private readonly ConcurrentQueue<byte[]> _incomingPackets = new();
    private readonly ConcurrentQueue<byte[]> _outgoingPackets = new();
    private readonly AuthCryptography _authCrypto = new();
    private readonly GameCryptography _preDhCrypto = new();
    private readonly GameCryptography _gameCrypto = new();
    private readonly List<byte> _handshakeBuffer = [];
    /// <summary>
    /// Shared route object: after ContinueSendingThrough, every retired manager and the replacement
    /// hold the same instance, so Send, SendRaw, IsConnected and PingMs on any of them resolve to
    /// the current target.
    /// </summary>
    private volatile OutboundRoute _outboundRoute;
    private Socket? _socket;
    /// <summary>
    /// Count of valid bytes at the start of _packetBuffer; only the network thread changes it,
    /// apart from the reset when a new connection starts.
    /// </summary>
    private int _packetBufferOffset;
    /// <summary>
    /// Set by a packet handler during ProcessPackets to stop the loop; the rest stay queued for the
    /// next call.
    /// </summary>
    private bool _deferRemainingPackets;
    private DHKeyExchange? _dhExchange;
    private Thread? _networkThread;
    private volatile bool _running;
    private volatile bool _disposed;
    private volatile bool _disconnectFired;
    private bool _handshakeComplete;
    /// <summary>
    /// Stopwatch timestamp of the last send; zero until the first packet goes out, which keeps the
    /// ping sample from using an unset start.
    /// </summary>
    private long _lastSendTick;
    private float _pingMs;
    private bool _waitingForPong;
    public NetworkManager(bool localOnly = false)
    {
        _localOnly = localOnly;
        // Every manager starts as its own target; the route is only shared once it is handed to a
        // replacement.
        _outboundRoute = new OutboundRoute(this);
    }

    public bool IsLocalOnly => _localOnly;

    /// <summary>
    /// Mutable box so one Volatile.Write retargets all holders of the route at once.
    /// </summary>
    private sealed class OutboundRoute(NetworkManager target)
    {
        internal NetworkManager Target = target;
    }

    /// <summary>
    /// Event fired when a complete packet is received from the server.
    /// </summary>
    public event Action<PacketReader>? OnPacketReceived;

    /// <summary>
    /// Event fired when a network error occurs.
    /// </summary>
    public event Action<Exception>? OnError;

    /// <summary>
    /// Event fired when the socket successfully connects to the server.
    /// </summary>
    public event Action? OnConnected;

    /// <summary>
    /// Event fired when the socket disconnects.
    /// </summary>
    public event Action? OnDisconnected;

    /// <summary>
    /// Event fired when the DH key exchange handshake completes successfully.
    /// </summary>
    public event Action? OnHandshakeComplete;

    /// <summary>
    /// Gets whether the socket is currently connected.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            // Reads through the route so a retired manager reports the state of its replacement.
            var target = Volatile.Read(in _outboundRoute.Target);
            return target._socket?.Connected ?? false;
        }
    }

    /// <summary>
    /// Gets the current connection state.
    /// </summary>
    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;

    /// <summary>
    /// Current network ping in milliseconds, measured as the smoothed time
    /// between the last packet sent and the next data received.
    /// </summary>
    public float PingMs
    {
        get
        {
            var target = Volatile.Read(in _outboundRoute.Target);
            return target._pingMs;
        }
    }

    /// <summary>
    /// Switches outbound packet ownership to a newly authenticated transport
    /// belonging to the same authenticated session. Retires the predecessor
    /// atomically; an old network thread cannot resume sending through itself.
    /// </summary>
    public void ContinueSendingThrough(NetworkManager replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        // Captured once so the checks and the handover below work on the same route object.
        var route = _outboundRoute;
        // Rejects self-replacement, a manager already retired, and a replacement that has already
        // been redirected elsewhere or taken another route.
        if (ReferenceEquals(this, replacement) ||
            !ReferenceEquals(Volatile.Read(in route.Target), this) ||
            !ReferenceEquals(Volatile.Read(in replacement._outboundRoute.Target), replacement))
            throw new InvalidOperationException("The replacement must be a fresh transport for this session.");

        if (replacement._disposed)
            throw new ObjectDisposedException(nameof(replacement));

        if (_localOnly != replacement._localOnly)
            throw new InvalidOperationException("A local-only session cannot change its network mode.");

        // The replacement adopts the shared route before it is retargeted, so once the write below
        // lands both sides agree on who the target is.
        replacement._outboundRoute = route;
        // Published last: any Send that reads the target from here on enqueues on the
        // replacement's queue, never on this manager's.
        Volatile.Write(ref route.Target, replacement);
    }

    /// <summary>
    /// Asynchronously connect to the Conquer server.
    /// </summary>
    /// <param name="host">The server hostname or IP address.</param>
    /// <param name="port">The server port number.</param>
    public async Task ConnectAsync(string host, int port)
    {
        if (_localOnly)
            throw new InvalidOperationException("Network is disabled for the local Qualarex test.");

        // Only one connection per instance at a time; Disconnect must run before reconnecting.
        if (State != ConnectionState.Disconnected)
            throw new InvalidOperationException("Already connected or connecting");

        State = ConnectionState.Connecting;

        try
        {
            // IPv4 only, so the first resolved address must be an IPv4 one or the connect fails.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
                ReceiveBufferSize = ReceiveBufferSize,
                SendBufferSize = ReceiveBufferSize
            };

            var addresses = await Dns.GetHostAddressesAsync(host);
            // Takes the first DNS result without trying the others; an empty result throws here
            // and is reported through OnError.
            var endpoint = new IPEndPoint(addresses[0], port);

            await _socket.ConnectAsync(endpoint);

            State = ConnectionState.Connected;
            // Must be true before the thread starts, or NetworkLoop exits on its first check.
            _running = true;

            // Resets the pre-handshake cipher to its starting state; the server's handshake bytes
            // arrive under this key.
            _preDhCrypto.SetKey(PreDHKey);

            // Reset handshake state for new connection
            _handshakeComplete = false;
            // Clears leftovers from an earlier connection so the handshake tail match starts from
            // fresh bytes.
            _handshakeBuffer.Clear();
            _packetBufferOffset = 0;

            // Start network receive thread
            _networkThread = new Thread(NetworkLoop)
            {
                Name = "NetworkThread",
                IsBackground = true
            };
            _networkThread.Start();

            OnConnected?.Invoke();
        }
        catch (Exception ex)
        {
            // Resets state so a later ConnectAsync is allowed; the exception still reaches the
            // caller after OnError.
            State = ConnectionState.Disconnected;
            OnError?.Invoke(ex);
            throw;
        }
    }

    /// <summary>
    /// Disconnect from the server.
    /// </summary>
    public void Disconnect()
    {
        if (State == ConnectionState.Disconnected)
            return;

        // Stops NetworkLoop at its next check; the loop may still be mid-iteration on another
        // thread.
        _running = false;

        try
        {
            // Shutdown throws if the socket is already closed; that is ignored so cleanup always
            // continues.
            _socket?.Shutdown(SocketShutdown.Both);
        }
        catch { }

        _socket?.Close();
        _socket?.Dispose();
        _socket = null;

        State = ConnectionState.Disconnected;

        // OnDisconnected fires at most once over the life of the instance, even across several
        // Disconnect calls.
        if (_disconnectFired)
            return;

        _disconnectFired = true;
        OnDisconnected?.Invoke();
    }

    /// <summary>
    /// Send a packet to the server.
    /// Finalizes the packet and queues it for sending.
    /// </summary>
    /// <param name="packet">The packet writer to send.</param>
    public void Send(PacketWriter packet)
    {
        var target = Volatile.Read(in _outboundRoute.Target);
        // Packets sent before connecting or after disposal are dropped without error.
        if (target._disposed || (target.State != ConnectionState.Connected && target.State != ConnectionState.Authenticated))
            return;

        // Finalize runs on the caller's thread; only the finished bytes cross to the network
        // thread.
        var data = packet.Finalize();
        target._outgoingPackets.Enqueue(data);
    }

    /// <summary>
    /// Sends raw bytes to the server (pre-finalized packet data).
    /// Used for handshake responses and pre-encrypted data.
    /// </summary>
    /// <param name="data">The raw bytes to send.</param>
    public void SendRaw(byte[] data)
    {
        var target = Volatile.Read(in _outboundRoute.Target);
        if (target._disposed || (target.State != ConnectionState.Connected && target.State != ConnectionState.Authenticated))
            return;

        target._outgoingPackets.Enqueue(data);
    }

    /// <summary>
    /// Called from Update() to process all completed incoming packets.
    /// Dequeues each assembled packet and fires the OnPacketReceived event.
    /// </summary>
    public void ProcessPackets()
    {
        // Reset each call, so a deferral only lasts for the current pass.
        _deferRemainingPackets = false;
        while (!_deferRemainingPackets && _incomingPackets.TryDequeue(out var data))
        {
            try
            {
                using var reader = new PacketReader(data);
                // The reader is disposed right after the handlers return, so handlers must not
                // keep it.
                OnPacketReceived?.Invoke(reader);
            }
            catch (Exception ex)
            {
                // A failing handler is reported and the next packet is still processed.
                OnError?.Invoke(ex);
            }
        }
    }

    public void DeferRemainingPackets() => _deferRemainingPackets = true;

    /// <summary>
    /// Handles the DH key exchange handshake with a received server packet.
    /// This is called once the complete server handshake has been received.
    /// </summary>
    /// <param name="handshakeData">The handshake data received from the server.</param>
    public byte[] HandleHandshake(byte[] handshakeData)
    {
        // Parse the server's handshake packet
        var info = DHKeyExchange.ParseServerHandshake(handshakeData);

        // Create DH key exchange with server's parameters
        _dhExchange = new DHKeyExchange(info.P, info.G);

        // Compute shared secret from server's public key
        var sharedSecret = _dhExchange.ComputeSharedSecret(info.ServerPublicKey);

        // Initialize game encryption with shared secret and IVs
        _gameCrypto.SetKey(sharedSecret);
        // IV order is client first, then server, matching the order SetIvs takes them.
        _gameCrypto.SetIvs(info.ClientIV, info.ServerIV);

        // Mark as authenticated
        State = ConnectionState.Authenticated;

        // Return the client response packet
        return _dhExchange.CreateClientResponse();
    }

    /// <summary>
    /// Network receive and send loop running on separate thread.
    /// </summary>
    private void NetworkLoop()
    {
        while (_running && _socket != null)
        {
            try
            {
                // Check if socket is still connected (Poll returns true if closed)
                if (_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0)
                {
                    // Poll readable with nothing available means the peer closed the connection.
                    LogFile.Error("NetworkLoop: Socket closed by remote end (Poll=true, Available=0)");
                    if (_running) Disconnect();
                    break;
                }

                // Receive data
                if (_socket.Available > 0)
                {
                    // Reads at most the 8192-byte buffer; any further bytes are picked up on a
                    // later pass.
                    var receivedBytes = _socket.Receive(_receiveBuffer);
                    if (receivedBytes > 0)
                    {
                        ProcessReceivedData(receivedBytes);
                    }
                    else if (receivedBytes == 0)
                    {
                        // Graceful disconnect
                        LogFile.Error("NetworkLoop: Socket.Receive returned 0 - connection closed");
                        if (_running) Disconnect();
                        break;
                    }
                }

                // Process outgoing packets
                while (_outgoingPackets.TryDequeue(out var outgoing))
                {
                    // Sends run on this thread only, so encryption state changes in one order.
                    SendPacket(outgoing);
                }

                // Small sleep to prevent busy waiting
                Thread.Sleep(1);
            }
            catch (SocketException ex)
            {
                // Socket errors end the loop; other exceptions are reported and the loop keeps
                // going.
                LogFile.Error($"NetworkLoop: SocketException - {ex.SocketErrorCode}: {ex.Message}");
                if (_running)
                    Disconnect();
                break;
            }
            catch (Exception ex)
            {
                LogFile.Error("NetworkLoop: Exception - " + ex.GetType().Name + ": " + ex.Message);
                OnError?.Invoke(ex);
            }
        }
        LogFile.Write("NetworkLoop: Exited");
    }

    private void ProcessReceivedData(int length)
    {
        // During the plain TQServer handshake, route raw bytes into the
        // pre-DH crypto stream and accumulate them until we find "TQServer"
        // at the end of the buffer. TQServer is 8 ASCII bytes sent last.
        if (!_handshakeComplete)
        {
            // Copied because Decrypt works in place and _receiveBuffer is reused on the next
            // receive.
            var hsRaw = new byte[length];
            Array.Copy(_receiveBuffer, hsRaw, length);
            _preDhCrypto.Decrypt(hsRaw);
            for (var i = 0; i < length; i++)
                _handshakeBuffer.Add(hsRaw[i]);

            // The handshake is taken as complete only when the decrypted stream so far ends in the
            // 8-byte marker "TQServer".
            if (_handshakeBuffer.Count >= 8)
            {
                var tail = _handshakeBuffer.Skip(_handshakeBuffer.Count - 8).Take(8).ToArray();
                if (Encoding.ASCII.GetString(tail) == "TQServer")
                {
                    var hsCopy = _handshakeBuffer.ToArray();
                    _handshakeBuffer.Clear();
                    try
                    {
                        var response = HandleHandshake(hsCopy);
                        // The response goes out under the pre-handshake key; game encryption only
                        // applies afterwards.
                        _preDhCrypto.Encrypt(response);
                        // Sent directly on this thread instead of queued, so it cannot be
                        // overtaken by queued packets.
                        SendAll(response);
                        _handshakeComplete = true;
                        // Short pause after the response before signalling completion, so anything
                        // sent from OnHandshakeComplete follows it.
                        Thread.Sleep(100);
                        OnHandshakeComplete?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Disconnect();
                        OnError?.Invoke(ex);
                    }
                }
            }
            // During the handshake, no bytes reach packet assembly.
            return;
        }

        // Measure round-trip time from the last send to this receive,
        // closing the timer that SendPacket opened.
        if (_waitingForPong && _lastSendTick > 0)
        {
            var ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            // Stopwatch ticks converted to milliseconds; for example, 20,000 ticks at a 10,000,000
            // Hz frequency gives 2 ms.
            var rtt = (float)(ticks - _lastSendTick) / System.Diagnostics.Stopwatch.Frequency * 1000f;
            // The first sample, or any time the smoothed value is under 1 ms, is taken as it is;
            // otherwise 80/20 smoothing is used, so 50 ms then a 100 ms sample gives 60 ms.
            _pingMs = _pingMs < 1f ? rtt : _pingMs * 0.8f + rtt * 0.2f;
            _waitingForPong = false;
        }

        // Handshake already complete — copy, decrypt as game data, assemble.
        var data = new byte[length];
        Array.Copy(_receiveBuffer, data, length);

        if (State == ConnectionState.Authenticated)
        {
            // The stream is decrypted in arrival order before framing, because the cipher state
            // carries across chunks.
            _gameCrypto.Decrypt(data);
        }

        var offset = 0;
        while (offset < length)
        {
            // Copies only what fits; the outer loop takes the rest once complete packets have been
            // drained out of the buffer.
            var toCopy = Math.Min(length - offset, MaxPacketSize - _packetBufferOffset);
            Array.Copy(data, offset, _packetBuffer, _packetBufferOffset, toCopy);
            _packetBufferOffset += toCopy;
            offset += toCopy;

            while (_packetBufferOffset >= 4)
            {
                // Little-endian 16-bit payload length from the first two bytes; the packet on the
                // wire is this length plus the 8-byte seal.
                var payloadLength = _packetBuffer[0] | (_packetBuffer[1] << 8);
                var totalPacketLength = payloadLength + PacketSealSize;
                // A length below 4 or over 1016 (1024 minus the seal) cannot be framed, so the
                // stream is dropped, because the boundaries are lost.
                if (payloadLength < 4 || totalPacketLength > _packetBuffer.Length)
                {
                    _packetBufferOffset = 0;
                    LogFile.Error($"NetworkLoop: Invalid packet length {payloadLength} (total {totalPacketLength})");
                    Disconnect();
                    return;
                }

                // Incomplete packet: wait for more bytes and keep the partial packet in place.
                if (_packetBufferOffset < totalPacketLength)
                    break;

                var packet = new byte[totalPacketLength];
                Array.Copy(_packetBuffer, packet, totalPacketLength);
                _incomingPackets.Enqueue(packet);

                var remaining = _packetBufferOffset - totalPacketLength;
                // Leftover bytes are shifted to the front so the next length header sits at offset
                // 0.
                if (remaining > 0)
                    Array.Copy(_packetBuffer, totalPacketLength, _packetBuffer, 0, remaining);
                _packetBufferOffset = remaining;
            }
        }
    }

    /// <summary>
    /// Sends a packet to the server, encrypting if handshake is complete.
    /// </summary>
    /// <param name="data">The packet data to send</param>
    private void SendPacket(byte[] data)
    {
        if (_socket == null || !_socket.Connected)
            return;

        _lastSendTick = System.Diagnostics.Stopwatch.GetTimestamp();
        // Marks the start of the ping sample; the next data received closes it.
        _waitingForPong = true;

        if (State == ConnectionState.Authenticated)
        {
            // Encrypts a copy so the caller's array is left unchanged.
            var encrypted = new byte[data.Length];
            Array.Copy(data, encrypted, data.Length);
            _gameCrypto.Encrypt(encrypted);
            SendAll(encrypted);
        }
        else
        {
            SendAll(data);
        }
    }

    /// <summary>
    /// Sends all bytes to the socket, handling partial sends.
    /// </summary>
    /// <param name="data">The data to send.</param>
    private void SendAll(byte[] data)
    {
        var socket = _socket ?? throw new SocketException((int)SocketError.NotConnected);

        var sent = 0;
        while (sent < data.Length)
        {
            var bytesSent = socket.Send(data, sent, data.Length - sent, SocketFlags.None);
            // Send does not return zero on a live socket, so zero is treated as a reset to avoid
            // an endless loop.
            if (bytesSent <= 0)
                throw new SocketException((int)SocketError.ConnectionReset);
            sent += bytesSent;
        }
    }

    /// <summary>
    /// Disposes all resources used by the NetworkManager.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set before Disconnect so Send and SendRaw stop enqueuing right away.
        _disposed = true;
        Disconnect();
        GC.SuppressFinalize(this);
    }
}
