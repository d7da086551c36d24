using RenraDex.Core.Network.Packets;
using RenraDex.Core.Network.Connection;

namespace RenraDex.Core.Chat;

/// <summary>
/// Manages chat messages, channels, and message formatting.
/// Handles sending, receiving, and display of chat messages.
/// </summary>
public class ChatManager
{
    /// <summary>
    /// Every outgoing message and raw command goes through this manager, and it is never
    /// null-checked here.
    /// </summary>
    private readonly NetworkManager _networkManager;

    /// <summary>
    /// Currently selected chat channel.
    /// </summary>
    public MsgMessage.ChatMode SelectedChannel { get; set; } = MsgMessage.ChatMode.Talk;

    /// <summary>
    /// Local player name for outgoing messages.
    /// </summary>
    public string LocalPlayerName { get; set; } = "";
    /// <summary>
    /// This becomes MessageUID1 on every outgoing message. It stays 0 until a caller sets it.
    /// </summary>
    public uint LocalPlayerUID { get; set; }

    /// <summary>
    /// Gets the count of messages in chat history.
    /// </summary>
    public int HistoryCount => _chatHistory.Count;

    /// <summary>
    /// Oldest entries come first, and GetRecentLines and the trimming both depend on that order.
    /// </summary>
    private readonly List<ChatLine> _chatHistory = new();
    /// <summary>
    /// This cap is shared by all three add methods. With 100 entries, adding one more drops the
    /// oldest.
    /// </summary>
    private readonly int _maxHistory = 100;

    /// <summary>
    /// Monotonically increasing version number, bumped on every history change.
    /// Consumers can compare against a stored version to skip redundant work.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Fired when a chat message is added to history (incoming or outgoing).
    /// </summary>
    public event Action? MessageAdded;

    /// <summary>
    /// Fired when a local (outgoing) chat message is sent to the server.
    /// The parameter is the sent packet.
    /// </summary>
    public event Action<MsgMessage>? LocalMessageSent;

    public ChatManager(NetworkManager networkManager)
    {
        _networkManager = networkManager;
    }

    /// <summary>
    /// Sends a chat message on the currently selected channel, optionally to a whisper target,
    /// and adds it to the local chat history.
    /// </summary>
    public void SendMessage(string text, string? whisperTarget = null)
    {
        // Empty or whitespace-only text sends nothing and leaves the history and Version
        // unchanged.
        if (string.IsNullOrWhiteSpace(text))
            return;

        var msg = new MsgMessage
        {
            Mode = SelectedChannel,
            Color = GetChannelColor(SelectedChannel),
            StyleFlags = 0,
            MessageUID1 = LocalPlayerUID,
            MessageUID2 = 0,
            Mesh = 0,
            From = LocalPlayerName,
            To = whisperTarget ?? "ALL",
            Message = text
        };

        // The message is sent before it is recorded, so if SendRaw throws, it never reaches the
        // local history.
        _networkManager.SendRaw(msg.ToBytes());

        // The sent message is echoed into history right away, so the local history shows it even
        // before any server echo arrives.
        AddMessage(msg);

        LocalMessageSent?.Invoke(msg);
    }

    /// <summary>
    /// Sends a raw chat command directly (e.g., #reply, #killmap).
    /// Does not modify SelectedChannel.
    /// </summary>
    public void SendRawCommand(MsgMessage msg)
    {
        // A raw command is sent only. It is not added to history and does not raise any event.
        _networkManager.SendRaw(msg.ToBytes());
    }

    /// <summary>
    /// Formats and adds a message to the local chat history for display.
    /// </summary>
    public void AddMessage(MsgMessage msg)
    {
        // The timestamp is the local receive time, because the packet's own fields are not used
        // for it.
        var chatLine = new ChatLine
        {
            Timestamp = DateTime.Now,
            Channel = msg.Mode,
            From = msg.From,
            Message = msg.Message,
            Color = msg.Color
        };

        _chatHistory.Add(chatLine);

        // Trim old messages
        while (_chatHistory.Count > _maxHistory)
            _chatHistory.RemoveAt(0);

        // Version is bumped before MessageAdded fires, so handlers already see the new version.
        Version++;
        MessageAdded?.Invoke();
    }

    /// <summary>
    /// Adds a system message to chat history.
    /// </summary>
    public void AddSystemMessage(string message)
    {
        var chatLine = new ChatLine
        {
            Timestamp = DateTime.Now,
            Channel = MsgMessage.ChatMode.TopLeftSystem,
            From = "System",
            Message = message,
            Color = MsgMessage.MsgColor.system
        };

        // System lines always use the TopLeftSystem channel and the system color, whatever the
        // caller's context.
        _chatHistory.Add(chatLine);

        while (_chatHistory.Count > _maxHistory)
            _chatHistory.RemoveAt(0);

        Version++;
        MessageAdded?.Invoke();
    }

    /// <summary>
    /// Adds a local player message to chat history (doesn't send to server).
    /// </summary>
    public void AddLocalMessage(string message, MsgMessage.ChatMode channel, string from)
    {
        var chatLine = new ChatLine
        {
            Timestamp = DateTime.Now,
            Channel = channel,
            From = from,
            Message = message,
            Color = MsgMessage.MsgColor.white
        };

        _chatHistory.Add(chatLine);

        while (_chatHistory.Count > _maxHistory)
            _chatHistory.RemoveAt(0);

        Version++;
        MessageAdded?.Invoke();
    }

    /// <summary>
    /// Gets recent chat messages as a readable list.
    /// </summary>
    public IReadOnlyList<ChatLine> GetRecentLines(int count)
    {
        // A count larger than the history returns everything. The result is a copy, so later adds
        // do not change it.
        return _chatHistory.TakeLast(count).ToList();
    }

    /// <summary>
    /// Clears chat history.
    /// </summary>
    public void ClearHistory()
    {
        _chatHistory.Clear();
        // Clearing bumps Version but does not raise MessageAdded, so listeners must watch Version
        // to notice a clear.
        Version++;
    }

    /// <summary>
    /// Gets the display name for a chat channel.
    /// </summary>
    public static string GetChannelName(MsgMessage.ChatMode channel) => channel switch
    {
        MsgMessage.ChatMode.Talk => "Talk",
        MsgMessage.ChatMode.Whisper => "Whisper",
        MsgMessage.ChatMode.Team => "Team",
        MsgMessage.ChatMode.Guild => "Guild",
        MsgMessage.ChatMode.World => "World",
        MsgMessage.ChatMode.TopLeftSystem => "System",
        _ => channel.ToString()
    };

    /// <summary>
    /// Gets the color for a chat channel.
    /// </summary>
    public static MsgMessage.MsgColor GetChannelColor(MsgMessage.ChatMode channel) => channel switch
    {
        MsgMessage.ChatMode.Talk => MsgMessage.MsgColor.white,
        MsgMessage.ChatMode.Whisper => MsgMessage.MsgColor.purple,
        MsgMessage.ChatMode.Team => MsgMessage.MsgColor.green,
        MsgMessage.ChatMode.Guild => MsgMessage.MsgColor.orange,
        MsgMessage.ChatMode.World => MsgMessage.MsgColor.yellow,
        MsgMessage.ChatMode.TopLeftSystem => MsgMessage.MsgColor.system,
        _ => MsgMessage.MsgColor.white
    };

    /// <summary>
    /// Available channels for cycling.
    /// </summary>
    public static readonly MsgMessage.ChatMode[] AvailableChannels =
    {
        MsgMessage.ChatMode.Talk,
        MsgMessage.ChatMode.Whisper,
        MsgMessage.ChatMode.Team,
        MsgMessage.ChatMode.Guild,
        MsgMessage.ChatMode.World
    };

    public void CycleChannel()
    {
        // A channel outside AvailableChannels gives -1, so the next channel is index 0, which is
        // Talk.
        int current = Array.IndexOf(AvailableChannels, SelectedChannel);
        int next = (current + 1) % AvailableChannels.Length;
        SelectedChannel = AvailableChannels[next];
    }

    public void CyclePreviousChannel()
    {
        int current = Array.IndexOf(AvailableChannels, SelectedChannel);
        // Adding Length keeps the value non-negative. From index 0 this wraps to 4, World. From -1
        // it gives index 3, Guild.
        int next = (current - 1 + AvailableChannels.Length) % AvailableChannels.Length;
        SelectedChannel = AvailableChannels[next];
    }
}

/// <summary>
/// A formatted chat message for display.
/// </summary>
public class ChatLine
{
    public DateTime Timestamp { get; set; }
    public MsgMessage.ChatMode Channel { get; set; }
    public string From { get; set; } = "";
    public string Message { get; set; } = "";
    public MsgMessage.MsgColor Color { get; set; }
}
