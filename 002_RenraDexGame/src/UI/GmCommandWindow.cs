/*
 * Runs a game-master control window as an immediate-mode UI. Each Update rebuilds a flat list of
 * button and label records from the current state, hit-tests that list against the mouse, and then
 * rebuilds it again so that Draw renders the effects of this frame's clicks. Sections fill a
 * shared catalog with entries, and selecting an entry builds a detail pane whose actions send "!"
 * commands through CommandSender or the chat manager. The next system chat line becomes the status
 * text. A single modal (choice list, confirmation or text prompt) sits on top and takes the clicks
 * while it is open. Initialize must run before Draw can paint anything, and Dispose unhooks the
 * chat and input-blocker callbacks.
 */
using RenraDex.Core.Chat;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.C3;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Rendering;
using EquipmentSlot = RenraDex.Core.Models.Items.EquipmentSlot;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Globalization;

namespace RenraDex.Game.UI;

/// <summary>
/// Also acts as an IUiSurface so an outer UI layer can query its bounds and move it. The bounds it
/// reports are the panel rectangle, not the modal or the drop shadow.
/// </summary>
public sealed class GmCommandWindow : IDisposable, IUiSurface
{
    /// <summary>
    /// One drawable element rebuilt every layout pass. A null Click marks a label, which is never
    /// hit-tested. A non-empty Clip means the control belongs to the scrolling detail pane and is
    /// drawn under a scissor. Modal controls receive clicks only while a modal is open, and the
    /// other controls receive clicks only while none is. Color and Size apply to label text only.
    /// </summary>
    private sealed record Control(
        string Id,
        string Text,
        Rectangle Rect,
        Action? Click,
        bool Enabled,
        bool Selected,
        bool Danger,
        Texture2D? Icon,
        string? Subtitle,
        Rectangle Clip,
        bool Modal,
        Color Color,
        int Size);

    /// <summary>
    /// State of the single open dialog. Which fields are set decides its kind: Options makes a
    /// paged choice list, TextAction makes a text prompt, and otherwise it is a message box that
    /// also shows a Confirm button when ConfirmAction is set.
    /// </summary>
    private sealed class Modal
    {
        /// <summary>
        /// Zero-based page of Options. It can go out of range after a wheel scroll and is clamped
        /// back when the modal is next built.
        /// </summary>
        public int Page;
        /// <summary>
        /// Maximum number of characters OnTextInput lets into Text.
        /// </summary>
        public int TextLimit;
        public List<(string name, Action action)>? Options;
        public Action? ConfirmAction;
        public Action<string>? TextAction;
        public string Title = "";
        /// <summary>
        /// For prompts this holds the validation error shown under the input. For message boxes it
        /// holds the body text.
        /// </summary>
        public string Message = "";
        public string Text = "";
    }

    /// <summary>
    /// Internal section keys. They select the loader in LoadSection and the detail builder, and
    /// form control ids such as "section:Mapas". SectionTitle maps them to the captions shown on
    /// the tabs.
    /// </summary>
    private static readonly string[] Sections = { "Objetos", "Habilidades", "Personaje", "Mapas", "Criaturas", "NPCs", "Jugadores", "Herramientas", "Animations" };
    private static readonly Color Back = new(16, 19, 17), Surface = new(25, 29, 25), Raised = new(56, 48, 32), Line = new(102, 78, 40), Gold = new(218, 183, 112), Ink = new(245, 237, 217), Muted = new(178, 172, 154), Accent = new(80, 64, 40), Danger = new(160, 72, 61);
    private readonly GraphicsDevice _graphics;
    private readonly ChatManager? _chat;
    private readonly Theme _theme;
    public Rendering.ModernAssets.ModernGaitCalibration? AnimationCalibration { get; set; }

    /// <summary>
    /// Builds calibration controls for one gait. Entry ids 1–4 encode the body and the gait: id
    /// &gt; 2 selects the female body and an even id selects run. For example, id 3 gives woman =
    /// true and run = false, which is the female walk. The settings object returned by Get is
    /// edited in place, so the lambdas below change the live preview directly.
    /// </summary>
    private void BuildAnimations(uint id, ref int y)
    {
        // Without a calibration source only a note is shown, and no copy action is added.
        if (AnimationCalibration is null) { Note(ref y, "Animation settings are unavailable.", 44); return; }
        bool woman = id > 2, run = (id & 1) == 0; var gait = AnimationCalibration.Get(woman, run);
        Note(ref y, "Live local preview. Use this body and walk or run. Settings last for this session.", 80);
        // An empty clip name means no animation is playing yet for this gait, so no frame figures
        // are shown.
        Note(ref y, gait.Clip.Length == 0 ? "Waiting for this animation…" : $"{gait.Clip}\nFrame {gait.Frame:F1} / {gait.FrameCount - 1} · {gait.FramesPerSecond:0} fps\nEffective animation speed: {gait.EffectiveSpeed:F2}x", 85);
        CalibrationNumber(ref y, "speed", "Animation · cross (%)", gait.SpeedPercent, 25, 200, n => gait.SpeedPercent = n);
        CalibrationNumber(ref y, "diagonal-speed", "Animation · diagonal (%)", gait.DiagonalSpeedPercent, 25, 200, n => gait.DiagonalSpeedPercent = n);
        CalibrationNumber(ref y, "movement", "Movement · cross (%)", gait.MovementPercent, 25, 200, n => gait.MovementPercent = n);
        CalibrationNumber(ref y, "diagonal-movement", "Movement · diagonal (%)", gait.DiagonalMovementPercent, 25, 200, n => gait.DiagonalMovementPercent = n);
        Row(ref y, "gait:enabled", gait.Footsteps ? "Contact footsteps: on" : "Contact footsteps: muted", () => gait.Footsteps = !gait.Footsteps);
        // A negative stored contact frame means an automatic choice. The field then shows the
        // automatic frame raised to at least 0, and typing or stepping a value stores an explicit
        // frame and turns footsteps back on.
        CalibrationNumber(ref y, "first", "First contact (frame)", gait.FirstFrame < 0 ? Math.Max(0, gait.AutomaticFirstFrame) : gait.FirstFrame, 0, gait.FrameCount - 1, n => { gait.FirstFrame = n; gait.Footsteps = true; });
        CalibrationNumber(ref y, "second", "Second contact (frame)", gait.SecondFrame < 0 ? Math.Max(0, gait.AutomaticSecondFrame) : gait.SecondFrame, 0, gait.FrameCount - 1, n => { gait.SecondFrame = n; gait.Footsteps = true; });
        Note(ref y, "Frames start at 0. 100% keeps the authored rate. Cross = screen horizontal/vertical. Movement stays within 0.25–2x base speed.", 70);
        Row(ref y, "gait:reset", "Reset this gait", gait.Reset);
        // The clipboard call can throw on platforms without clipboard support. Any exception is
        // caught, so the failure only shows up as a status message.
        DetailAction("gait:copy", "Copy all settings", () => { try { TextCopy.ClipboardService.SetText(AnimationCalibration.Export()); _status = "Settings copied to the clipboard."; } catch { _status = "Could not copy to the clipboard."; } });
    }

    /// <summary>
    /// A number field stepped by exactly 1 (it ignores _numberStep) and clamped to [min, max], plus
    /// a text prompt for direct entry. Unlike Number, it writes through the caller's setter instead
    /// of _values. The value is captured when the layout is built, which is correct because the
    /// layout is rebuilt every frame.
    /// </summary>
    private void CalibrationNumber(ref int y, string key, string label, int value, int min, int max, Action<int> set)
    {
        Note(ref y, label, 22);
        int row = y;
        Button("gait:" + key + ":minus", "−", new(_detailClip.X, row, 34, 30), () => set(Math.Max(min, value - 1)), value > min, clip: _detailClip);
        Button("gait:" + key + ":value", value.ToString(CultureInfo.InvariantCulture), new(_detailClip.X + 40, row, _detailClip.Width - 80, 30), () => Prompt($"{label}: {min}–{max}", 5, text =>
        {
            // Rejected input throws ArgumentException. SubmitText catches it, keeps the prompt
            // open and shows this message as its error text. For example, "250" for a 25–200 field
            // stays in the prompt with the range hint.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int typed) || typed < min || typed > max) throw new ArgumentException($"Enter a whole number from {min} to {max}.");
            set(typed);
        }), clip: _detailClip);
        Button("gait:" + key + ":plus", "+", new(_detailClip.Right - 34, row, 34, 30), () => set(Math.Min(max, value + 1)), value < max, clip: _detailClip);
        y += 40;
    }

    /// <summary>
    /// IsVisible turns on only through Toggle and off through Close, both directly and when access
    /// is lost during Update.
    /// </summary>
    public bool IsVisible { get; private set; }
    /// <summary>
    /// Recomputed every Update. Other systems read these flags to stop game input from reacting to
    /// clicks or keys that the window consumed.
    /// </summary>
    public bool CapturesMouseThisFrame { get; private set; }
    public bool CapturesKeyboardThisFrame { get; private set; }
    public bool CapturesInputThisFrame => CapturesMouseThisFrame || CapturesKeyboardThisFrame;
    /// <summary>
    /// Keyboard text is wanted only while the window is shown and a prompt modal is open.
    /// </summary>
    public bool AcceptsTextInput { get { return IsVisible ? _modal?.TextAction != null : false; } }
    /// <summary>
    /// When AccessProvider is not set, access falls back to GmMenuCommands.CanOpen for the local
    /// chat name.
    /// </summary>
    public Func<bool>? AccessProvider { get; set; }
    /// <summary>
    /// When unset, server features count as absent. Send then refuses the body, trace and gmequip
    /// commands, and the body action is disabled.
    /// </summary>
    public Func<bool>? ServerFeaturesProvider { get; set; }
    public Func<IReadOnlyDictionary<int, MonsterTypeDefinition>>? MonsterListProvider { get; set; }
    public Func<IReadOnlyDictionary<int, NpcTypeDefinition>>? NpcListProvider { get; set; }
    public Func<IEnumerable<ushort>>? HairListProvider { get; set; }
    public Func<IEnumerable<string>>? PlayerListProvider { get; set; }
    public Func<(int Map, int X, int Y)>? PositionProvider { get; set; }
    public Func<uint, Texture2D?>? ItemIconProvider { get; set; }
    public Func<ushort, Texture2D?>? SpellIconProvider { get; set; }
    public Action? OnCaptureNpcBillboards { get; set; }
    public Action? OnCaptureCompanions { get; set; }
    public Action? OnOpenEffectEditor { get; set; }
    /// <summary>
    /// When set, this takes priority over sending the command as a GM chat message.
    /// </summary>
    public Action<string>? CommandSender { get; set; }

    /// <summary>
    /// Scissor-enabled rasterizer state used only while drawing the detail pane, so scrolled
    /// content is cut off at the pane's edges.
    /// </summary>
    private readonly RasterizerState _clipRaster = new() { ScissorTestEnable = true };
    /// <summary>
    /// Holds the current section's entries, filtered list, paging and selection. Filters and
    /// LoadSection feed it, and BuildLayout reads a page from it.
    /// </summary>
    private readonly GmCatalogState _catalog = new();
    /// <summary>
    /// Rebuilt from scratch by every BuildLayout. Later entries are hit-tested first, so controls
    /// added later, such as modal ones, win over earlier ones at the same point.
    /// </summary>
    private readonly List<Control> _controls = new();
    private Texture2D? _pixel;
    private MouseState _previousMouse;
    private KeyboardState _previousKeys;
    /// <summary>
    /// _panel persists between frames so a dragged position is kept. _list and _details are derived
    /// from it on every layout.
    /// </summary>
    private Rectangle _panel, _list, _details;
    private Rectangle _detailClip;
    /// <summary>
    /// _pressed holds the id of the control under the left button when it went down. A click fires
    /// only if the release lands on that same id.
    /// </summary>
    private string _section = "Objetos", _pressed = "", _status = "Select an entry to see its options.";
    private string? _category, _prefix;
    private int? _quality;
    /// <summary>
    /// An unset level filter is 0..int.MaxValue. The level button reads _maxLevel == int.MaxValue
    /// as "all levels".
    /// </summary>
    private int _minLevel, _maxLevel = int.MaxValue;
    /// <summary>
    /// Values of number and pick fields keyed by field key. They persist across entries and
    /// sections, apart from those that Select resets. For example, the item "count" chosen for one
    /// item is still used for the next.
    /// </summary>
    private readonly Dictionary<string, int> _values = new();
    /// <summary>
    /// Increment for the +/− buttons of every Number field. It is shared by all sections and
    /// changed through StepChoice.
    /// </summary>
    private int _numberStep = 1;
    /// <summary>
    /// Vertical offset of the detail content in pixels. It is clamped against the previous layout's
    /// _detailHeight, so a shrinking pane corrects its scroll one frame later.
    /// </summary>
    private int _detailScroll;
    private int _detailHeight;
    private int _rows;
    /// <summary>
    /// _waitRelease ignores clicks until the left button has been released after opening, so the
    /// press that toggled the window cannot also hit a control.
    /// </summary>
    private bool _waitRelease, _dragging;
    /// <summary>
    /// Set when any mouse button goes down over the panel and cleared once all buttons are up.
    /// While set, the whole screen counts as "over" this window, so a drag that leaves the panel
    /// does not leak into the game.
    /// </summary>
    private bool _mouseGestureCaptured;
    private bool _mouseGestureThisFrame;
    private Point _dragOffset;
    private Modal? _modal;
    /// <summary>
    /// True from a successful Send until the next system chat line arrives. Only that line is shown
    /// as the server reply.
    /// </summary>
    private bool _awaitingReply;

    public GmCommandWindow(GraphicsDevice graphicsDevice, ChatManager? chatManager, Theme theme) { _graphics = graphicsDevice; _chat = chatManager; _theme = theme; }

    /// <summary>
    /// Creates the 1×1 white texture that every fill and procedural panel draws with. Draw returns
    /// early until this has run. It also registers the hit test with the global input blocker and
    /// subscribes to chat for command replies.
    /// </summary>
    public void Initialize()
    {
        _pixel = new Texture2D(_graphics, 1, 1);
        _pixel.SetData(new[] { Color.White });
        UIInputBlocker.RegisterMouseOverCheck(IsMouseOver);
        if (_chat != null)
            _chat.MessageAdded += OnChatMessageAdded;
    }

    /// <summary>
    /// Also true for the rest of a mouse gesture that began on the panel, even after the pointer
    /// has left it.
    /// </summary>
    public bool IsMouseOver(int x, int y)
    {
        return _mouseGestureThisFrame || (IsVisible && _panel.Contains(x, y));
    }
    /// <summary>
    /// Evaluated at every use, so a provider can revoke access while the window is open. Update and
    /// Send both close the window when that happens.
    /// </summary>
    private bool CanAccess => AccessProvider?.Invoke() ?? GmMenuCommands.CanOpen(0, _chat?.LocalPlayerName);
    private bool HasServerFeatures => ServerFeaturesProvider?.Invoke() ?? false;

    /// <summary>
    /// Opening snapshots the current mouse and keyboard state so that held keys or buttons do not
    /// register as new presses in the first Update. It then reloads the current section so the
    /// catalog reflects the providers' current data.
    /// </summary>
    public void Toggle()
    {
        if (IsVisible) { Close(); return; }
        if (!CanAccess) return;
        IsVisible = true; _waitRelease = true; _pressed = ""; _previousMouse = Mouse.GetState(); _previousKeys = Keyboard.GetState();
        LoadSection(_section);
    }

    /// <summary>
    /// Clearing the modal, the press and the drag means reopening never resumes a half-finished
    /// interaction. The section, selection and filters are kept.
    /// </summary>
    public void Close()
    {
        IsVisible = false;
        _modal = null;
        _pressed = "";
        _dragging = false;
    }

    private static string SectionTitle(string section) => section switch { "Objetos" => "Items", "Habilidades" => "Skills", "Personaje" => "Character", "Mapas" => "Maps", "Criaturas" => "Creatures", "Jugadores" => "Players", "Herramientas" => "Tools", _ => section };
    /// <summary>
    /// Reads a field value, falling back to the field's default when it was never set. Fallbacks
    /// are passed per call, so different call sites can use different defaults for the same key.
    /// </summary>
    private int Value(string key, int fallback) => _values.TryGetValue(key, out int value) ? value : fallback;
    private static GmMenuEntry Entry(uint id, string name, string category) => new(id, name, category, 0, 0, "");

    /// <summary>
    /// Switching or refreshing a section clears every catalog filter and the detail scroll, then
    /// replaces the catalog's entries. Section keys with no case get an empty catalog.
    /// </summary>
    private void LoadSection(string section)
    {
        _section = section; _category = _prefix = null; _quality = null; _minLevel = 0; _maxLevel = int.MaxValue; _detailScroll = 0;
        IEnumerable<GmMenuEntry> entries = Array.Empty<GmMenuEntry>();
        switch (section)
        {
            case "Animations":
                entries = new[] { Entry(1, "Male · walk", "Male"), Entry(2, "Male · run", "Male"), Entry(3, "Female · walk", "Female"), Entry(4, "Female · run", "Female") };
                break;
            case "Objetos":
                // Item quality is taken as the last decimal digit of the item id, which
                // QualityName turns into a label. For example, an id ending in 7 gives quality 7,
                // shown as "Unique".
                entries = ItemTypeLoader.All.Select(x => new GmMenuEntry(x.ItemID, x.DisplayName, ItemCategory(x), (int)x.RequiredLevel, (int)(x.ItemID % 10), x.FormattedDescription));
                break;
            case "Habilidades":
                // Spells are named after their first level entry. Spells without levels, or whose
                // name is blank or "None", are left out.
                entries = MagicTypeLoader.SpellsByID.Where(x => x.Value.Count > 0 && !string.IsNullOrWhiteSpace(x.Value[0].Name) && x.Value[0].Name != "None")
                    .Select(x => Entry(x.Key, x.Value[0].Name, "Habilidades"));
                break;
            case "Personaje":
                // Entry ids in this section are interpreted by BuildCharacter. Ids 1–3 are tools,
                // class entries carry base class ids, and hair entries are offset by 100000 so
                // that they cannot collide with the other ids.
                entries = new[] { Entry(1, "Nivel y atributos", "Progreso"), Entry(2, "Monedas y experiencia", "Progreso"), Entry(3, "Equipamiento libre", "Pruebas"), Entry(1003, "Masculino · cuerpo A", "Cuerpos"), Entry(1004, "Masculino · cuerpo B", "Cuerpos"), Entry(2001, "Femenino · cuerpo A", "Cuerpos"), Entry(2002, "Femenino · cuerpo B", "Cuerpos") }
                    .Concat(new[] { (10u, "Trojan"), (20u, "Warrior"), (40u, "Archer"), (50u, "Ninja"), (60u, "Monk"), (70u, "Pirate"), (132u, "Water Taoist"), (142u, "Fire Taoist") }.Select(x => Entry(x.Item1, x.Item2, "Clases")))
                    .Concat((HairListProvider?.Invoke() ?? Array.Empty<ushort>()).Distinct().Select(id => Entry((uint)(100000 + id), $"Estilo {id % 100:00} · color {id / 100}", "Cabello")));
                break;
            case "Mapas":
                // One registry key is excluded from the list. A fixed set of keys is grouped as
                // "Ciudades" and the rest as "Otros mapas".
                entries = MapRegistry.GetAllEntries().Where(x => x.Key != 1601).Select(x => Entry(
                    (uint)x.Key,
                    x.Value.DisplayName,
                    x.Key is 1000 or 1002 or 1011 or 1015 or 1020 or 1036 ? "Ciudades" : "Otros mapas"));
                break;
            case "Criaturas":
                entries = (MonsterListProvider?.Invoke()?.Values ?? Enumerable.Empty<MonsterTypeDefinition>())
                    .Select(x => new GmMenuEntry((uint)x.TypeId, x.Name, "Criaturas", x.Level, 0, $"Nivel {x.Level}"));
                break;
            case "NPCs":
                // NPC ids outside 1..ushort.MaxValue are dropped. The detail pane later sends the
                // id in a command.
                entries = (NpcListProvider?.Invoke()?.Values ?? Enumerable.Empty<NpcTypeDefinition>())
                    .Where(x => x.TypeId > 0 && x.TypeId <= ushort.MaxValue)
                    .Select(x => Entry((uint)x.TypeId, string.IsNullOrWhiteSpace(x.Name) ? $"NPC {x.TypeId}" : x.Name, "NPCs"));
                break;
            case "Jugadores":
                // Player ids are only positions in the sorted, de-duplicated name list, numbered
                // from 1. A refresh that adds or removes names can shift which name carries which
                // id.
                entries = (PlayerListProvider?.Invoke() ?? Array.Empty<string>()).Distinct().OrderBy(x => x).Select((name, i) => Entry((uint)(i + 1), name, "En pantalla"));
                break;
            case "Herramientas":
                entries = new[] { Entry(1, "Recuperación", "Personaje"), Entry(2, "Visibilidad", "Personaje"), Entry(3, "Inventario y habilidades", "Limpieza"), Entry(4, "Efectos XP", "Pruebas"), Entry(5, "Capturas y editor", "Pruebas"), Entry(6, "Servidor y anuncios", "Servidor") };
                break;
        }
        _catalog.SetEntries(entries);
    }

    /// <summary>
    /// Categories come from the equipment slot. Right-hand weapons whose id divided by 1000 equals
    /// 500 count as bows (for example, 500301 / 1000 = 500), and slotless items are split by their
    /// consumable, gem and material flags in that order.
    /// </summary>
    private static string ItemCategory(ItemTypeData i) => i.EquipmentSlot switch { EquipmentSlot.Armor => "Armaduras", EquipmentSlot.Helmet => "Cascos", EquipmentSlot.Boots => "Botas", EquipmentSlot.LeftWeapon => "Escudos", EquipmentSlot.RightWeapon => i.ItemID / 1000 == 500 ? "Arcos" : "Armas", EquipmentSlot.Necklace => "Collares", EquipmentSlot.Ring => "Anillos", EquipmentSlot.None => i.IsConsumable ? "Consumibles" : i.IsGem ? "Gemas" : i.IsMaterial ? "Materiales" : "Otros objetos", _ => i.EquipmentSlot.ToString() };
    /// <summary>
    /// Any filter change resets the detail scroll, because the visible entries may change.
    /// </summary>
    private void Filter() { _catalog.SetFilter(_category, _minLevel, _maxLevel, _quality, _prefix); _detailScroll = 0; }

    /// <summary>
    /// Reports capture flags first, from the previous gesture state, so callers see them even while
    /// hidden. It then builds the layout, handles keys, clicks, dragging, wheel and text, and
    /// finally rebuilds the layout so that Draw shows the post-input state.
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouse, KeyboardState keys, Rectangle viewport)
    {
        CapturesKeyboardThisFrame = AcceptsTextInput;
        _mouseGestureThisFrame = _mouseGestureCaptured;
        CapturesMouseThisFrame = IsMouseOver(mouse.X, mouse.Y);
        if (IsVisible && !CanAccess) Close();
        // While hidden, only the gesture flag and the previous input snapshots are maintained.
        // Otherwise the first press after reopening could be compared against stale state.
        if (!IsVisible) { if (!AnyMouseButtonDown(mouse)) _mouseGestureCaptured = false; _previousMouse = mouse; _previousKeys = keys; return; }
        // The first build produces this frame's controls for hit-testing, using the panel position
        // from the last frame.
        BuildLayout(viewport);
        // A fresh press of any button over the panel starts a captured gesture. Holding a button
        // that was pressed elsewhere does not count.
        if (_panel.Contains(mouse.Position) && ((mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released)
            || (mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released)
            || (mouse.MiddleButton == ButtonState.Pressed && _previousMouse.MiddleButton == ButtonState.Released)))
            _mouseGestureCaptured = true;
        _mouseGestureThisFrame |= _mouseGestureCaptured;
        CapturesMouseThisFrame |= IsMouseOver(mouse.X, mouse.Y);
        bool down = mouse.LeftButton == ButtonState.Pressed, pressed = down && _previousMouse.LeftButton == ButtonState.Released, released = !down && _previousMouse.LeftButton == ButtonState.Pressed;
        // Shift+F4 closes the window. Escape first dismisses an open modal and closes the window
        // only when no modal is open. Both mark the keyboard as captured so that the game ignores
        // the key.
        if (keys.IsKeyDown(Keys.F4) && _previousKeys.IsKeyUp(Keys.F4) && (keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift))) { CapturesKeyboardThisFrame = true; Close(); }
        else if (keys.IsKeyDown(Keys.Escape) && _previousKeys.IsKeyUp(Keys.Escape)) { CapturesKeyboardThisFrame = true; if (_modal != null) { _modal = null; } else { Close(); } _pressed = ""; }
        else if (!_waitRelease)
        {
            // Topmost enabled clickable control under the mouse, restricted to the modal layer
            // when a modal is open. Clipped controls must also lie inside their clip rectangle, so
            // detail rows that have scrolled out of view cannot be hit.
            var hit = _controls.LastOrDefault(c => c.Enabled && c.Click != null && c.Modal == (_modal != null) && c.Rect.Contains(mouse.Position) && (c.Clip == Rectangle.Empty || c.Clip.Contains(mouse.Position)));
            if (pressed)
            {
                _pressed = hit?.Id ?? "";
                // A press on empty space in the header strip starts a drag. The strip is 57 px
                // tall and excludes the rightmost 56 px, where the close button sits.
                if (_modal == null && hit == null && new Rectangle(_panel.X, _panel.Y, _panel.Width - 56, 57).Contains(mouse.Position)) { _dragging = true; _dragOffset = mouse.Position - _panel.Location; }
            }
            // The panel is kept 8 px inside the viewport and below the title bar. Math.Max keeps
            // the clamp range valid when the panel is larger than the space available, in which
            // case it is pinned to the top-left margin.
            if (_dragging && down) _panel.Location = new(Math.Clamp(mouse.X - _dragOffset.X, viewport.X + 8, Math.Max(viewport.X + 8, viewport.Right - _panel.Width - 8)), Math.Clamp(mouse.Y - _dragOffset.Y, viewport.Y + Game1.TitleBarHeight + 8, Math.Max(viewport.Y + Game1.TitleBarHeight + 8, viewport.Bottom - _panel.Height - 8)));
            // The click runs on release only if the release lands on the control that was pressed.
            // Actions report invalid input by throwing ArgumentException, which becomes the status
            // text. Other exceptions propagate.
            if (released) { _dragging = false; var click = hit != null && hit.Id == _pressed ? hit.Click : null; _pressed = ""; try { click?.Invoke(); } catch (ArgumentException exception) { _status = exception.Message; } }
            int scroll = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
            if (scroll != 0 && _panel.Contains(mouse.Position))
            {
                // The wheel scrolls the most specific area under the pointer: modal option pages,
                // then the detail pane by 96 px per notch direction, then catalog pages. Scrolling
                // up moves back.
                if (_modal?.Options != null) _modal.Page += scroll > 0 ? -1 : 1;
                else if (_detailClip.Contains(mouse.Position)) _detailScroll = Math.Clamp(_detailScroll - Math.Sign(scroll) * 96, 0, Math.Max(0, _detailHeight - _detailClip.Height));
                else if (_list.Contains(mouse.Position)) _catalog.Page += scroll > 0 ? -1 : 1;
            }
            if (_modal?.TextAction != null)
            {
                if (keys.IsKeyDown(Keys.Enter) && _previousKeys.IsKeyUp(Keys.Enter)) SubmitText();
                // Ctrl+V pastes by feeding each clipboard character through OnTextInput, so the
                // length limit and the control-character filter also apply to pasted text.
                if (keys.IsKeyDown(Keys.V) && _previousKeys.IsKeyUp(Keys.V) && (keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl)))
                {
                    try { foreach (char ch in TextCopy.ClipboardService.GetText() ?? "") OnTextInput(ch); }
                    catch { _status = "Could not read the clipboard."; }
                }
            }
        }
        // Button-up states are applied after the click handling, so the release that ends
        // _waitRelease cannot itself trigger a click.
        if (!down) _waitRelease = false; if (!AnyMouseButtonDown(mouse)) _mouseGestureCaptured = false;
        // The second layout pass reflects any section, selection, modal or scroll change made
        // above. Draw uses these controls, and the next Update hit-tests against them.
        CapturesKeyboardThisFrame |= AcceptsTextInput; _previousMouse = mouse; _previousKeys = keys; BuildLayout(viewport);
    }

    private static bool AnyMouseButtonDown(MouseState mouse)
    {
        return mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed || mouse.MiddleButton == ButtonState.Pressed;
    }

    /// <summary>
    /// Accepts a character only while a prompt is open. Backspace deletes the last character, other
    /// control characters are ignored, and input beyond TextLimit is dropped.
    /// </summary>
    public void OnTextInput(char c)
    {
        if (!IsVisible || _modal?.TextAction == null) return;
        if (c == '\b') { if (_modal.Text.Length > 0) _modal.Text = _modal.Text[..^1]; }
        else if (!char.IsControl(c) && _modal.Text.Length < _modal.TextLimit) _modal.Text += c;
    }

    /// <summary>
    /// Lays out the panel and rebuilds every control. The panel size is capped at 1080×720. It is
    /// re-centred only when its size changes, so a dragged panel stays where it is until a viewport
    /// resize alters its size. For example, a 1280‑wide viewport gives panelW 1080, tabs 142 px,
    /// details 302 px and a list of 1080−142−302−48 = 588 px.
    /// </summary>
    private void BuildLayout(Rectangle viewport)
    {
        int panelW = Math.Min(1080, viewport.Width - 24), panelH = Math.Min(720, viewport.Height - Game1.TitleBarHeight - 24);
        if (_panel.Width != panelW || _panel.Height != panelH) _panel = new Rectangle(viewport.X + (viewport.Width - panelW) / 2, viewport.Y + Game1.TitleBarHeight + (viewport.Height - Game1.TitleBarHeight - panelH) / 2, panelW, panelH);
        _controls.Clear();
        // Panels narrower than 850 px use narrower tab and detail columns, so the list keeps room.
        int tabWidth = panelW < 850 ? 112 : 142, detailWidth = panelW < 850 ? 258 : 302;
        _list = new(_panel.X + tabWidth + 20, _panel.Y + 70, panelW - tabWidth - detailWidth - 48, panelH - 111);
        _details = new(_list.Right + 12, _list.Y, detailWidth, _list.Height);
        Button("close", "×", new Rectangle(_panel.Right - 46, _panel.Y + 14, 30, 30), Close);
        for (int i = 0; i < Sections.Length; i++)
        {
            string section = Sections[i];
            Button("section:" + section, SectionTitle(section), new Rectangle(_panel.X + 12, _list.Y + i * 43, tabWidth, 36), () => LoadSection(section), true, section == _section);
        }
        Label("navhint", "GM / PM\nShift + F4", new Rectangle(_panel.X + 18, _panel.Bottom - 86, tabWidth - 12, 46), Muted, 16);
        int half = (_list.Width - 6) / 2;
        // Category options come from the categories present in the current section's unfiltered
        // entries, in sorted order, after an "All" entry.
        Button("filter:category", _category ?? "All categories", new Rectangle(_list.X, _list.Y, half, 32), () => Choose("Category", new[] { ("All", new Action(() => { _category = null; Filter(); })) }.Concat(_catalog.Entries.Select(x => x.Category).Distinct().OrderBy(x => x).Select<string, (string, Action)>(c => (c, () => { _category = c; Filter(); })))));
        Button("filter:letter", _prefix == null ? "Name: A–Z" : "Name: " + _prefix, new Rectangle(_list.X + half + 6, _list.Y, _list.Width - half - 6, 32), () => Choose("First letter", new[] { ("All", new Action(() => { _prefix = null; Filter(); })) }.Concat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".Select<char, (string, Action)>(c => (c.ToString(), () => { _prefix = c.ToString(); Filter(); })))));
        if (_section is "Objetos" or "Criaturas")
        {
            // Level filter buckets span ten levels each, 0–9 up to 140–149. Only Items and
            // Creatures show this filter.
            Button("filter:level", _maxLevel == int.MaxValue ? "Todos los niveles" : $"Nivel {_minLevel}–{_maxLevel}", new Rectangle(_list.X, _list.Y + 38, half, 32), () => Choose("Nivel requerido", new[] { ("All", new Action(() => { _minLevel = 0; _maxLevel = int.MaxValue; Filter(); })) }.Concat(Enumerable.Range(0, 15).Select<int, (string, Action)>(i => ($"{i * 10}–{i * 10 + 9}", () => { _minLevel = i * 10; _maxLevel = i * 10 + 9; Filter(); })))));
            // The quality choices are the values that QualityName distinguishes: 0 stands for
            // every quality up to 5 ("Normal"), and 6–9 have their own names.
            if (_section == "Objetos") Button("filter:quality", _quality == null ? "Todas las calidades" : QualityName(_quality.Value), new Rectangle(_list.X + half + 6, _list.Y + 38, _list.Width - half - 6, 32), () => Choose("Calidad del objeto", new[] { ("All", new Action(() => { _quality = null; Filter(); })) }.Concat(new[] { 0, 6, 7, 8, 9 }.Select<int, (string, Action)>(q => (QualityName(q), () => { _quality = q; Filter(); })))));
        }
        else Button("refresh", "Refresh catalog", new Rectangle(_list.X, _list.Y + 38, _list.Width, 32), () => LoadSection(_section));
        int listY = _list.Y + 82;
        // Number of 52 px rows that fit under the filter bar and above the pager, at least 1.
        _rows = Math.Max(1, (_list.Height - 122) / 52);
        // Paging in the catalog is done by PageEntries with this row count. The page-jump modal
        // below counts pages over the same filtered list.
        var page = _catalog.PageEntries(_rows);
        for (int i = 0; i < page.Count; i++)
        {
            var e = page[i];
            // Icons come from the providers only for items and spells. Spell ids are narrowed to
            // ushort for the spell lookup.
            var icon = _section == "Objetos" ? ItemIconProvider?.Invoke(e.Id) : _section == "Habilidades" ? SpellIconProvider?.Invoke((ushort)e.Id) : null;
            string subtitle = _section == "Objetos" ? $"Nv. {e.Level} · {QualityName(e.Quality)} · {e.Id}" : $"{e.Category} · {DisplayId(e)}";
            Button("entry:" + e.Id, e.Name, new Rectangle(_list.X, listY + i * 52, _list.Width, 48), () => Select(e), true, _catalog.Selected?.Id == e.Id, false, icon, subtitle);
        }
        if (page.Count == 0) Label("empty", "No results.\nTry different filters.", new Rectangle(_list.X + 8, listY + 20, _list.Width - 16, 60), Muted);
        // Ceiling division for the page count, at least 1 even when the list is empty. For
        // example, 25 filtered entries at 8 rows give (25 + 7) / 8 = 4 pages.
        int pages = Math.Max(1, (_catalog.Filtered.Count + _rows - 1) / _rows), pager = _list.Bottom - 32;
        Button("page:prev", "‹", new Rectangle(_list.X, pager, 32, 30), () => _catalog.Page--, _catalog.Page > 0);
        Button("page:next", "›", new Rectangle(_list.Right - 32, pager, 32, 30), () => _catalog.Page++, _catalog.Page + 1 < pages);
        Button("page:jump", $"{_catalog.Page + 1} / {pages} · {_catalog.Filtered.Count}", new Rectangle(_list.X + 38, pager, _list.Width - 76, 30), () => Choose("Go to page", Enumerable.Range(0, pages).Select(p => ($"Page {p + 1}", new Action(() => _catalog.Page = p)))));
        BuildDetails();
        // The status bar is a button, so long messages truncated here can be read in full in a
        // message modal.
        Button("status:details", _status, new Rectangle(_panel.X + 12, _panel.Bottom - 33, _panel.Width - 24, 25), () => _modal = new Modal { Title = "Request status", Message = _status });
        // Modal controls are added last, so the last-match hit test gives them priority.
        if (_modal != null) BuildModal();
    }

    /// <summary>
    /// Selecting an entry resets the detail scroll and seeds some field values. The spell level is
    /// set to the spell's highest level (0 outside the skills section), the promotion to 0, and the
    /// teleport X/Y to the current position, or to a fixed fallback position when no provider is
    /// set.
    /// </summary>
    private void Select(GmMenuEntry entry)
    {
        _catalog.Select(entry.Id);
        _detailScroll = 0;
        _values["spellLevel"] = _section == "Habilidades" ? MagicTypeLoader.GetSpellLevels((ushort)entry.Id)?.Max(s => s.Level) ?? 0 : 0;
        _values["promotion"] = 0;
        var here = PositionProvider?.Invoke() ?? (1002, 300, 278);
        _values["mapX"] = here.X; _values["mapY"] = here.Y;
    }
    /// <summary>
    /// Hair entries carry the 100000 offset from LoadSection. It is removed here so that the raw
    /// hair id is shown and sent.
    /// </summary>
    private uint DisplayId(GmMenuEntry e) => _section == "Personaje" && e.Category == "Cabello" ? e.Id - 100000 : e.Id;
    /// <summary>
    /// Qualities up to 5 are all "Normal". 6–9 have names, and anything higher falls back to
    /// "Normal".
    /// </summary>
    private static string QualityName(int q) => q <= 5 ? "Normal" : q switch { 6 => "Refined", 7 => "Unique", 8 => "Elite", 9 => "Super", _ => "Normal" };

    /// <summary>
    /// Builds the detail pane for the selected entry. Scrollable content is laid out from a running
    /// y that starts at the clip top minus the scroll offset, and the consumed height becomes
    /// _detailHeight for scroll clamping. Actions added with DetailAction are pinned to the bottom
    /// and do not scroll.
    /// </summary>
    private void BuildDetails()
    {
        var e = _catalog.Selected;
        Label("detail:title", e?.Name ?? "Choose an action", new Rectangle(_details.X + 14, _details.Y + 14, _details.Width - 28, 50), Ink, 22);
        Label("detail:subtitle", e != null ? $"{e.Category} · ID {DisplayId(e)}" : "Selection does not perform an action.", new Rectangle(_details.X + 14, _details.Y + 66, _details.Width - 78, 25), Gold, 12);
        _detailClip = new Rectangle(_details.X + 12, _details.Y + 102, _details.Width - 24, Math.Max(30, _details.Height - 150));
        // Clamps against the height measured by the previous build, since this build's height is
        // not known until the end of the method.
        _detailScroll = Math.Clamp(_detailScroll, 0, Math.Max(0, _detailHeight - _detailClip.Height));
        if (e == null)
        {
            Label("detail:help", "Choose an entry on the left.\n\nAdjust its settings and select an action.\n\nNo commands or IDs are needed.", new Rectangle(_detailClip.X, _detailClip.Y, _detailClip.Width, _detailClip.Height), Muted, 16);
            // With nothing selected, the players section still offers entering a player name
            // manually.
            if (_section == "Jugadores") DetailAction("other", "Otro jugador…", () => PromptPlayer(OpenPlayerActions));
            return;
        }
        int y = _detailClip.Y - _detailScroll, start = y;
        switch (_section)
        {
            case "Objetos":
                var item = ItemTypeLoader.GetItemType(e.Id);
                Note(ref y, $"Nivel {e.Level} · Clase {item?.RequiredProfession ?? 0}");
                if (item != null && !string.IsNullOrWhiteSpace(item.FormattedDescription) && !item.FormattedDescription.Equals("None", StringComparison.OrdinalIgnoreCase)) Note(ref y, item.FormattedDescription, 68);
                Number(ref y, "count", "Cantidad", 1, 1, 40, new[] { 1, 5, 10, 20, 40 });
                // Stacking controls appear only for items whose stack limit is above 1. A missing
                // item type counts as a limit of 1.
                if ((item?.StackLimit ?? 1) > 1)
                {
                    Number(ref y, "stackcount", "Cantidad apilada", 100, 1, 65535, new[] { 1, 10, 100, 500, 1000 });
                    StepChoice(ref y);
                    Row(ref y, "stack:give", "Crear cantidad apilada", () => Send($"!additemstack {e.Id} {Value("stackcount", 100)}", "Crear pila de " + e.Name));
                }
                if (item?.IsEquipment ?? false)
                {
                    Number(ref y, "plus", "Mejora +", 0, 0, 12, Enumerable.Range(0, 13).ToArray());
                    Number(ref y, "bless", "Bendición", 0, 0, 7, new[] { 0, 1, 3, 5, 7 });
                    Number(ref y, "enchant", "Encantamiento", 0, 0, 255, new[] { 0, 50, 100, 150, 200, 255 });
                    PickGem(ref y, "socket1", "Socket 1"); PickGem(ref y, "socket2", "Socket 2");
                    // Effect options list every ItemEffect value with its enum name and the
                    // integer value that is sent.
                    Pick(ref y, "effect", "Efecto", Enum.GetValues<ItemEffect>().Select(x => (x: (int)x, x.ToString())).ToArray(), 0);
                }
                else Note(ref y, "Para otra calidad usa el filtro del catálogo.", 60);
                // Non-equipment items send zero for plus, bless, enchant, sockets and effect,
                // whatever values are stored, so settings left over from an earlier equipment
                // selection cannot leak into the command. Only the count applies to every item.
                DetailAction("give", "Crear en mi inventario", () => Send(GmMenuCommands.Item(e.Id, item?.IsEquipment ?? false ? Value("plus", 0) : 0, item?.IsEquipment ?? false ? Value("bless", 0) : 0, item?.IsEquipment ?? false ? Value("enchant", 0) : 0, item?.IsEquipment ?? false ? Value("socket1", 0) : 0, item?.IsEquipment ?? false ? Value("socket2", 0) : 0, Value("count", 1), item?.IsEquipment ?? false ? Value("effect", 0) : 0), "Crear " + e.Name));
                break;
            case "Habilidades":
                // Only levels that exist for the spell are offered, de-duplicated and in ascending
                // order. The default is the highest level, or 0 when the spell has none.
                var levels = MagicTypeLoader.GetSpellLevels((ushort)e.Id)?.Select(x => (int)x.Level).Distinct().OrderBy(x => x).ToArray() ?? Array.Empty<int>();
                Pick(ref y, "spellLevel", "Nivel", levels.Select(l => (x: l, $"Nivel {l}")).ToArray(), levels.LastOrDefault());
                Note(ref y, "Añade o actualiza esta habilidad. Sólo aparecen niveles existentes.", 76);
                Row(ref y, "spell:remove", "Olvidar esta habilidad…", () => Confirm("Olvidar habilidad", e.Name, () => Send($"!remspell {e.Id}", "Olvidar " + e.Name)), true);
                // Learning is disabled when the spell has no levels. The level list is also passed
                // to the command builder together with the chosen level.
                DetailAction("learn", "Aprender habilidad", () => Send(GmMenuCommands.Spell(e.Id, Value("spellLevel", levels.LastOrDefault()), levels), "Aprender " + e.Name), levels.Length > 0);
                break;
            case "Personaje":
                BuildCharacter(e, ref y);
                break;
            case "Mapas":
                // Only a fixed set of map ids has a short travel alias. Other maps offer only the
                // exact X/Y teleport.
                string? shortcut = e.Id switch { 1002 => "tc", 1011 => "pc", 1020 => "ac", 1000 => "dc", 1015 => "bi", 1036 => "ma", _ => null };
                if (shortcut != null) Row(ref y, "map:town", "Ir al punto de llegada", () => Send("!scroll " + shortcut, "Viajar a " + e.Name));
                Note(ref y, "Destino exacto: ajusta X/Y. El servidor valida la ubicación.", 64);
                Number(ref y, "mapX", "X", 300, 0, 65535, new[] { 0, 50, 100, 200, 300, 400, 500, 1000 });
                Number(ref y, "mapY", "Y", 278, 0, 65535, new[] { 0, 50, 100, 200, 278, 300, 400, 500, 1000 });
                StepChoice(ref y);
                DetailAction("tele", "Viajar a X / Y", () => Send($"!tele {e.Id} {Value("mapX", 300)} {Value("mapY", 278)}", "Viajar a " + e.Name));
                break;
            case "Criaturas":
                Note(ref y, e.Description);
                Number(ref y, "mobcount", "Cantidad", 1, 1, 20, new[] { 1, 2, 5, 10, 20 });
                Note(ref y, "Crea criaturas de prueba cerca de tu posición.", 72);
                DetailAction("spawn", "Crear criaturas", () => Send($"!testspawnmob {e.Id} {Value("mobcount", 1)}", "Crear " + e.Name));
                break;
            case "NPCs":
                // The pick's default is type 2, "Diálogo". The number is sent as-is as the first
                // argument of the add-NPC command.
                Pick(ref y, "npcType", "Tipo", new (int, string)[] { (1, "Tienda"), (2, "Diálogo"), (5, "Estilista"), (6, "Mejora"), (7, "Sockets"), (10, "Poste"), (21, "Stake"), (22, "Scarecrow"), (25, "Mueble"), (26, "Puerta"), (31, "Clan"), (32, "Diálogo y UI") }, 2);
                Note(ref y, "NPC temporal en tu posición. No se guarda para el siguiente reinicio ni obtiene diálogo o tienda automáticamente.", 112);
                DetailAction("npc", "Crear NPC temporal…", () => Confirm("Crear NPC temporal", $"{e.Name}, tipo {Value("npcType", 2)}, en tu posición actual.", () => Send($"!addnpc {Value("npcType", 2)} {e.Id}", "Crear NPC")));
                break;
            case "Jugadores":
                Note(ref y, "Acciones sobre " + e.Name, 54);
                Row(ref y, "trace", "Ir al jugador", () => Send($"!trace {GmMenuCommands.PlayerTarget(e.Name)} exact", "Ir a " + e.Name));
                Row(ref y, "bring", "Traer a mi posición…", () => Confirm("Traer jugador", e.Name, () => Send($"!bring {GmMenuCommands.PlayerTarget(e.Name)}", "Traer a " + e.Name)));
                Row(ref y, "kick", "Expulsar jugador…", () => Confirm("Expulsar jugador", e.Name, () => Send($"!kick {GmMenuCommands.PlayerTarget(e.Name)}", "Expulsar a " + e.Name)), true);
                Row(ref y, "player:other", "Otro jugador…", () => PromptPlayer(OpenPlayerActions));
                break;
            case "Herramientas":
                BuildTools(e.Id, ref y);
                break;
            case "Animations":
                BuildAnimations(e.Id, ref y);
                break;
        }
        // Content height in pixels, including the scroll offset that was subtracted at the start.
        // When it exceeds the clip, up and down buttons step the scroll by 100 px.
        _detailHeight = y - start;
        if (_detailHeight > _detailClip.Height)
        {
            Button("detail:up", "^", new Rectangle(_details.Right - 32, _details.Y + 68, 26, 25), () => _detailScroll = Math.Max(0, _detailScroll - 100), _detailScroll > 0);
            Button("detail:down", "v", new Rectangle(_details.Right - 62, _details.Y + 68, 26, 25), () => _detailScroll = Math.Min(_detailHeight - _detailClip.Height, _detailScroll + 100), _detailScroll < _detailHeight - _detailClip.Height);
        }
    }

    /// <summary>
    /// Entry ids in the "Personaje" section select the builder: category decides body, hair and
    /// class entries, id 3 is free equipment, id 1 is level and attributes, and any other id falls
    /// through to currency and experience.
    /// </summary>
    private void BuildCharacter(GmMenuEntry e, ref int y)
    {
        if (e.Category == "Cuerpos")
        {
            Note(ref y, HasServerFeatures ? "Cambia el cuerpo; conserva equipo." : "Cambio de cuerpo pendiente de actualizar el servidor. Las demás herramientas siguen disponibles.", 96);
            // Without server support, the note explains the situation and the button is disabled.
            // Send would refuse the command anyway.
            DetailAction("body", "Usar este cuerpo", () => Send($"!body {e.Id}", "Cambiar cuerpo"), HasServerFeatures);
            return;
        }
        if (e.Category == "Cabello") { Note(ref y, "Aplica el estilo y color seleccionados.", 70); DetailAction("hair", "Usar este cabello", () => Send($"!haire {DisplayId(e)}", "Cambiar cabello")); return; }
        if (e.Category == "Clases")
        {
            // Class ids of 100 or more allow promotions 0–3, lower ids allow 0–5. The sent class
            // is the base id plus the promotion, so base 10 with promotion 5 sends "!class 15".
            Number(ref y, "promotion", "Promoción", 0, 0, e.Id >= 100 ? 3 : 5, Enumerable.Range(0, e.Id >= 100 ? 4 : 6).ToArray());
            Note(ref y, "Cambia profesión y promoción. No aprende habilidades automáticamente.", 76);
            DetailAction("class", "Aplicar clase", () => Send($"!class {e.Id + Value("promotion", 0)}", "Cambiar clase"));
            return;
        }

        if (e.Id == 3)
        {
            Note(ref y, "Solo GM/PM. Omite requisitos de nivel, clase, sexo, atributos y combinación de armas. Se desactiva al cerrar sesión.", 112);
            Row(ref y, "gmequip:on", "Activar equipamiento libre", () => Send("!gmequip on", "Activar equipamiento libre"));
            Row(ref y, "gmequip:off", "Desactivar equipamiento libre", () => Send("!gmequip off", "Desactivar equipamiento libre"));
            Row(ref y, "gmequip:status", "Consultar estado", () => Send("!gmequip status", "Consultar equipamiento libre"));
            Note(ref y, "Desactivar aplica los requisitos a los siguientes cambios de equipo; conserva lo que llevas puesto.", 96);
            return;
        }

        if (e.Id == 1)
        {
            NumberCommand(ref y, "level", "Nivel", 130, 1, 140, new[] { 1, 10, 20, 40, 60, 80, 100, 110, 120, 130, 140 });
            NumberCommand(ref y, "reborn", "Renacimientos", 0, 0, 2, new[] { 0, 1, 2 });
            Note(ref y, "Los atributos gastan puntos disponibles; no conceden puntos gratis.", 68);
            StepChoice(ref y);
            // Each attribute gets its own field and apply button. The key doubles as the command
            // name, so "str" sends "!str <value>".
            foreach (var (key, label) in new[] { ("str", "Fuerza"), ("agi", "Agilidad"), ("vit", "Vitalidad"), ("spi", "Espíritu") }) NumberCommand(ref y, key, label, 100, 0, 65535, new[] { 0, 10, 50, 100, 500, 1000 });
            Row(ref y, "reallot", "Redistribuir atributos…", () => Confirm("Redistribuir", "Reiniciar atributos de tu personaje.", () => Send("!reallot", "Redistribuir atributos")), true);
        }
        else
        {
            Note(ref y, "Las monedas fijan el saldo. La experiencia se añade.", 62);
            StepChoice(ref y);
            // The currency and experience fields allow values up to int.MaxValue. Number does its
            // stepping in long arithmetic, so a step cannot overflow past that maximum.
            NumberCommand(ref y, "money", "Silver", 10_000_000, 0, int.MaxValue, new[] { 0, 10_000, 100_000, 1_000_000, 10_000_000, 100_000_000 });
            NumberCommand(ref y, "cps", "CPs", 50_000, 0, int.MaxValue, new[] { 0, 100, 1_000, 10_000, 50_000, 100_000 });
            NumberCommand(ref y, "boundcps", "CPs ligados", 50_000, 0, int.MaxValue, new[] { 0, 100, 1_000, 10_000, 50_000, 100_000 });
            NumberCommand(ref y, "incexp", "Añadir experiencia", 100_000, 1, int.MaxValue, new[] { 1_000, 10_000, 100_000, 1_000_000 });
            NumberCommand(ref y, "expball", "Exp. balls", 1, 1, 100, new[] { 1, 5, 10, 50, 100 });

        }

    }

    /// <summary>
    /// The tool entry id from LoadSection picks the group of buttons. Ids without a case produce no
    /// rows.
    /// </summary>
    private void BuildTools(uint id, ref int y)
    {
        switch (id)
        {
            case 1:
                Row(ref y, "rev", "Revivir", () => Send("!rev", "Revivir")); Row(ref y, "life", "Restaurar vida", () => Send("!life", "Restaurar vida")); Row(ref y, "superman", "Activar Superman", () => Send("!superman", "Activar Superman"));
                break;
            case 2:
                Row(ref y, "invisible", "Ser invisible", () => Send("!invisible", "Ser invisible")); Row(ref y, "visible", "Ser visible", () => Send("!visible", "Ser visible"));
                break;
            case 3:
                Row(ref y, "clear", "Vaciar inventario…", () => Confirm("Vaciar inventario", "Se eliminarán los objetos de tu inventario.", () => Send("!clear", "Vaciar inventario")), true);
                Row(ref y, "clearspells", "Borrar habilidades…", () => Confirm("Borrar habilidades", "Se eliminarán todas tus habilidades.", () => Send("!clearspells", "Borrar habilidades")), true);
                Row(ref y, "learnspells", "Aprender todas…", () => Confirm("Aprender todas", "Añadir las habilidades que admite el servidor.", () => Send("!learnspells", "Aprender todas")));
                Row(ref y, "reloadskills", "Recargar catálogo de skills…", () => Confirm("Recargar skills", "Recargar los datos de habilidades del servidor.", () => Send("!reloadskills", "Recargar skills")));
                break;
            case 4:
                Note(ref y, "Son habilidades y buffs reales; no una vista previa visual.", 72);
                // Each pair is a skill id sent to the XP-skill command and the label shown on the
                // button.
                foreach (var x in new[] { (1110, "Cyclone"), (1025, "Superman"), (6011, "Fatal Strike"), (1015, "Accuracy"), (1020, "Shield"), (8002, "Fly"), (6010, "Shuriken"), (10390, "Oblivion"), (10309, "Chain Bolt"), (11050, "Cannon Barrage"), (11060, "Blackbeard"), (1040, "Roar") })
                    Row(ref y, "xp:" + x.Item1, x.Item2, () => Send($"!xpskill {x.Item1}", x.Item2));
                break;
            case 5:
                // Actions that hand control to another local tool close this window first, so it
                // does not keep capturing input.
                Row(ref y, "effects", "Abrir editor de efectos", () => { Close(); OnOpenEffectEditor?.Invoke(); });
                Row(ref y, "capture:npc", "Capturar NPCs…", () => Confirm("Capturar NPCs", "Iniciar captura local de modelos.", () => { Close(); OnCaptureNpcBillboards?.Invoke(); }));
                Row(ref y, "capture:companion", "Capturar companions…", () => Confirm("Capturar companions", "Iniciar captura local de companions.", () => { Close(); OnCaptureCompanions?.Invoke(); }));
                // This is the only tool action that sends a command and then closes the window.
                Row(ref y, "editnpc", "Editar NPC cercano", () => { Send("!editnpc", "Editar NPC"); Close(); });
                break;
            case 6:
                Row(ref y, "map", "Información del mapa", () => Send("!map", "Consultar mapa"));
                Row(ref y, "online", "Jugadores conectados", () => Send("!online", "Consultar jugadores"));
                // The prompt's action opens a confirmation with the typed text. This works because
                // SubmitText clears the prompt before calling its action.
                Row(ref y, "broadcast", "Anuncio global…", () => Prompt("Texto del anuncio", 240, text => Confirm("Publicar anuncio", text, () => Send("!bc " + text, "Anuncio global"))));
                break;
        }
    }

    /// <summary>
    /// The name received here was already passed through GmMenuCommands.PlayerTarget by
    /// PromptPlayer, so it is inserted into the commands without further conversion.
    /// </summary>
    private void OpenPlayerActions(string name)
    {
        Choose(name,
        [
            ("Ir al jugador", () => Send($"!trace {name} exact", "Ir a " + name)),
            ("Traer jugador…", () => Confirm("Traer jugador", name, () => Send($"!bring {name}", "Traer a " + name))),
            ("Expulsar…", () => Confirm("Expulsar jugador", name, () => Send($"!kick {name}", "Expulsar a " + name))),
        ]);
    }

    private void PromptPlayer(Action<string> action) => Prompt("Nombre de jugador", 32, text => action(GmMenuCommands.PlayerTarget(text)));
    /// <summary>
    /// A Number field paired with an apply button. The field key is also the command name, as in
    /// "!level 130".
    /// </summary>
    private void NumberCommand(ref int y, string key, string label, int fallback, int min, int max, int[] presets) { Number(ref y, key, label, fallback, min, max, presets); Row(ref y, "apply:" + key, "Aplicar " + label, () => Send($"!{key} {Value(key, fallback)}", "Aplicar " + label)); }
    /// <summary>
    /// Label plus −, value and + buttons. The steps use _numberStep and are clamped to [min, max]
    /// through long arithmetic. For example, int.MaxValue − 5 plus a step of 1000 is
    /// min(int.MaxValue, 2147484642) = int.MaxValue. The value button opens a choice of presets,
    /// which are stored without clamping.
    /// </summary>
    private void Number(ref int y, string key, string label, int fallback, int min, int max, int[] presets)
    {
        Label("label:" + key, label, new Rectangle(_detailClip.X, y, _detailClip.Width, 20), Muted, 12, _detailClip);
        y += 22; int w = _detailClip.Width;
        Button(key + ":minus", "−", new Rectangle(_detailClip.X, y, 34, 30), () => _values[key] = (int)Math.Max(min, (long)Value(key, fallback) - _numberStep), Value(key, fallback) > min, clip: _detailClip);
        Button(key + ":value", Value(key, fallback).ToString("N0"), new Rectangle(_detailClip.X + 40, y, w - 80, 30), () => Choose(label, presets.Select<int, (string, Action)>(n => (n.ToString("N0"), () => _values[key] = n))), clip: _detailClip);
        Button(key + ":plus", "+", new Rectangle(_detailClip.Right - 34, y, 34, 30), () => _values[key] = (int)Math.Min(max, (long)Value(key, fallback) + _numberStep), Value(key, fallback) < max, clip: _detailClip);
        y += 40;
    }
    /// <summary>
    /// The chosen step applies to all Number fields until changed. It is not reset when the section
    /// or the selection changes.
    /// </summary>
    private void StepChoice(ref int y) => Row(ref y, "step", $"Paso de ajuste: {_numberStep}", () => Choose("Incremento de botones + / −", new[] { 1, 10, 100, 1000 }.Select<int, (string, Action)>(n => (n.ToString(), () => _numberStep = n))));
    /// <summary>
    /// Gem options use the integer enum value. Labels are prettified by dropping "Gem" and
    /// inserting a space after the Normal, Refined and Super prefixes.
    /// </summary>
    private void PickGem(ref int y, string key, string label) => Pick(ref y, key, label, Enum.GetValues<GemType>().Select(g => ((int)g, g == GemType.None ? "Socket vacío" : g == 0 ? "Sin socket" : g.ToString().Replace("Gem", "").Replace("Normal", "Normal ").Replace("Refined", "Refined ").Replace("Super", "Super "))).ToArray(), 0);
    private void Pick(ref int y, string key, string label, (int value, string name)[] options, int fallback)
    {
        // When the stored value matches no option, the default tuple's null name makes the button
        // read "Seleccionar".
        int selected = Value(key, fallback); string current = options.FirstOrDefault(o => o.value == selected).name ?? "Seleccionar";
        Note(ref y, label, 22); Row(ref y, "pick:" + key, current, () => Choose(label, options.Select<(int value, string name), (string, Action)>(o => (o.name, () => _values[key] = o.value))));
    }
    /// <summary>
    /// Label ids come from the y position because note texts need not be unique. Labels are never
    /// hit-tested, so the id serves only as a tag.
    /// </summary>
    private void Note(ref int y, string text, int height = 44) { Label("note:" + y, text, new Rectangle(_detailClip.X, y, _detailClip.Width, height), Muted, 13, _detailClip); y += height; }
    /// <summary>
    /// Detail rows are 34 px tall and advance y by 42 px. They are clipped to the scrolling pane.
    /// </summary>
    private void Row(ref int y, string id, string text, Action action, bool danger = false) { Button(id, text, new Rectangle(_detailClip.X, y, _detailClip.Width, 34), action, true, false, danger, null, null, _detailClip); y += 42; }
    /// <summary>
    /// Pinned below the scroll area and drawn as selected so that it stands out as the main action.
    /// It ignores y and does not scroll.
    /// </summary>
    private void DetailAction(string id, string text, Action action, bool enabled = true) => Button("action:" + id, text, new Rectangle(_details.X + 12, _details.Bottom - 40, _details.Width - 24, 32), action, enabled, true);
    /// <summary>
    /// Each of these replaces any open modal, so at most one dialog exists at a time.
    /// </summary>
    private void Choose(string title, IEnumerable<(string name, Action action)> options) => _modal = new Modal { Title = title, Options = options.ToList() };
    private void Confirm(string title, string message, Action action) => _modal = new Modal { Title = title, Message = message, ConfirmAction = action };
    private void Prompt(string title, int limit, Action<string> action) => _modal = new Modal { Title = title, TextLimit = limit, TextAction = action };
    /// <summary>
    /// Blank input is ignored. The modal is cleared before the action runs, so the action may open
    /// a follow-up modal. If the action throws ArgumentException, the prompt is restored with the
    /// message shown as its error.
    /// </summary>
    private void SubmitText()
    {
        var prompt = _modal;
        if (prompt?.TextAction == null || string.IsNullOrWhiteSpace(prompt.Text)) return;
        try { _modal = null; prompt.TextAction(prompt.Text.Trim()); }
        catch (ArgumentException exception) { _modal = prompt; prompt.Message = exception.Message; }
    }

    /// <summary>
    /// Centred horizontally in the panel, up to 520 px wide, and running from 46 px below the panel
    /// top to 36 px above its bottom.
    /// </summary>
    private Rectangle ModalBounds => new(_panel.Center.X - Math.Min(520, _panel.Width - 44) / 2, _panel.Y + 46, Math.Min(520, _panel.Width - 44), _panel.Height - 82);
    private void BuildModal()
    {
        var m = _modal!; var r = ModalBounds;
        Button("modal:cancel", "Close", new Rectangle(r.Right - 94, r.Y + 14, 78, 30), () => _modal = null, modal: true);
        Label("modal:title", m.Title, new Rectangle(r.X + 20, r.Y + 20, r.Width - 128, 55), Gold, 18, modal: true);
        if (m.Options != null)
        {
            // Options are laid out in two columns of 43 px rows. perPage is twice the number of
            // rows that fit, and the page is clamped here, which corrects any overshoot from the
            // mouse wheel.
            int perPage = Math.Max(1, (r.Height - 126) / 43) * 2, pages = Math.Max(1, (m.Options.Count + perPage - 1) / perPage);
            m.Page = Math.Clamp(m.Page, 0, pages - 1);
            int columnWidth = (r.Width - 48) / 2;
            for (int i = 0; i < perPage && m.Page * perPage + i < m.Options.Count; i++)
            {
                var option = m.Options[m.Page * perPage + i];
                // Choosing an option closes the modal before running its action, so the action can
                // open another modal. Pick fields use this to store a value, and "Ir al jugador"
                // uses it to send a command.
                Button("option:" + option.name, option.name, new Rectangle(r.X + 20 + i % 2 * (columnWidth + 8), r.Y + 80 + i / 2 * 43, columnWidth, 35), () => { _modal = null; option.action(); }, modal: true);
            }
            Button("modal:prev", "‹ Previous", new Rectangle(r.X + 20, r.Bottom - 42, 110, 28), () => m.Page--, m.Page > 0, modal: true);
            Button("modal:next", "Next ›", new Rectangle(r.Right - 130, r.Bottom - 42, 110, 28), () => m.Page++, (m.Page + 1) * perPage < m.Options.Count, modal: true);
            Label("modal:page", $"{m.Page + 1} / {Math.Max(1, (m.Options.Count + perPage - 1) / perPage)}", new Rectangle(r.Center.X - 40, r.Bottom - 38, 80, 24), Muted, 13, modal: true);
        }
        else if (m.TextAction != null)
        {
            Label("prompt:hint", "Type here. Enter confirms; Esc cancels.", new Rectangle(r.X + 20, r.Y + 80, r.Width - 40, 52), Muted, 14, modal: true);
            Label("prompt:value", m.Text + "│", new Rectangle(r.X + 20, r.Y + 138, r.Width - 40, Math.Max(40, r.Height - 248)), Ink, 18, modal: true);
            Label("prompt:error", m.Message, new Rectangle(r.X + 20, r.Bottom - 112, r.Width - 40, 54), Gold, 13, modal: true);
            Button("prompt:ok", "Continue", new Rectangle(r.Right - 170, r.Bottom - 54, 150, 34), SubmitText, !string.IsNullOrWhiteSpace(m.Text), modal: true);
        }
        else
        {
            Label("confirm:message", m.Message, new Rectangle(r.X + 22, r.Y + 100, r.Width - 44, r.Height - 190), Ink, 17, modal: true);
            // The Confirm button is styled as dangerous and belongs to the modal layer. A message
            // box without ConfirmAction offers only Close.
            if (m.ConfirmAction != null) Button("confirm:ok", "Confirm", new Rectangle(r.Right - 170, r.Bottom - 54, 150, 34), () => { _modal = null; m.ConfirmAction?.Invoke(); }, true, false, true, null, null, default, true);
        }
    }

    /// <summary>
    /// Sends a command only while access still holds, and closes the window otherwise. Commands
    /// that need the updated server are refused with a status message when that support is missing.
    /// A successful send sets the waiting status and arms the reply capture, while a failing send
    /// shows the exception message.
    /// </summary>
    private void Send(string command, string label)
    {
        if (!CanAccess) { Close(); return; }
        if (!HasServerFeatures && (command.StartsWith("!body ", StringComparison.Ordinal) || command.StartsWith("!trace ", StringComparison.Ordinal) || command.StartsWith("!gmequip ", StringComparison.Ordinal)))
        {
            _status = "Esta acción requiere la actualización del servidor para el nuevo menú GM.";
            return;
        }
        // Without a sender delegate, the command goes out as a GM-mode chat message from the local
        // player to "ALL". With neither a delegate nor a chat manager, nothing is sent, yet the
        // status still reports the request as pending.
        try { if (CommandSender != null) CommandSender(command); else _chat?.SendRawCommand(new MsgMessage { Mode = MsgMessage.ChatMode.GM, Color = MsgMessage.MsgColor.Default, From = _chat.LocalPlayerName, To = "ALL", MessageUID1 = _chat.LocalPlayerUID, Message = command }); _awaitingReply = true; _status = "Solicitado: " + label + ". Esperando respuesta del servidor."; }
        catch (Exception exception) { _status = "No se pudo enviar: " + exception.Message; }
    }

    /// <summary>
    /// Runs on every chat message. Only while a reply is awaited does it inspect the newest line,
    /// and only a line from SYSTEM or on the system channel becomes the status and ends the wait.
    /// </summary>
    private void OnChatMessageAdded()
    {
        if (!IsVisible || !_awaitingReply || _chat == null) return;
        var line = _chat.GetRecentLines(1).LastOrDefault();
        if (line != null && (line.From.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) || line.Channel == MsgMessage.ChatMode.System)) { _status = "Servidor: " + line.Message; _awaitingReply = false; }
    }

    /// <summary>
    /// Buttons always use the ink color at size 16, since their color comes from their state.
    /// Labels pass their own color and size and a null Click, which keeps them out of the hit test.
    /// </summary>
    private void Button(string id, string text, Rectangle rect, Action? click, bool enabled = true, bool selected = false, bool danger = false, Texture2D? icon = null, string? subtitle = null, Rectangle clip = default, bool modal = false) => _controls.Add(new(id, text, rect, click, enabled, selected, danger, icon, subtitle, clip, modal, Ink, 16));    private void Label(string id, string text, Rectangle rect, Color color, int size = 16, Rectangle clip = default, bool modal = false) => _controls.Add(new(id, text, rect, null, true, false, false, null, null, clip, modal, color, size));

    /// <summary>
    /// Expects the caller's batch to be already begun and leaves it begun. The batch is ended and
    /// restarted to draw the detail pane under a scissor, then resumed with the caller's rasterizer
    /// state. The modal and its dimming overlay are drawn last, so they cover everything else.
    /// </summary>
    public void Draw(SpriteBatch batch, FontSystem fonts, FontSystem titleFonts)
    {
        if (!IsVisible || _pixel == null) return;
        Fill(batch, new Rectangle(_panel.X + 5, _panel.Y + 7, _panel.Width, _panel.Height), Color.Black * .5f);
        ProceduralUI.DrawPanel(batch, _pixel, _panel, _theme.Palette, _theme.PanelEffect);
        ProceduralUI.DrawCartouche(batch, _pixel, new Rectangle(_panel.X + 14, _panel.Y + 4, _panel.Width - 74, 32), _theme.Palette, "GAME MASTER", titleFonts, icon: UiIcon.Settings);
        Text(batch, fonts.GetFont(12), "FORGE CONQUER  /  " + _section.ToUpperInvariant(), new Vector2(_panel.X + 21, _panel.Y + 39), Muted);
        Fill(batch, _details, Surface); Border(batch, _details, Line);
        // Unclipped, non-modal controls are drawn first: tabs, filters, list rows, pager, pinned
        // actions and the status bar.
        foreach (var control in _controls.Where(c => !c.Modal && c.Clip == Rectangle.Empty)) DrawControl(batch, fonts, titleFonts, control);
        var outerClip = _graphics.ScissorRectangle; var outerRaster = _graphics.RasterizerState;
        batch.End();
        // Intersecting with the viewport keeps the scissor rectangle within the render target even
        // when the pane is partly off-screen.
        _graphics.ScissorRectangle = Rectangle.Intersect(_detailClip, _graphics.Viewport.Bounds);
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, _clipRaster);
        // Clipped controls entirely outside the pane are skipped. Partly visible ones are cut by
        // the scissor.
        foreach (var control in _controls.Where(c => !c.Modal && c.Clip != Rectangle.Empty && c.Rect.Intersects(c.Clip))) DrawControl(batch, fonts, titleFonts, control);
        batch.End(); _graphics.ScissorRectangle = outerClip;
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, outerRaster);
        if (_modal != null)
        {
            Fill(batch, _panel, Color.Black * .78f);
            ProceduralUI.DrawPanel(batch, _pixel, ModalBounds, _theme.Palette, _theme.PanelEffect);
            foreach (var control in _controls.Where(c => c.Modal)) DrawControl(batch, fonts, titleFonts, control);
        }
    }

    /// <summary>
    /// Hover uses _previousMouse, which after Update holds this frame's mouse. It follows the same
    /// layer and clip rules as the hit test, so a highlight always matches what a click would hit.
    /// </summary>
    private void DrawControl(SpriteBatch batch, FontSystem fonts, FontSystem titleFonts, Control c)
    {
        var font = fonts.GetFont(c.Size);
        var rect = c.Rect;
        bool hover = c.Enabled && c.Click != null && c.Modal == (_modal != null) && rect.Contains(_previousMouse.Position) && (c.Clip == Rectangle.Empty || c.Clip.Contains(_previousMouse.Position));
        if (c.Click == null)
        {
            // The modal title label is drawn as a cartouche instead of wrapped text.
            if (c.Id == "modal:title")
            {
                ProceduralUI.DrawCartouche(batch, _pixel!, new Rectangle(rect.X, rect.Y, rect.Width, 32), _theme.Palette, c.Text, titleFonts, icon: UiIcon.Settings);
                return;
            }
            DrawWrapped(batch, font, c.Text, rect, c.Color);
            return;
        }
        ProceduralUI.DrawButton(batch, _pixel!, rect, _theme.Palette, !c.Enabled ? ProceduralUI.ButtonState.Disabled : _pressed == c.Id ? ProceduralUI.ButtonState.Pressed : hover ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
        if (c.Danger) Fill(batch, rect, Danger * .25f);
        if (c.Selected) Fill(batch, rect, Accent * .35f);
        if (c.Selected) Fill(batch, new Rectangle(rect.X, rect.Y, 3, rect.Height), Gold);
        if (_pressed == c.Id) Fill(batch, rect, Color.Black * .18f);
        int x = rect.X + 10;
        // Custom icons are scaled to fit a 34 px box with their aspect ratio kept. Otherwise a
        // built-in icon is drawn for known ids, but only on buttons at least 80 px wide.
        if (c.Icon != null) { float scale = Math.Min(34f / c.Icon.Width, 34f / c.Icon.Height); batch.Draw(c.Icon, new Rectangle(x, rect.Center.Y - (int)(c.Icon.Height * scale) / 2, (int)(c.Icon.Width * scale), (int)(c.Icon.Height * scale)), Color.White); x += 42; }
        else if (ControlIcon(c.Id) is UiIcon icon && rect.Width >= 80) { UiIcons.Draw(batch, icon, new Rectangle(x - 4, rect.Center.Y - 12, 24, 24), c.Enabled ? Color.White : Color.White * .45f); x += 24; }
        // With a subtitle, the title sits 5 px from the top and the subtitle at 28 px. Without
        // one, the text is centred vertically.
        Text(batch, font, Fit(font, c.Text, rect.Right - x - 8), new Vector2(x, rect.Y + (c.Subtitle == null ? (rect.Height - font.LineHeight) / 2f : 5f)), c.Enabled ? Ink : Muted * .5f);
        if (c.Subtitle != null) Text(batch, fonts.GetFont(13), Fit(fonts.GetFont(13), c.Subtitle, rect.Right - x - 8), new Vector2(x, rect.Y + 28), c.Selected ? new Color(195, 216, 204) : Muted);
    }

    private static UiIcon? ControlIcon(string id) => id switch { "section:Objetos" => UiIcon.Storage, "section:Habilidades" => UiIcon.Skills, "section:Personaje" or "section:Jugadores" => UiIcon.Character, "section:Mapas" => UiIcon.Quests, "section:Criaturas" => UiIcon.Appearance, "section:NPCs" => UiIcon.Chat, "section:Herramientas" or "refresh" => UiIcon.Settings, _ when id.StartsWith("action:", StringComparison.Ordinal) => UiIcon.Craft, _ => null };

    /// <summary>
    /// Word-wraps each newline-separated paragraph to the rectangle width, with 3 px between lines.
    /// Drawing stops at the first line that would cross the bottom edge, and a single word wider
    /// than the rectangle is truncated by Fit.
    /// </summary>
    private void DrawWrapped(SpriteBatch batch, SpriteFontBase font, string text, Rectangle r, Color color)
    {
        float y = r.Y;
        foreach (var paragraph in text.Split('\n'))
        {
            string line = "";
            foreach (var word in paragraph.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (font.MeasureString(next).X > r.Width && line.Length > 0)
                {
                    if (y + font.LineHeight > r.Bottom) return;
                    Text(batch, font, Fit(font, line, r.Width), new Vector2(r.X, y), color);
                    y += font.LineHeight + 3;
                    line = word;
                }
                else line = next;
            }
            if (y + font.LineHeight > r.Bottom) return;
            Text(batch, font, Fit(font, line, r.Width), new Vector2(r.X, y), color);
            y += font.LineHeight + 3;
        }
    }

    /// <summary>
    /// Returns the text unchanged when it fits. Otherwise it drops trailing characters until the
    /// text plus "…" fits, so an empty string plus the ellipsis is the shortest possible result.
    /// For example, "Anillos" in a narrow box might become "Anil…".
    /// </summary>
    private static string Fit(SpriteFontBase font, string text, int width)
    {
        if (font.MeasureString(text).X <= width) return text;
        while (text.Length > 0 && font.MeasureString(text + "…").X > width) text = text[..^1];
        return text + "…";
    }

    /// <summary>
    /// Every fill, including borders, stretches the 1×1 white pixel and tints it. Callers must have
    /// run Initialize first.
    /// </summary>
    private void Fill(SpriteBatch b, Rectangle r, Color c) => b.Draw(_pixel, r, c);
    private void Border(SpriteBatch b, Rectangle r, Color c) { Fill(b, new(r.X, r.Y, r.Width, 1), c); Fill(b, new(r.X, r.Bottom - 1, r.Width, 1), c); Fill(b, new(r.X, r.Y, 1, r.Height), c); Fill(b, new(r.Right - 1, r.Y, 1, r.Height), c); }
    private static void Text(SpriteBatch b, SpriteFontBase f, string text, Vector2 at, Color c) => SpriteBatchExtensions.DrawString(b, f, text, at, c);

    /// <summary>
    /// Clears the capture flags so the game is not left thinking the UI holds input, unhooks both
    /// callbacks registered in Initialize, and releases the GPU resources this window created.
    /// </summary>
    public void Dispose() { Close(); CapturesKeyboardThisFrame = _mouseGestureCaptured = _mouseGestureThisFrame = false; CapturesMouseThisFrame = false; if (_chat != null) _chat.MessageAdded -= OnChatMessageAdded; UIInputBlocker.UnregisterMouseOverCheck(IsMouseOver); _pixel?.Dispose(); _clipRaster.Dispose(); }
    bool IUiSurface.UiVisible => IsVisible;
    Rectangle IUiSurface.UiBounds => _panel;
    /// <summary>
    /// An empty drag rectangle, because dragging is handled internally through the header strip.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => Rectangle.Empty;
    /// <summary>
    /// Rebuilds right away so that the controls' rectangles follow the moved panel before the next
    /// hit test.
    /// </summary>
    void IUiSurface.UiMove(Point d) { _panel.Offset(d); BuildLayout(Game1.Instance.GraphicsDevice.Viewport.Bounds); }
}
