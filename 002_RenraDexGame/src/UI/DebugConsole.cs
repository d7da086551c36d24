/*
 * Keeps a single shared in-game log panel. Log stores timestamped entries in a list capped at 100,
 * writes each one through to the log file, and moves the scroll offset to the last page unless the
 * user has scrolled away. Update must run every frame with the keyboard state; it compares against
 * the previous frame so each key acts once per press, and it handles paging, Ctrl+C copying, the
 * filter switch and the category toggles. Draw reads the same offset, filter flag and category set
 * to render up to 28 lines with a scrollbar and an entry count.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraDex.Game.UI;

/// <summary>
/// Built-in debug console for displaying diagnostic messages in the game window itself.
/// Features: category filtering, scrolling, clipboard copy.
/// </summary>
public class DebugConsole
{
    private static DebugConsole? _instance;
    /// <summary>
    /// Created on first access through the private constructor, so every caller shares this one
    /// console and its message list.
    /// </summary>
    public static DebugConsole Instance => _instance ??= new DebugConsole();
    
    private bool _isVisible = false;
    /// <summary>
    /// Last frame's keys. Each binding fires only on the frame a key goes from up to down.
    /// </summary>
    private KeyboardState _previousKeyState;
    private readonly List<DebugMessage> _messages = new();
    /// <summary>
    /// Cap on stored entries; Log drops the oldest entries beyond 100.
    /// </summary>
    private readonly int _maxMessages = 100;
    /// <summary>
    /// Rows drawn per page and the basis for every scroll limit: the bottom offset is the message
    /// count minus 28.
    /// </summary>
    private readonly int _visibleMessages = 28;
    /// <summary>
    /// Index of the first message drawn. Log and Update keep it between 0 and count - 28.
    /// </summary>
    private int _scrollOffset = 0;
    /// <summary>
    /// While this is true, Log stops pulling the view to the bottom. PageUp and Home set it; End,
    /// or PageDown reaching the bottom, clears it.
    /// </summary>
    private bool _userIsBrowsing = false; // Tracks if user is manually browsing (pause auto-scroll)
    private bool _filterEnabled = false; // Category filtering disabled by default
    /// <summary>
    /// Categories shown when filtering is on, matched ignoring case. All eight listed categories
    /// start enabled, so turning on the filter alone hides only categories outside that list.
    /// </summary>
    private readonly HashSet<string> _enabledCategories = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] AllCategories = { "INFO", "NET", "AUTH", "ERROR", "PKT", "MAP", "MAP-LOAD", "MAP-RENDER" };
    
    public bool IsVisible => _isVisible;
    
    private DebugConsole()
    {
        foreach (var cat in AllCategories)
            _enabledCategories.Add(cat);
    }
    
    /// <summary>
    /// Logs a message to the debug console AND to LogFile for persistence.
    /// </summary>
    public void Log(string category, string message)
    {
        var msg = new DebugMessage
        {
            Timestamp = DateTime.Now,
            Category = category,
            Message = message
        };
        
        _messages.Add(msg);
        
        // Keep only last N messages
        while (_messages.Count > _maxMessages)
        {
            // Removing the oldest entry shifts every index down by one, so the offset follows to
            // keep a browsing view on the same lines. For example, 101 entries at offset 10 become
            // 100 entries at offset 9.
            _messages.RemoveAt(0);
            if (_scrollOffset > 0)
                _scrollOffset--;
        }
        
        // Auto-scroll to bottom only if user is not manually browsing
        if (!_userIsBrowsing)
        {
            // Pins the view to the last page: with 100 entries the offset is 72, and with 28 or
            // fewer it is 0.
            _scrollOffset = Math.Max(0, _messages.Count - _visibleMessages);
        }
        
        // Write to persistent log file
        WriteToLogFile(msg);
    }

    /// <summary>
    /// Only the category and text are written; the timestamp kept for the on-screen line is not
    /// passed on.
    /// </summary>
    private static void WriteToLogFile(DebugMessage msg)
    {
        Core.LogFile.Write($"[{msg.Category}] {msg.Message}");
    }

    public void FlushLogs()
    {
        Core.LogFile.Flush();
    }
    
    /// <summary>
    /// Shorthands that fix the category tag. The tags match AllCategories, so the default enabled
    /// set and the Draw colours apply to them.
    /// </summary>
    public void Log(string message) => Log("INFO", message);
    public void LogNetwork(string message) => Log("NET", message);
    public void LogAuth(string message) => Log("AUTH", message);
    public void LogError(string message) => Log("ERROR", message);
    public void LogPacket(string message) => Log("PKT", message);
    public void LogMap(string message) => Log("MAP", message);
    public void LogMapLoad(string message) => Log("MAP-LOAD", message);
    public void LogMapRender(string message) => Log("MAP-RENDER", message);
    
    /// <summary>
    /// Toggle a category on/off for filtering.
    /// </summary>
    public void ToggleCategory(string category)
    {
        // Adds or removes one name. Names outside AllCategories can be added too, and ERROR
        // entries stay visible in Draw whatever the set holds.
        if (_enabledCategories.Contains(category))
            _enabledCategories.Remove(category);
        else
            _enabledCategories.Add(category);
    }
    
    /// <summary>
    /// Toggle filtering on/off.
    /// </summary>
    public void SetFilterEnabled(bool enabled)
    {
        _filterEnabled = enabled;
    }
    
    /// <summary>
    /// Check if a category is enabled.
    /// </summary>
    public bool IsCategoryEnabled(string category)
    {
        return _enabledCategories.Contains(category);
    }
    
    /// <summary>
    /// Check if filtering is enabled.
    /// </summary>
    public bool IsFilterEnabled => _filterEnabled;
    
    /// <summary>
    /// Clears all messages.
    /// </summary>
    public void Clear()
    {
        // Resets the offset but leaves _userIsBrowsing unchanged, so a paused view stays paused
        // after clearing.
        _messages.Clear();
        _scrollOffset = 0;
    }
    
    private void CopyLastMessagesToClipboard(int count)
    {
        // When the list is empty, nothing is copied or logged.
        if (_messages.Count == 0) return;

        // Takes the newest count entries from the full list, ignoring the category filter. If
        // fewer entries are stored, all of them are copied.
        var recentMessages = _messages.TakeLast(count).ToList();
        var formattedMessages = new List<string>();
        foreach (var msg in recentMessages)
        {
            var time = msg.Timestamp.ToString("HH:mm:ss");
            formattedMessages.Add($"[{time}] [{msg.Category}] {msg.Message}");
        }
        var text = string.Join(Environment.NewLine, formattedMessages);

        try
        {
            TextCopy.ClipboardService.SetText(text);
            // The confirmation or error is logged after the copy, so it is not part of the copied
            // text but appears as a new console line.
            Log("INFO", $"Copied {recentMessages.Count} messages to clipboard");
        }
        catch (System.Exception ex)
        {
            Log("ERROR", $"Failed to copy to clipboard: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Toggles the console visibility.
    /// </summary>
    public void Toggle()
    {
        // Only flips the flag; no key binding in Update calls it.
        _isVisible = !_isVisible;
    }
    
    /// <summary>
    /// Updates the console state (checks for input).
    /// </summary>
    public void Update(KeyboardState keyState)
    {
        // Input is read only while the panel is open.
        if (_isVisible)
        {
            // Computed once from the count at the start of the frame; for example, 60 entries give
            // 32.
            int maxScroll = Math.Max(0, _messages.Count - _visibleMessages);
            
            // Scroll with Page Up/Down
            if (keyState.IsKeyDown(Keys.PageUp) && !_previousKeyState.IsKeyDown(Keys.PageUp))
            {
                // Scrolls back five lines, stopping at 0, and pauses auto-scroll.
                _scrollOffset = Math.Max(0, _scrollOffset - 5);
                _userIsBrowsing = true; // User is manually scrolling
            }
            
            if (keyState.IsKeyDown(Keys.PageDown) && !_previousKeyState.IsKeyDown(Keys.PageDown))
            {
                // With 60 entries and offset 30, this gives min(32, 35) = 32, which is the bottom,
                // so auto-scroll resumes.
                _scrollOffset = Math.Min(maxScroll, _scrollOffset + 5);
                
                // If scrolled to bottom, resume auto-scroll
                if (_scrollOffset >= maxScroll)
                {
                    _userIsBrowsing = false;
                }
            }
            
            // Jump to top/bottom with Home/End
            if (keyState.IsKeyDown(Keys.Home) && !_previousKeyState.IsKeyDown(Keys.Home))
            {
                _scrollOffset = 0;
                _userIsBrowsing = true; // User is browsing history
            }
            
            if (keyState.IsKeyDown(Keys.End) && !_previousKeyState.IsKeyDown(Keys.End))
            {
                _scrollOffset = maxScroll;
                _userIsBrowsing = false; // Resume auto-scroll when pressing End
            }
            
            // Copy messages with Ctrl+C
            if (keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl))
            {
                // Either Control key must be held when C goes down; the last 10 entries are then
                // copied.
                if (keyState.IsKeyDown(Keys.C) && !_previousKeyState.IsKeyDown(Keys.C))
                {
                    CopyLastMessagesToClipboard(10);
                }
            }
            
            // Toggle filtering with F
            if (keyState.IsKeyDown(Keys.F) && !_previousKeyState.IsKeyDown(Keys.F))
            {
                // The toggle is itself logged as INFO, so the confirmation lands in the list and
                // can move the view.
                _filterEnabled = !_filterEnabled;
                Log("INFO", $"Category filtering {(_filterEnabled ? "ENABLED" : "DISABLED")}");
            }
            
            // Toggle category filters with keys 1-6
            if (keyState.IsKeyDown(Keys.D1) && !_previousKeyState.IsKeyDown(Keys.D1))
            {
                // Keys 1 to 5 each flip one category and log its new state.
                ToggleCategory("INFO");
                Log("INFO", $"INFO category {(IsCategoryEnabled("INFO") ? "ON" : "OFF")}");
            }
            if (keyState.IsKeyDown(Keys.D2) && !_previousKeyState.IsKeyDown(Keys.D2))
            {
                ToggleCategory("NET");
                Log("INFO", $"NET category {(IsCategoryEnabled("NET") ? "ON" : "OFF")}");
            }
            if (keyState.IsKeyDown(Keys.D3) && !_previousKeyState.IsKeyDown(Keys.D3))
            {
                ToggleCategory("AUTH");
                Log("INFO", $"AUTH category {(IsCategoryEnabled("AUTH") ? "ON" : "OFF")}");
            }
            if (keyState.IsKeyDown(Keys.D4) && !_previousKeyState.IsKeyDown(Keys.D4))
            {
                ToggleCategory("ERROR");
                Log("INFO", $"ERROR category {(IsCategoryEnabled("ERROR") ? "ON" : "OFF")}");
            }
            if (keyState.IsKeyDown(Keys.D5) && !_previousKeyState.IsKeyDown(Keys.D5))
            {
                ToggleCategory("PKT");
                Log("INFO", $"PKT category {(IsCategoryEnabled("PKT") ? "ON" : "OFF")}");
            }
            if (keyState.IsKeyDown(Keys.D6) && !_previousKeyState.IsKeyDown(Keys.D6))
            {
                // Key 6 treats the three MAP categories as a group, keyed on MAP alone. If MAP is
                // on, all three are removed; otherwise all three are added, whatever state
                // MAP-LOAD and MAP-RENDER were in.
                bool wasEnabled = IsCategoryEnabled("MAP");
                if (wasEnabled)
                {
                    _enabledCategories.Remove("MAP");
                    _enabledCategories.Remove("MAP-LOAD");
                    _enabledCategories.Remove("MAP-RENDER");
                }
                else
                {
                    _enabledCategories.Add("MAP");
                    _enabledCategories.Add("MAP-LOAD");
                    _enabledCategories.Add("MAP-RENDER");
                }
                Log("INFO", $"MAP categories {(!wasEnabled ? "ON" : "OFF")}");
            }
        }
        
        // Stored on every call, visible or not. A key held while the panel opens therefore does
        // not fire on the first visible frame.
        _previousKeyState = keyState;
    }
    
    /// <summary>
    /// Draws the debug console panel.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        if (!_isVisible)
            return;

        // Fixed 800 by 500 panel in the top-left corner under the title bar, with 12-point text
        // and 16-pixel rows. The 28 rows fill 448 pixels below the 30-pixel header.
        var font = fontSystem.GetFont(12);
        int panelWidth = 800;
        int panelHeight = 500;
        int lineHeight = 16;
        int padding = 8;
        int areaTop = Game1.TitleBarHeight;
        var palette = new ThemePalette();

        ProceduralUI.DrawPanel(spriteBatch, pixel, new Rectangle(0, areaTop, panelWidth, panelHeight), palette);

        // Title bar with scroll indicator
        string scrollIndicator = _userIsBrowsing ? " [PAUSED - End to resume]" : "";
        // The hint text changes with the filter state, and the scroll note appears only while
        // auto-scroll is paused.
        string titleText = _filterEnabled
            ? $"Debug Console{scrollIndicator} (~ close, PgUp/Dn scroll, F filter, 1-6 categories)"
            : $"Debug Console{scrollIndicator} (~ close, PgUp/Dn scroll, F=enable filter)";
        ProceduralUI.DrawCartouche(spriteBatch, pixel,
            new Rectangle(6, areaTop + 2, panelWidth - 12, 24),
            palette, titleText, font, null, UiIcon.Settings);

        int startY = areaTop + 30;
        
        // Get visible messages
        int visibleCount = 0;
        // Walks forward from the offset but counts only drawn rows. With filtering on, skipped
        // entries do not use up rows, so the page can reach further down the list than 28 entries.
        for (int i = _scrollOffset; i < _messages.Count && visibleCount < _visibleMessages; i++)
        {
            var msg = _messages[i];
            
            // Skip non-matching categories when filtering is enabled
            if (_filterEnabled && msg.Category != "ERROR" && !_enabledCategories.Contains(msg.Category))
                continue;
            
            int y = startY + (visibleCount * lineHeight);
            
            // Color code by category
            Color color = msg.Category switch
            {
                "NET" => Color.Cyan,
                "AUTH" => Color.Yellow,
                "ERROR" => Color.Red,
                "PKT" => Color.LimeGreen,
                "MAP" => Color.CornflowerBlue,
                "MAP-LOAD" => Color.CornflowerBlue,
                "MAP-RENDER" => Color.CornflowerBlue,
                _ => Color.White
            };
            
            // Format: [HH:mm:ss] [CAT] Message
            string timestamp = msg.Timestamp.ToString("HH:mm:ss");
            string lineText = $"[{timestamp}] [{msg.Category}] {msg.Message}";
            
            font.DrawText(spriteBatch, lineText, new Vector2(padding, y), color);
            
            visibleCount++;
        }
        
        // Draw scrollbar if there are more messages than visible
        if (_messages.Count > _visibleMessages)
        {
            // The track runs 466 pixels, starting 32 pixels below the panel top. The thumb's share
            // is rows over total, with a 20-pixel minimum: 100 entries give 466 * 28 / 100 = 130
            // pixels, and at offset 72 of 72 the thumb sits 336 pixels down, at the bottom. The
            // counts include all entries, not just the filtered ones.
            int scrollbarHeight = panelHeight - 34;
            int scrollbarY = areaTop + 32;
            float scrollPercent = (float)_scrollOffset / (float)Math.Max(1, _messages.Count - _visibleMessages);
            int thumbHeight = Math.Max(20, (scrollbarHeight * _visibleMessages) / _messages.Count);
            int thumbY = scrollbarY + (int)((scrollbarHeight - thumbHeight) * scrollPercent);

            spriteBatch.Draw(pixel, new Rectangle(panelWidth - 12, scrollbarY, 8, scrollbarHeight),
                            new Color(30, 30, 30));
            spriteBatch.Draw(pixel, new Rectangle(panelWidth - 12, thumbY, 8, thumbHeight),
                            Color.Gray);
        }
        
        // Draw message count
        string countText = $"{_messages.Count} messages";
        // The count covers every stored entry, filtered or not, up to the 100 cap.
        font.DrawText(spriteBatch, countText, new Vector2(panelWidth - 100, areaTop + panelHeight - 20), Color.Gray);
    }
    
    /// <summary>
    /// Debug message entry.
    /// </summary>
    private class DebugMessage
    {
        /// <summary>
        /// Set by Log from local time and shown as HH:mm:ss in the panel and in copied text.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public string Category { get; set; } = "";
        public string Message { get; set; } = "";
    }
}
