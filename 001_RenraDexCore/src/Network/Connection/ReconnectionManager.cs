/*
 * Re-establishes a game session in two hops: it logs in to the account server through
 * AccountServerClient, takes the game server address and session values from the forward response,
 * opens a fresh NetworkManager, waits for its key exchange, and queues MsgLogin.
 * ReconnectionResult carries the outcome, and exceptions inside the attempt become failed results.
 * On success the caller receives the connected NetworkManager and owns it. On each failure path
 * after it is created, the game client is disposed here. The account client is disposed in every
 * case.
 */
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Connection;

/// <summary>
/// Result of a reconnection attempt.
/// </summary>
public class ReconnectionResult
{
    /// <summary>True if the reconnection and MsgLogin were sent successfully.</summary>
    public bool Success { get; init; }

    /// <summary>New NetworkManager connected to the game server. Null on failure.</summary>
    public NetworkManager? NewNetworkManager { get; init; }

    /// <summary>Error message if reconnection failed.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>True if auth server rejected credentials (logical disconnect — don't retry).</summary>
    public bool IsAuthFailure { get; init; }
}

/// <summary>
/// Orchestrates full reconnection: auth server login → MsgForward parse →
/// game server DH handshake → MsgLogin send.
/// </summary>
public class ReconnectionManager
{
    /// <summary>
    /// Default endpoint and credentials for every attempt; the override arguments replace them for
    /// a single call only.
    /// </summary>
    private readonly string _serverIp;
    private readonly int _accountServerPort;
    private readonly string _username;
    private readonly string _password;

    public ReconnectionManager(string serverIp, int accountServerPort, string username, string password)
    {
        _serverIp = serverIp;
        _accountServerPort = accountServerPort;
        _username = username;
        _password = password;
    }

    /// <summary>
    /// The game server IP always comes from the forward response; only its port can be overridden.
    /// </summary>
    public async Task<ReconnectionResult> AttemptReconnectAsync(
        string? overrideIp = null, int? overrideAccountPort = null,
        int? overrideGamePort = null, CancellationToken ct = default)
    {
        var ip = overrideIp ?? _serverIp;
        var acctPort = overrideAccountPort ?? _accountServerPort;

        AccountServerClient? accountClient = null;
        NetworkManager? gameClient = null;

        try
        {
            // Step 1: Connect to account server (plain TCP, no crypto)
            LogFile.Write($"[Reconnect] Starting reconnect to {ip}:{acctPort}");
            accountClient = new AccountServerClient(ip, acctPort);

            // Caps the login at 5 seconds while still honouring the caller's token.
            using var authCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            authCts.CancelAfter(TimeSpan.FromSeconds(5));
            bool authSuccess;
            try
            {
                // WaitAsync only stops waiting; it does not cancel LoginAsync itself, which is
                // left running until the account client is disposed in finally.
                authSuccess = await accountClient.LoginAsync(_username, _password, "PrivoNex").WaitAsync(authCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter sends only the 5 s timeout here; caller cancellation skips this catch
                // and ends in the outer OperationCanceledException handler.
                authSuccess = false; // timed out
            }
            // Covers a login that finished while the caller's token was being cancelled.
            ct.ThrowIfCancellationRequested();

            if (!authSuccess || accountClient.ForwardResponse == null ||
                !accountClient.ForwardResponse.IsSuccess)
            {
                // Only an answer from the server that is not a success counts as an auth failure.
                // A timeout with no forward response gives IsAuthFailure false and "Account server
                // unreachable", so the caller may retry.
                var isAuthFail = accountClient.ForwardResponse != null &&
                                 !accountClient.ForwardResponse.IsSuccess;
                var error = accountClient.ForwardResponse != null
                    ? accountClient.ForwardResponse.GetErrorMessage()
                    : "Account server unreachable";
                LogFile.Error("[Reconnect] " + (isAuthFail ? "Auth rejected" : "Connection failed") + ": " + error);
                return new ReconnectionResult
                {
                    Success = false,
                    ErrorMessage = error,
                    IsAuthFailure = isAuthFail
                };
            }

            // Step 2: Got MsgForward — extract game server info
            var fwd = accountClient.ForwardResponse;
            var gamePort = overrideGamePort ?? fwd.Port;
            var gameIp = fwd.IP;

            LogFile.Write($"[Reconnect] Auth OK, connecting to game server {gameIp}:{gamePort}");

            // Step 3: Connect to game server
            gameClient = new NetworkManager();
            // Continuations run asynchronously, so the awaiting code below does not run inline on
            // the NetworkManager's network thread, which raises these events.
            var handshakeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Whichever signal arrives first decides the task. A disconnect resolves it to false.
            // An error faults it, and the await then throws into the outer catch.
            void HandleHandshakeComplete() => handshakeTcs.TrySetResult(true);
            void HandleDisconnect() => handshakeTcs.TrySetResult(false);
            void HandleError(Exception ex) => handshakeTcs.TrySetException(ex);

            // Handlers are attached before ConnectAsync starts the network thread, so a fast
            // handshake cannot be missed.
            gameClient.OnHandshakeComplete += HandleHandshakeComplete;
            gameClient.OnDisconnected += HandleDisconnect;
            gameClient.OnError += HandleError;

            await gameClient.ConnectAsync(gameIp, gamePort);
            ct.ThrowIfCancellationRequested();

            // Step 4: Wait for DH handshake (10s timeout)
            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            handshakeCts.CancelAfter(TimeSpan.FromSeconds(10));

            bool handshakeOk;
            try
            {
                // A cancelled caller token also lands in this catch and is then reported as a
                // handshake failure, not as a cancellation.
                handshakeOk = await handshakeTcs.Task.WaitAsync(handshakeCts.Token);
            }
            catch (OperationCanceledException)
            {
                handshakeOk = false;
            }

            // Detaching keeps the returned manager from holding delegates that point at this
            // attempt's completion source.
            gameClient.OnHandshakeComplete -= HandleHandshakeComplete;
            gameClient.OnDisconnected -= HandleDisconnect;
            gameClient.OnError -= HandleError;

            if (!handshakeOk)
            {
                LogFile.Error("[Reconnect] DH handshake failed or timed out");
                gameClient.Dispose();
                return new ReconnectionResult { Success = false, ErrorMessage = "Game server handshake failed" };
            }

            // Catches cancellation that arrives after a good handshake but before the login is
            // queued.
            ct.ThrowIfCancellationRequested();

            // Step 5: Send MsgLogin
            LogFile.Write("[Reconnect] Handshake OK, sending MsgLogin");
            // Both values come straight from the account server's forward response.
            var login = new MsgLogin
            {
                Key = fwd.Identifier,
                AccountHash = fwd.StateOrType
            };
            // SendRaw only enqueues. The network thread encrypts the packet because the state is
            // Authenticated, so success here means queued, not delivered.
            gameClient.SendRaw(login.ToBytes());
            LogFile.Write("[Reconnect] MsgLogin sent — reconnection successful");

            return new ReconnectionResult { Success = true, NewNetworkManager = gameClient };
        }
        catch (OperationCanceledException)
        {
            // Reached only through the caller's token, because both timeouts are caught earlier.
            gameClient?.Dispose();
            return new ReconnectionResult { Success = false, ErrorMessage = "Reconnection cancelled" };
        }
        catch (Exception ex)
        {
            LogFile.Error("[Reconnect] Exception: " + ex.Message);
            gameClient?.Dispose();
            return new ReconnectionResult { Success = false, ErrorMessage = ex.Message };
        }
        finally
        {
            accountClient?.Dispose();
        }
    }
}
