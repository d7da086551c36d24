/*
 * Provides an in-game panel that lists modern and legacy effects, previews a selected modern
 * effect's sprite sheet and edits its effect.json as a mutable JSON tree. Update turns mouse and
 * keyboard input into actions by testing the button rectangles that the previous Draw recorded,
 * and Draw rebuilds those rectangles each frame, so the two share _hitRects, _hoveredId and the
 * cached layout rectangles. Every edit goes through the Target property, which points at either
 * the root object or one entry of its layers array. The frame-exclusion set is held apart from the
 * JSON until SyncFramesKey writes it back. Apply serializes the tree to disk and asks the effect
 * manager to reload, and Save also copies the file into a ContentUnpacked folder beside the
 * executable when that folder exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.Rendering.Effects;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    // GM-only visual editor for modern and legacy effects.
    //
    // Modern effects are edited in place: Apply writes effect.json and hot-
    // reloads it; Save also copies it into ContentUnpacked when that folder
    // exists. Legacy (C3) effects are play-only: remake them as modern ones in
    // EffectForge, then tune them here.
    public class EffectEditorUI : IUiSurface
    {
        /// <summary>
        /// Layout sizes in pixels. The right-hand area works out to PanelWidth - Padding - (Padding
        /// + ListWidth + Padding) = 960 - 10 - 250 = 700 pixels wide, which sets both the sheet
        /// preview width and the width of the two field columns below it.
        /// </summary>
        private const int PanelWidth = 960;
        private const int PanelHeight = 700;
        private const int Padding = 10;
        private const int ListWidth = 230;
        private const int ItemHeight = 22;
        private const int TabHeight = 26;
        private const int FilterHeight = 24;
        private const int ButtonHeight = 26;
        private const int FieldRowHeight = 26;
        private const int StepBtnWidth = 22;
        private const int ScrollbarWidth = 12;
        private const int LayerBarHeight = 26;
        private const int SheetHeight = 280;

        /// <summary>
        /// Fill colours for the panel's parts. Alpha 245 on the panel lets the scene show faintly
        /// through, and ExcludedTint is semi-transparent so an excluded frame stays visible under
        /// its red wash.
        /// </summary>
        private static readonly Color PanelBg = new Color(20, 20, 30, 245);
        private static readonly Color TabBg = new Color(40, 40, 55, 255);
        private static readonly Color TabActiveBg = new Color(60, 80, 120, 255);
        private static readonly Color ItemBg = new Color(35, 35, 50, 255);
        private static readonly Color ItemHoverBg = new Color(50, 60, 80, 255);
        private static readonly Color ItemSelectedBg = new Color(70, 90, 130, 255);
        private static readonly Color ButtonBg = new Color(50, 100, 70, 255);
        private static readonly Color ButtonHoverBg = new Color(70, 130, 90, 255);
        private static readonly Color DangerBg = new Color(120, 50, 50, 255);
        private static readonly Color BorderColor = new Color(80, 80, 100, 255);
        private static readonly Color TextColor = new Color(220, 220, 230, 255);
        private static readonly Color TextDimColor = new Color(150, 150, 160, 255);
        private static readonly Color ExcludedTint = new Color(200, 40, 40, 110);
        private static readonly Color GridLineColor = new Color(90, 90, 120, 160);
        private static readonly Color SheetBg = new Color(10, 10, 14, 255);
        private static readonly Color LayerBtnBg = new Color(45, 55, 45, 255);

        // ---------------------------------------------------------------
        // Editable-field tables. For composite effects the same panel is shared
        // between the root record and the per-layer record so one layout serves
        // both — the TargetKind() switch picks which table to show.
        // ---------------------------------------------------------------
        private record FieldDef(string Label, string Key, double Step, double Min, double Max, bool IsFloat);

        /// <summary>
        /// Each row gives the label shown, a dotted path into the target object, the stepper
        /// increment, the clamp range and whether the value is stored as a rounded double or an
        /// int. Keys must be unique within a table because stepper ids "f+:key" are matched back to
        /// a row by Key with FirstOrDefault.
        /// </summary>
        private static readonly FieldDef[] SimpleFields =
        {
            new("duration", "duration", 0.05, 0.05, 60.0, true),
            new("loopCount", "loopCount", 1, 0, 999, false),
            new("scale", "scale", 0.1, 0.1, 20, true),
            new("speedScale", "speedScale", 0.1, 0.1, 10, true),
            new("offsetX", "offset.x", 5, -500, 500, false),
            new("offsetY", "offset.y", 5, -500, 500, false),
            new("frameW", "frameWidth", 8, 8, 4096, false),
            new("frameH", "frameHeight", 8, 8, 4096, false),
            new("frames", "frameCount", 1, 1, 1024, false),
            new("columns", "columns", 1, 1, 64, false),
        };

        /// <summary>
        /// Composite roots get only the shared timing, scale and offset. There are no
        /// frame-geometry fields because a composite root never shows a frame grid.
        /// </summary>
        private static readonly FieldDef[] CompositeRootFields =
        {
            new("duration", "duration", 0.05, 0.05, 60.0, true),
            new("loopCount", "loopCount", 1, 0, 999, false),
            new("scale", "scale", 0.1, 0.1, 20, true),
            new("offsetX", "offset.x", 5, -500, 500, false),
            new("offsetY", "offset.y", 5, -500, 500, false),
        };

        /// <summary>
        /// Sheet layers carry their own frame geometry, so the preview grid and the frame
        /// exclusions for a layer read frameWidth, frameHeight, frameCount and columns from the
        /// layer object, not from the root.
        /// </summary>
        private static readonly FieldDef[] SheetLayerFields =
        {
            new("scale", "scale", 0.1, 0.05, 20, true),
            new("offsetX", "offset.x", 5, -500, 500, false),
            new("offsetY", "offset.y", 5, -500, 500, false),
            new("delay", "startDelay", 0.1, 0, 30, true),
            new("frameW", "frameWidth", 8, 8, 4096, false),
            new("frameH", "frameHeight", 8, 8, 4096, false),
            new("frames", "frameCount", 1, 1, 1024, false),
            new("columns", "columns", 1, 1, 64, false),
        };

        /// <summary>
        /// Orbit layers have no offsets or frame geometry. rpm may go negative, so stepping below
        /// zero within the -240 to 240 range reverses the turning direction.
        /// </summary>
        private static readonly FieldDef[] OrbitLayerFields =
        {
            new("count", "count", 1, 1, 16, false),
            new("radius", "radius", 2, 4, 400, true),
            new("height", "height", 2, -100, 400, true),
            new("rpm", "rpm", 1, -240, 240, true),
            new("size", "size", 2, 4, 400, true),
            new("bobAmpl", "bobAmplitude", 1, 0, 100, true),
            new("bobSpeed", "bobSpeed", 0.25, 0, 20, true),
            new("scale", "scale", 0.1, 0.05, 20, true),
            new("delay", "startDelay", 0.1, 0, 30, true),
        };

        /// <summary>
        /// Dotted keys reach into nested objects: "particleConfig.emitter.radius" walks
        /// particleConfig, then emitter, then reads radius. SetNum creates missing intermediate
        /// objects on the first edit, so stepping emitRad on a layer with no particleConfig adds
        /// both nested objects.
        /// </summary>
        private static readonly FieldDef[] ParticleLayerFields =
        {
            new("scale", "scale", 0.1, 0.05, 20, true),
            new("offsetX", "offset.x", 5, -500, 500, false),
            new("offsetY", "offset.y", 5, -500, 500, false),
            new("delay", "startDelay", 0.1, 0, 30, true),
            new("emitRad", "particleConfig.emitter.radius", 2, 0, 400, true),
            new("spawn/s", "particleConfig.emitter.spawnRate", 2, 0, 500, true),
            new("maxPart", "particleConfig.emitter.maxParticles", 5, 1, 2000, false),
            new("lifeMin", "particleConfig.particle.lifetimeMin", 0.1, 0.05, 20, true),
            new("lifeMax", "particleConfig.particle.lifetimeMax", 0.1, 0.05, 20, true),
            new("speedMin", "particleConfig.particle.speedMin", 5, 0, 2000, true),
            new("speedMax", "particleConfig.particle.speedMax", 5, 0, 2000, true),
            new("sizeStart", "particleConfig.particle.sizeStart", 1, 1, 256, true),
            new("sizeEnd", "particleConfig.particle.sizeEnd", 1, 0, 256, true),
            new("gravity", "particleConfig.particle.gravity", 10, -2000, 2000, true),
            new("drag", "particleConfig.particle.drag", 0.2, 0, 20, true),
        };

        /// <summary>
        /// Cycle order for the string toggles. CycleStr reads an absent key as the first entry, so
        /// the first click on a missing blendMode writes "Additive", and clicking the last entry
        /// wraps back to the first.
        /// </summary>
        private static readonly string[] BlendModes = { "Alpha", "Additive", "Multiply", "Screen", "Premultiplied" };
        private static readonly string[] RenderLayers = { "entity", "behind", "below", "above" };
        private static readonly string[] Perspectives = { "billboard", "ground" };
        private static readonly string[] Facings = { "camera", "outward" };

        /// <summary>
        /// Supplies effect lists, folder paths, textures, playback and hot reload; every
        /// disk-backed action and every preview goes through it.
        /// </summary>
        private readonly EffectManager _effectManager;
        /// <summary>
        /// A result of 0 means there is no player to attach a preview to; every play path checks
        /// for 0 and then does nothing.
        /// </summary>
        private readonly Func<uint> _getLocalPlayerUID;
        private readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// 1x1 white texture stretched and tinted to draw every filled rectangle and border.
        /// </summary>
        private Texture2D _pixel;
        private bool _isVisible;
        public bool IsVisible => _isVisible;

        private Rectangle _panelRect;
        private Rectangle _listRect;
        private Rectangle _filterRect;
        private Rectangle _modernTabRect;
        private Rectangle _legacyTabRect;
        private Rectangle _sheetRect;
        private Rectangle _closeRect;

        /// <summary>
        /// Button id to screen rectangle, filled by DrawButton during the last Draw and read by the
        /// next Update, so hit-testing always uses the layout of the previous frame.
        /// </summary>
        private readonly Dictionary<string, Rectangle> _hitRects = new Dictionary<string, Rectangle>();
        /// <summary>
        /// Id of the button under the mouse, or empty. A fresh click while it is non-empty
        /// dispatches that id to HandleAction.
        /// </summary>
        private string _hoveredId = "";

        // ---------------------------------------------------------------
        // Browser
        // ---------------------------------------------------------------
        private bool _isModernTab = true;
        /// <summary>
        /// Full sorted name lists. When the filter is empty, the filtered lists are these same
        /// instances; otherwise they are new filtered copies.
        /// </summary>
        private List<string> _modern = new List<string>();
        private List<string> _legacy = new List<string>();
        private List<string> _filteredModern = new List<string>();
        private List<string> _filteredLegacy = new List<string>();
        /// <summary>
        /// Modern names whose effect.json text contains "forgeGenerated" anywhere; the list shows
        /// them with a gold star. Both sets compare names case-insensitively.
        /// </summary>
        private readonly HashSet<string> _forgeGenerated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lets a modern effect that shares a name with a legacy effect show the extra Legacy play
        /// button.
        /// </summary>
        private readonly HashSet<string> _legacySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _filterText = "";
        private bool _filterFocused;
        /// <summary>
        /// Index of the first visible list row, kept within 0 to count - visibleRows by Update.
        /// </summary>
        private int _scrollOffset;
        /// <summary>
        /// List index under the cursor, or -1 when the cursor is outside the list or below its last
        /// entry.
        /// </summary>
        private int _hoveredIndex = -1;

        // ---------------------------------------------------------------
        // Editing state
        // ---------------------------------------------------------------
        private string _selected;
        /// <summary>
        /// Parsed effect.json being edited in memory. It is null for legacy selections, missing
        /// files, parse failures and non-object documents, and a null value disables all field
        /// editing.
        /// </summary>
        private JsonObject _doc;
        /// <summary>
        /// Root texture as returned by the effect manager. Unlike _layerTexture, which this class
        /// loads itself, it is not disposed here.
        /// </summary>
        private Texture2D _rootTexture;

        // -1 = the effect itself (scale/offset/loopCount/duration + the preview
        // sheet); >= 0 = layers[i] of a composite.
        private int _layerIndex = -1;
        /// <summary>
        /// Frame indices hidden from playback for the current target, kept separately from the JSON
        /// "frames" array. Example: frameCount 6 with frames [0,1,3,5] loads as {2,4}.
        /// </summary>
        private readonly HashSet<int> _excluded = new HashSet<int>();
        private Texture2D _layerTexture;
        /// <summary>
        /// Set when _excluded has changed since it was last written into the target's "frames" key;
        /// SyncFramesKey writes only when this is set.
        /// </summary>
        private bool _framesDirty;

        /// <summary>
        /// Marks in-memory edits that have not been applied yet; Draw shows it as an orange
        /// "unsaved changes" prefix on the status line.
        /// </summary>
        private bool _dirty;
        private string _status = "";
        /// <summary>
        /// When on, Update replays the effect each time _loopTimer runs out.
        /// </summary>
        private bool _loopPlay;
        private float _loopTimer;

        /// <summary>
        /// Null keeps the panel centred in the viewport. Dragging or UiMove sets it, and Update
        /// clamps the resulting position again every frame.
        /// </summary>
        private Point? _customPos;
        private bool _dragging;
        private Point _dragMouseStart;
        private Point _dragPanelStart;
        /// <summary>
        /// Previous frame's input, so clicks and key presses count only on the change from released
        /// to pressed.
        /// </summary>
        private MouseState _prevMouse;
        private KeyboardState _prevKeys;

        public EffectEditorUI(EffectManager effectManager, Func<uint> getLocalPlayerUID, GraphicsDevice graphicsDevice)
        {
            _effectManager = effectManager;
            _getLocalPlayerUID = getLocalPlayerUID;
            _graphicsDevice = graphicsDevice;
        }

        /// <summary>
        /// Creates the pixel texture and registers IsMouseOver with the input blocker, so game
        /// input under the visible panel can be held back. Call once before the first Draw;
        /// DrawInternal draws nothing while _pixel is null.
        /// </summary>
        public void Initialize()
        {
            _pixel = new Texture2D(_graphicsDevice, 1, 1);
            _pixel.SetData(new[] { Color.White });
            UIInputBlocker.RegisterMouseOverCheck(IsMouseOver);
        }

        public bool IsMouseOver(int mouseX, int mouseY)
        {
            // Uses the rectangle from the last Update, and returns false whenever the panel is
            // hidden, so a hidden panel blocks nothing.
            return _isVisible && _panelRect.Contains(mouseX, mouseY);
        }

        public void Toggle()
        {
            if (_isVisible) Hide();
            else Show();
        }

        public void Show()
        {
            _isVisible = true;
            // Lists are rebuilt each time the panel opens, so effects added or removed on disk
            // while it was hidden appear on the next open.
            RefreshLists();
        }

        public void Hide()
        {
            _isVisible = false;
            // Looping stops on hide so the effect does not keep replaying while the editor is
            // closed.
            _loopPlay = false;
        }

        private void RefreshLists()
        {
            // Sorted with the default string comparer so list order stays stable across refreshes.
            _modern = _effectManager.GetModernEffects().OrderBy(e => e).ToList();
            _legacy = _effectManager.GetLegacyEffects().OrderBy(e => e).ToList();

            _legacySet.Clear();
            foreach (string f in _legacy) _legacySet.Add(f);

            _forgeGenerated.Clear();
            foreach (string name in _modern)
            {
                try
                {
                    // Reads each modern effect's file only to search its text for the marker,
                    // ignoring case. A failed read or a bad path just leaves that effect unmarked,
                    // and a null result is skipped.
                    string json = ContentFile.ReadAllText(Path.Combine(
                        _effectManager.GetModernEffectFolderPath(name), "effect.json"));
                    if (json != null && json.Contains("forgeGenerated", StringComparison.OrdinalIgnoreCase))
                        _forgeGenerated.Add(name);
                }
                catch { }
            }

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Case-insensitive substring match: the filter "fire" keeps "FireBall" and "campfire".
            // Callers reset the scroll offset afterwards because the list may become shorter than
            // the offset.
            _filteredModern = string.IsNullOrEmpty(_filterText)
                ? _modern
                : _modern.Where(e => e.Contains(_filterText, StringComparison.OrdinalIgnoreCase)).ToList();
            _filteredLegacy = string.IsNullOrEmpty(_filterText)
                ? _legacy
                : _legacy.Where(e => e.Contains(_filterText, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // ---------------------------------------------------------------
        // JSON node helpers
        // ---------------------------------------------------------------

        private JsonObject Target
        {
            // Decides which JSON object edits land in: the root when _layerIndex is -1, otherwise
            // layers[_layerIndex]. An index past the end or an entry that is not an object falls
            // back to the root, so edits never go to a missing layer.
            get
            {
                if (_doc == null) return null;
                if (_layerIndex < 0) return _doc;
                JsonArray layers = LayerArray();
                if (layers != null && _layerIndex < layers.Count && layers[_layerIndex] is JsonObject lo)
                    return lo;
                return _doc;
            }
        }

        private JsonArray LayerArray()
        {
            if (_doc == null) return null;
            // Finds "layers" in any casing; returns null when the key is absent or its value is
            // not an array.
            return _doc[ResolveKey(_doc, "layers")] as JsonArray;
        }

        private bool IsComposite()
        {
            // A missing type reads as "SpriteSheet", so a file with no type is handled as a simple
            // single-sheet effect. "composite", "multi" and "layered" all count as composite.
            string t = GetStrFrom(_doc, "type", "SpriteSheet").ToLowerInvariant();
            return t == "composite" || t == "multi" || t == "layered";
        }

        // One of: "none", "simple", "composite-root", "spritesheet", "orbit3d", "particle".
        private string TargetKind()
        {
            // For layers, a missing or unrecognised type counts as particle, the same rule Draw
            // uses for the tags on the layer buttons.
            if (_doc == null) return "none";
            if (_layerIndex < 0)
                return IsComposite() ? "composite-root" : "simple";

            string t = GetStrFrom(Target, "type", "particle").ToLowerInvariant();
            if (t == "spritesheet" || t == "sprite" || t == "sheet") return "spritesheet";
            if (t == "orbit3d" || t == "orbit" || t == "3d") return "orbit3d";
            return "particle";
        }

        private FieldDef[] CurrentFields()
        {
            // The kind string picks the field table; "none" gives an empty table, so Draw lays out
            // no steppers.
            switch (TargetKind())
            {
                case "simple": return SimpleFields;
                case "composite-root": return CompositeRootFields;
                case "spritesheet": return SheetLayerFields;
                case "orbit3d": return OrbitLayerFields;
                case "particle": return ParticleLayerFields;
                default: return Array.Empty<FieldDef>();
            }
        }

        private Texture2D CurrentTexture()
        {
            // The root texture applies only at index -1. A layer without a texture of its own
            // shows none rather than borrowing the root's.
            return _layerIndex >= 0 ? _layerTexture : _rootTexture;
        }

        private bool TargetHasFrameGrid()
        {
            string k = TargetKind();
            // Composite roots, orbit layers and particle layers never get a clickable grid, even
            // when a texture is present.
            return (k == "simple" || k == "spritesheet") && CurrentTexture() != null;
        }

        private void DisposeLayerTexture()
        {
            // Runs before a new layer texture is loaded and whenever the selection or tab changes,
            // releasing the texture that SelectTarget created with FromStream.
            _layerTexture?.Dispose();
            _layerTexture = null;
        }

        // Switches the edited record between the root effect (-1) and a layer,
        // loading the matching preview sheet and frame-exclusion set. Pending
        // sheet exclusions are flushed into the previous target first.
        private void SelectTarget(int layerIndex)
        {
            // Must run before _layerIndex changes: Target depends on the index, so flushing
            // afterwards would write the old target's exclusions into the new target.
            SyncFramesKey();
            _layerIndex = layerIndex;
            DisposeLayerTexture();
            _excluded.Clear();
            _framesDirty = false;

            if (_layerIndex >= 0 && _selected != null)
            {
                // The layer's texture path is relative to the effect's folder. An empty path, a
                // file that does not exist or a load error all leave the layer without a preview,
                // and errors are only logged.
                string lt = GetStrFrom(Target, "texture", "");
                if (!string.IsNullOrEmpty(lt))
                {
                    try
                    {
                        string p = Path.Combine(_effectManager.GetModernEffectFolderPath(_selected), lt);
                        if (ContentFile.Exists(p))
                        {
                            using Stream s = ContentFile.OpenRead(p);
                            _layerTexture = Texture2D.FromStream(_graphicsDevice, s);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFile.Write($"[EffectEditorUI] Layer texture load failed: {ex.Message}");
                    }
                }
            }

            // Rebuilds _excluded from the newly selected target's own "frames" array and
            // frameCount.
            LoadExclusionsFromTarget();
        }

        private static int NodeToInt(JsonNode n)
        {
            if (n is JsonValue v)
            {
                // Accepts ints and truncates fractional values, so a frames entry of 2.9 counts as
                // frame 2. Non-numeric entries read as 0.
                if (v.TryGetValue<int>(out int i)) return i;
                if (v.TryGetValue<double>(out double d)) return (int)d;
                if (v.TryGetValue<long>(out long l)) return (int)l;
            }
            return 0;
        }

        // Reads the active target's "frames" array (if any) into _excluded,
        // i.e. every index of the sheet that the array does NOT list.
        private void LoadExclusionsFromTarget()
        {
            _excluded.Clear();
            JsonObject t = Target;
            if (t == null) return;
            string fk = ResolveKey(t, "frames");
            if (t[fk] is JsonArray framesArr)
            {
                // Without a frames array nothing is excluded. frameCount bounds the loop, so
                // listed indices at or beyond it are ignored, and a frameCount of 0 or a missing
                // one yields no exclusions at all.
                HashSet<int> included = new HashSet<int>(framesArr.Select(NodeToInt));
                int count = (int)GetNum("frameCount", 0);
                for (int i = 0; i < count; i++)
                    if (!included.Contains(i)) _excluded.Add(i);
            }
        }

        private static string ResolveKey(JsonObject obj, string key)
        {
            // Linear scan that returns the stored spelling of a key matching without regard to
            // case, so "FrameCount" in the file is read and overwritten rather than duplicated.
            // When nothing matches, the requested spelling comes back and new keys are written in
            // that form.
            foreach (var kv in obj)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    return kv.Key;
            return key;
        }

        private double GetNum(string path, double fallback)
        {
            return GetNumFrom(Target, path, fallback);
        }

        private static double GetNumFrom(JsonObject root, string path, double fallback)
        {
            if (root == null) return fallback;
            JsonObject obj = root;
            // Every segment before the last must be an object: "offset.x" needs an "offset"
            // object, and any missing or non-object segment returns the fallback.
            string[] parts = path.Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string pk = ResolveKey(obj, parts[i]);
                if (obj[pk] is JsonObject child) obj = child;
                else return fallback;
            }

            string key = ResolveKey(obj, parts[parts.Length - 1]);
            if (obj[key] is JsonValue v)
            {
                // Tries double first, then the narrower numeric types. A string, boolean or null
                // value falls through to the fallback.
                if (v.TryGetValue<double>(out double d)) return d;
                if (v.TryGetValue<int>(out int i)) return i;
                if (v.TryGetValue<long>(out long l)) return l;
                if (v.TryGetValue<float>(out float f)) return f;
                if (v.TryGetValue<decimal>(out decimal dec)) return (double)dec;
            }

            return fallback;
        }

        private void SetNum(string path, double value, bool isFloat)
        {
            JsonObject obj = Target;
            if (obj == null) return;
            string[] parts = path.Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string pk = ResolveKey(obj, parts[i]);
                // A missing or non-object intermediate segment is replaced by a new empty object,
                // so writing "offset.x" where "offset" holds a scalar discards that scalar.
                if (obj[pk] is not JsonObject child)
                {
                    child = new JsonObject();
                    obj[pk] = child;
                }

                obj = child;
            }

            string key = ResolveKey(obj, parts[parts.Length - 1]);
            // Floats are stored rounded to three decimals so repeated 0.1 steps write 0.3 rather
            // than 0.30000000000000004. Ints use Math.Round, which rounds midpoints to the even
            // neighbour.
            if (isFloat) obj[key] = Math.Round(value, 3);
            else obj[key] = (int)Math.Round(value);
            _dirty = true;
        }

        private string GetStr(string key, string fallback)
        {
            return GetStrFrom(Target, key, fallback);
        }

        private static string GetStrFrom(JsonObject obj, string key, string fallback)
        {
            if (obj == null) return fallback;
            string rk = ResolveKey(obj, key);
            JsonNode node = obj[rk];
            if (node == null) return fallback;
            // Only JSON strings count; a number or boolean under the key returns the fallback
            // instead of throwing.
            if (node.GetValueKind() != JsonValueKind.String) return fallback;
            return node.GetValue<string>();
        }

        private void SetStr(string key, string value)
        {
            JsonObject obj = Target;
            if (obj == null) return;
            obj[ResolveKey(obj, key)] = value;
            _dirty = true;
        }

        private bool GetBool(string key, bool fallback)
        {
            JsonObject obj = Target;
            if (obj == null) return fallback;
            JsonNode node = obj[ResolveKey(obj, key)];
            if (node == null) return fallback;
            // Only literal true and false are honoured; the string "true" or a number returns the
            // fallback.
            return node.GetValueKind() switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => fallback,
            };
        }

        private void SetBool(string key, bool value)
        {
            JsonObject obj = Target;
            if (obj == null) return;
            obj[ResolveKey(obj, key)] = value;
            _dirty = true;
        }

        // ---------------------------------------------------------------
        // Load / Apply
        // ---------------------------------------------------------------

        private void SelectEffect(string name)
        {
            // Resets all per-effect state before loading so nothing from the previous effect
            // survives. If the load then fails, _doc stays null and the status carries the
            // message.
            _selected = name;
            _doc = null;
            _rootTexture = null;
            DisposeLayerTexture();
            _layerIndex = -1;
            _excluded.Clear();
            _framesDirty = false;
            _dirty = false;
            _status = "";
            // Legacy effects get only a name and play buttons, so no file is parsed for them.
            if (!_isModernTab) return; // legacy: play-only

            try
            {
                string json = ContentFile.ReadAllText(Path.Combine(
                    _effectManager.GetModernEffectFolderPath(name), "effect.json"));
                // A null read result is reported as a missing file.
                if (json == null)
                {
                    _status = "effect.json not found";
                    return;
                }

                // A file whose top level is not an object leaves _doc null, which Draw reports as
                // a failed load.
                _doc = JsonNode.Parse(json) as JsonObject;
                _rootTexture = _effectManager.GetModernEffectTexture(name);
                // Loads the root's exclusions; _layerIndex is already -1, so Target is the root
                // here.
                LoadExclusionsFromTarget();
            }
            catch (Exception ex)
            {
                _status = "load failed: " + ex.Message;
                LogFile.Write($"[EffectEditorUI] Load failed for '{name}': {ex}");
            }
        }

        private void SyncFramesKey()
        {
            JsonObject t = Target;
            if (t == null || !_framesDirty) return;
            string fk = ResolveKey(t, "frames");
            // With nothing excluded the key is removed, so the effect goes back to playing every
            // frame instead of carrying a full explicit list.
            if (_excluded.Count == 0)
            {
                t.Remove(fk);
                _framesDirty = false;
                return;
            }

            // Writes the included indices in ascending order. Example: frameCount 5 with {1,4}
            // excluded writes frames [0,2,3].
            int count = (int)GetNum("frameCount", 0);
            JsonArray arr = new JsonArray();
            for (int i = 0; i < count; i++)
                if (!_excluded.Contains(i)) arr.Add(i);

            t[fk] = arr;
            _framesDirty = false;
        }

        private void Apply()
        {
            if (_doc == null || _selected == null) return;
            try
            {
                // Pending frame exclusions are folded into the JSON before serializing; otherwise
                // the written file would not contain them.
                SyncFramesKey();
                string folder = _effectManager.GetModernEffectFolderPath(_selected);
                // Creates the effect folder if needed and overwrites effect.json with indented
                // JSON, then reloads all modern effects and fetches the root texture again after
                // the reload.
                Directory.CreateDirectory(folder);
                string json = _doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(Path.Combine(folder, "effect.json"), json);
                _effectManager.ReloadModernEffects();
                _rootTexture = _effectManager.GetModernEffectTexture(_selected);
                _dirty = false;
                _status = "applied (hot reloaded)";
                // Plays the effect straight after a successful apply so the change can be seen at
                // once.
                PlaySelected();
            }
            catch (Exception ex)
            {
                _status = "apply failed: " + ex.Message;
                LogFile.Write($"[EffectEditorUI] Apply failed for '{_selected}': {ex}");
            }
        }

        private void SaveToUnpacked()
        {
            if (_doc == null || _selected == null) return;
            // Writes the runtime copy first through Apply. The ContentUnpacked copy is the same
            // serialized tree, written to effects/modern/<name>/effect.json under that folder, and
            // is skipped when the folder does not exist.
            Apply();
            try
            {
                string unpacked = Path.Combine(AppContext.BaseDirectory, "ContentUnpacked");
                if (Directory.Exists(unpacked))
                {
                    string folder = Path.Combine(unpacked, "effects", "modern", _selected);
                    Directory.CreateDirectory(folder);
                    string json = _doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(Path.Combine(folder, "effect.json"), json);
                    _status = "saved (runtime + ContentUnpacked)";
                }
                else
                {
                    _status = "applied; no ContentUnpacked here";
                }
            }
            catch (Exception ex)
            {
                _status = "save failed: " + ex.Message;
                LogFile.Write($"[EffectEditorUI] Save failed for '{_selected}': {ex}");
            }
        }

        private void PlaySelected()
        {
            if (_selected == null) return;
            // No local player means there is nowhere to attach the preview, so nothing plays.
            uint uid = _getLocalPlayerUID();
            if (uid == 0) return;
            // The player is chosen by the current tab, so Play on a modern effect plays the modern
            // version even when a legacy effect with the same name exists.
            if (_isModernTab) _effectManager.PlayModern(_selected, uid);
            else _effectManager.PlayLegacy(_selected, uid);
        }

        // ---------------------------------------------------------------
        // Update
        // ---------------------------------------------------------------

        public void Update(GameTime gameTime, MouseState mouse, KeyboardState keys, Rectangle viewport)
        {
            // A null dereference or bad JSON must not tear the whole game down — the editor
            // is GM tooling and worst case it should show an error, not crash the client.
            try { UpdateInternal(gameTime, mouse, keys, viewport); }
            catch (Exception ex)
            {
                _status = "editor error: " + ex.Message;
                LogFile.Write($"[EffectEditorUI] Update crashed (recovered): {ex}");
                // Recording the input even after a failure stops the next frame from seeing the
                // same held button as a new click and repeating the failing action.
                _prevMouse = mouse;
                _prevKeys = keys;
            }
        }

        private void UpdateInternal(GameTime gameTime, MouseState mouse, KeyboardState keys, Rectangle viewport)
        {
            if (!_isVisible)
            {
                // Input is still tracked while hidden, so the frame that shows the panel does not
                // treat a button or key that was already held as new.
                _prevMouse = mouse;
                _prevKeys = keys;
                return;
            }

            // Recompute from the current viewport every frame so the window stays
            // inside the game window after a resize or full-screen toggle.
            int px = _customPos?.X ?? (viewport.Width - PanelWidth) / 2;
            int py = _customPos?.Y ?? Math.Max(20, (viewport.Height - PanelHeight) / 2 - 10);
            // The clamps keep at least 120 pixels of the panel on screen horizontally and 40
            // pixels vertically. Example: a 1280x720 viewport with no custom position gives px =
            // (1280 - 960) / 2 = 160 and py = max(20, (720 - 700) / 2 - 10) = 20.
            px = Math.Clamp(px, -(PanelWidth - 120), Math.Max(0, viewport.Width - 120));
            py = Math.Clamp(py, 0, Math.Max(0, viewport.Height - 40));

            _panelRect = new Rectangle(px, py, PanelWidth, PanelHeight);
            _closeRect = new Rectangle(_panelRect.Right - 26, _panelRect.Y + 6, 20, 20);

            // Browser header: two mode tabs, then a filter row.
            int headerY = py + 14 + 20;
            // Tabs sit 34 pixels below the panel top, under the title cartouche, and the filter
            // box sits directly below them.
            int tabWidth = 112;
            _modernTabRect = new Rectangle(px + Padding, headerY, tabWidth, TabHeight);
            _legacyTabRect = new Rectangle(px + Padding + tabWidth + 5, headerY, tabWidth, TabHeight);
            _filterRect = new Rectangle(px + Padding, headerY + TabHeight + 4, ListWidth, FilterHeight);

            int listTop = _filterRect.Bottom + 4;
            // The list starts under the filter and runs down to the panel's bottom padding; it is
            // 14 pixels narrower than ListWidth.
            _listRect = new Rectangle(px + Padding, listTop, ListWidth - 14, _panelRect.Bottom - listTop - Padding);

            // Preview sheet, right side.
            int rightX = px + Padding + ListWidth + Padding;
            int rightW = _panelRect.Right - Padding - rightX;
            // The sheet's top lines up with the filter row, which leaves the space above it, level
            // with the tabs, for the layer selector bar.
            _sheetRect = new Rectangle(rightX, headerY + TabHeight + 4, rightW, SheetHeight);

            Point mousePos = new Point(mouse.X, mouse.Y);
            bool clicked = mouse.LeftButton == ButtonState.Pressed && _prevMouse.LeftButton == ButtonState.Released;
            bool held = mouse.LeftButton == ButtonState.Pressed;
            bool shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);

            // Hover is taken from the rectangles recorded by the last Draw; where rectangles
            // overlap, the last one enumerated wins.
            _hoveredId = "";
            foreach (KeyValuePair<string, Rectangle> kv in _hitRects)
                if (kv.Value.Contains(mousePos)) _hoveredId = kv.Key;

            // Close is checked first, so the same click cannot also start a drag or fire another
            // button.
            if (clicked && _closeRect.Contains(mousePos))
            {
                Hide();
                _prevMouse = mouse;
                return;
            }

            const int headerHeight = 32;
            // The drag strip covers the top 32 pixels of the panel except the rightmost 32, which
            // hold the close button.
            Rectangle header = new Rectangle(_panelRect.X, _panelRect.Y, _panelRect.Width - headerHeight, headerHeight);
            if (clicked && header.Contains(mousePos))
            {
                _dragging = true;
                _dragMouseStart = mousePos;
                _dragPanelStart = new Point(_panelRect.X, _panelRect.Y);
            }

            // While the button stays held, the panel follows the mouse's offset from where the
            // drag began and all other input is skipped for that frame. Releasing ends the drag,
            // and normal handling resumes on that same frame.
            if (_dragging)
            {
                if (held)
                {
                    Point delta = mousePos - _dragMouseStart;
                    _customPos = _dragPanelStart + delta;
                    _prevMouse = mouse;
                    _prevKeys = keys;
                    return;
                }

                _dragging = false;
            }

            // Switching tabs drops the current selection and document, so unapplied edits are
            // discarded without a prompt. Clicking the tab that is already active does nothing.
            if (clicked && _modernTabRect.Contains(mousePos) && !_isModernTab)
            {
                _isModernTab = true;
                _scrollOffset = 0;
                _selected = null;
                _doc = null;
                _rootTexture = null;
                DisposeLayerTexture();
            }
            else if (clicked && _legacyTabRect.Contains(mousePos) && _isModernTab)
            {
                _isModernTab = false;
                _scrollOffset = 0;
                _selected = null;
                _doc = null;
                _rootTexture = null;
                DisposeLayerTexture();
            }

            // Every click decides focus: inside the filter box focuses it, anywhere else unfocuses
            // it.
            if (clicked) _filterFocused = _filterRect.Contains(mousePos);
            if (_filterFocused) HandleFilterTyping(keys);

            List<string> list = _isModernTab ? _filteredModern : _filteredLegacy;
            int visibleRows = _listRect.Height / ItemHeight;
            // Example: 50 names and 20 visible rows allow offsets 0 to 30.
            int maxScroll = Math.Max(0, list.Count - visibleRows);
            // One wheel notch is usually 120 units. Scrolling down lowers the cumulative value,
            // giving a positive delta that moves the list down. The wheel scrolls only while the
            // cursor is over the list.
            int wheelDelta = (_prevMouse.ScrollWheelValue - mouse.ScrollWheelValue) / 120;
            if (_listRect.Contains(mousePos))
                _scrollOffset = Math.Clamp(_scrollOffset + wheelDelta, 0, maxScroll);

            _hoveredIndex = -1;
            if (_listRect.Contains(mousePos))
            {
                // Row under the cursor: 50 pixels into the list with offset 3 gives 3 + 50 / 22 =
                // 5.
                int idx = _scrollOffset + (mousePos.Y - _listRect.Y) / ItemHeight;
                if (idx >= 0 && idx < list.Count)
                {
                    _hoveredIndex = idx;
                    if (clicked)
                    {
                        // Selecting reloads from disk even when the same name is clicked again,
                        // which discards unapplied edits.
                        SelectEffect(list[idx]);
                    }
                }
            }

            // Frame-exclusion grid (mono-sheet effects only).
            if (clicked && _selected != null && _doc != null && TargetHasFrameGrid()
                && _sheetRect.Contains(mousePos))
            {
                // A click toggles the frame: Remove returns false when the frame was not excluded,
                // and it is then added. Only _excluded changes here; the JSON is updated later by
                // SyncFramesKey on apply or on a target switch.
                int hit = HitTestSheetCell(mousePos);
                if (hit >= 0)
                {
                    if (!_excluded.Remove(hit)) _excluded.Add(hit);
                    _framesDirty = true;
                    _dirty = true;
                    _status = _excluded.Count > 0
                        ? $"{_excluded.Count} frame(s) excluded — Apply to test"
                        : "all frames included — Apply to test";
                }
            }

            // Buttons dispatch after list and sheet handling, using the hover id found at the
            // start of this Update.
            if (clicked && _hoveredId.Length > 0)
            {
                HandleAction(_hoveredId, shift);
            }

            if (_loopPlay && _selected != null && _doc != null)
            {
                // The timer counts down frame time, and turning loop on sets it to 0, so the first
                // play happens on the next visible frame. Each replay then waits the root duration
                // plus 0.35 s: a 1.2 s effect replays every 1.55 s, even while a layer is
                // selected.
                _loopTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (_loopTimer <= 0)
                {
                    PlaySelected();
                    _loopTimer = (float)GetNumFrom(_doc, "duration", 1.0) + 0.35f;
                }
            }

            _prevMouse = mouse;
            _prevKeys = keys;
        }

        private void HandleFilterTyping(KeyboardState keys)
        {
            bool typed = false;
            // Only keys newly pressed this frame are handled, so holding a key adds one character
            // rather than one per frame.
            foreach (Keys key in keys.GetPressedKeys())
            {
                if (_prevKeys.IsKeyUp(key))
                {
                    if (key == Keys.Back && _filterText.Length > 0)
                    {
                        _filterText = _filterText[..^1];
                        typed = true;
                    }
                    else if (key == Keys.Escape)
                    {
                        _filterText = "";
                        _filterFocused = false;
                        typed = true;
                    }
                    else if (key >= Keys.A && key <= Keys.Z)
                    {
                        bool shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
                        // Letters come from the key's offset from Keys.A. Shift gives upper case,
                        // though the match ignores case either way.
                        char c = (char)('a' + (key - Keys.A));
                        _filterText += shift ? char.ToUpper(c) : c;
                        typed = true;
                    }
                    else if (key >= Keys.D0 && key <= Keys.D9)
                    {
                        _filterText += (char)('0' + (key - Keys.D0));
                        typed = true;
                    }
                    else if (key == Keys.OemMinus || key == Keys.Subtract)
                    {
                        // The main-row minus key and the keypad subtract key both type '-'.
                        _filterText += '-';
                        typed = true;
                    }
                    else if (key == Keys.OemPeriod)
                    {
                        _filterText += '.';
                        typed = true;
                    }
                    else if (key == Keys.Space)
                    {
                        _filterText += ' ';
                        typed = true;
                    }
                }
            }

            if (typed)
            {
                // The filter is applied again and the list jumps to the top only when the text
                // changed.
                ApplyFilter();
                _scrollOffset = 0;
            }
        }

        private void HandleAction(string id, bool shift)
        {
            switch (id)
            {
                // Fixed ids are matched first; any other id is a target selector or a stepper.
                case "play": PlaySelected(); return;
                case "playlegacy":
                    if (_selected != null)
                    {
                        uint uid = _getLocalPlayerUID();
                        if (uid != 0)
                        {
                            _effectManager.PlayLegacy(_selected, uid);
                            _status = "played the original legacy version";
                        }
                    }
                    return;
                // Setting the timer to 0 makes the first replay happen on the next frame when loop
                // is turned on.
                case "loop": _loopPlay = !_loopPlay; _loopTimer = 0; return;
                case "apply": Apply(); return;
                case "save": SaveToUnpacked(); return;
                case "revert":
                    if (_selected != null)
                    {
                        // SelectEffect resets the target to the root, so the selected layer index
                        // is kept and selected again after the reload. If that layer no longer
                        // exists, Target falls back to the root.
                        int keep = _layerIndex;
                        SelectEffect(_selected);
                        if (keep >= 0) SelectTarget(keep);
                        _status = "reverted to disk";
                    }

                    return;
                // ClearAllEffects acts on the effect manager as a whole, not only on the selected
                // effect.
                case "clear": _effectManager.ClearAllEffects(); return;
                case "resetframes":
                    // Marks frames dirty with an empty set, so the next sync removes the "frames"
                    // key.
                    _excluded.Clear();
                    _framesDirty = true;
                    _dirty = true;
                    _status = "frame exclusions cleared — Apply to test";
                    return;
                case "blend": CycleStr("blendMode", BlendModes); return;
                case "layer": CycleStr("renderLayer", RenderLayers); return;
                case "persp": CycleStr("perspective", Perspectives); return;
                case "facing": CycleStr("facing", Facings); return;
                // depthTest reads as on when absent, so the first click writes false into the
                // target.
                case "depth": SetBool("depthTest", !GetBool("depthTest", true)); _status = "edited — Apply to test"; return;
            }

            // Target selector: "target:-1" = the effect root, "target:N" = layers[N].
            if (id.StartsWith("target:"))
            {
                // "target:" is seven characters long, so "target:2" parses to 2 and "target:-1"
                // parses to -1.
                if (int.TryParse(id.Substring(7), out int idx)) SelectTarget(idx);
                return;
            }

            // Numeric steppers: "f+:key" / "f-:key".
            if (_doc != null && (id.StartsWith("f+:") || id.StartsWith("f-:")))
            {
                string key = id.Substring(3);
                FieldDef field = CurrentFields().FirstOrDefault(f => f.Key == key);
                if (field != null)
                {
                    // Holding shift multiplies the step by 10: a scale step of 0.1 becomes 1.0 and
                    // an offset step of 5 becomes 50.
                    double step = field.Step * (shift ? 10 : 1);
                    // A missing key reads as 0 clamped into the field's range, so the first "+" on
                    // an absent scale (min 0.1, step 0.1) writes 0.2 and an absent offset steps from 0.
                    double cur = GetNum(field.Key, Math.Clamp(0, field.Min, field.Max));
                    // id[1] is the sign character of the "f+:" or "f-:" prefix. Example: scale 1.0
                    // with shift held on "-" gives 1.0 - 1.0 = 0, which the clamp raises to the
                    // minimum 0.1.
                    double next = cur + (id[1] == '+' ? step : -step);
                    SetNum(field.Key, Math.Clamp(next, field.Min, field.Max), field.IsFloat);
                    _status = "edited — Apply to test";
                }
            }
        }

        private void CycleStr(string key, string[] options)
        {
            if (Target == null) return;
            string current = GetStr(key, options[0]);
            // FindIndex returns -1 for an unknown value, so (-1 + 1) % length restarts at the
            // first option; the last option wraps back to the first.
            int next = Array.FindIndex(options, o => string.Equals(o, current, StringComparison.OrdinalIgnoreCase));
            SetStr(key, options[(next + 1) % options.Length]);
            _status = "edited — Apply to test";
        }

        // ---------------------------------------------------------------
        // Sheet geometry / hit-testing
        // ---------------------------------------------------------------

        private (Rectangle dst, int cols, int rows, float cellW, float cellH) SheetLayout()
        {
            // Returns an empty layout when there is nothing to draw; callers compare the result
            // against Rectangle.Empty.
            Texture2D tex = CurrentTexture();
            if (tex == null || _doc == null)
                return (Rectangle.Empty, 0, 0, 0, 0);

            int cols = Math.Max(1, (int)GetNum("columns", 1));
            int fw = Math.Max(1, (int)GetNum("frameWidth", tex.Width));
            int fh = Math.Max(1, (int)GetNum("frameHeight", tex.Height));
            int frames = Math.Max(1, (int)GetNum("frameCount", 1));
            // Rows round up, and every value is forced to at least 1 so a missing or zero field
            // cannot divide by zero. Example: 10 frames in 4 columns gives (10 + 3) / 4 = 3 rows.
            int rows = Math.Max(1, (frames + cols - 1) / cols);

            float sheetW = cols * fw;
            float sheetH = rows * fh;
            // Fits the whole sheet uniformly with 4 pixels of margin on each side. Example: 64x64
            // frames in a 4x3 grid make a 256x192 sheet; in a 700x280 area the scale is
            // min(692/256, 272/192) ≈ 1.417, so it is drawn 362x272 and centred.
            float scale = Math.Min((_sheetRect.Width - 8) / sheetW, (_sheetRect.Height - 8) / sheetH);
            int drawW = (int)(sheetW * scale);
            int drawH = (int)(sheetH * scale);
            Rectangle dst = new Rectangle(
                _sheetRect.X + (_sheetRect.Width - drawW) / 2,
                _sheetRect.Y + (_sheetRect.Height - drawH) / 2,
                drawW,
                drawH);
            return (dst, cols, rows, fw * scale, fh * scale);
        }

        // Returns the sheet frame index under the mouse, or -1 if outside the sheet /
        // beyond frameCount.
        private int HitTestSheetCell(Point mousePos)
        {
            var (dst, cols, rows, cellW, cellH) = SheetLayout();
            if (dst == Rectangle.Empty || !dst.Contains(mousePos)) return -1;

            // Maps the pixel offset to a cell, and the clamps absorb float rounding at the far
            // edges. In the example above, a click 100 pixels in falls in column 1, since each
            // cell is about 90.7 pixels wide. Cells in the last row past frameCount return -1.
            int col = (int)((mousePos.X - dst.X) / cellW);
            int row = (int)((mousePos.Y - dst.Y) / cellH);
            col = Math.Clamp(col, 0, cols - 1);
            row = Math.Clamp(row, 0, rows - 1);
            int frame = row * cols + col;
            int frames = (int)GetNum("frameCount", 0);
            return frame < frames ? frame : -1;
        }

        // ---------------------------------------------------------------
        // Draw
        // ---------------------------------------------------------------

        public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem)
        {
            try { DrawInternal(spriteBatch, fontSystem); }
            catch (Exception ex)
            {
                // Like Update, a failure here shows in the status line and the log instead of
                // ending the frame loop.
                _status = "editor error: " + ex.Message;
                LogFile.Write($"[EffectEditorUI] Draw crashed (recovered): {ex}");
            }
        }

        private void DrawInternal(SpriteBatch spriteBatch, FontSystem fontSystem)
        {
            if (!_isVisible) return;
            if (_pixel == null) return;

            // Rectangles are rebuilt from scratch, so a button not drawn this frame stops being
            // clickable in the next Update.
            _hitRects.Clear();
            DynamicSpriteFont font = fontSystem.GetFont(14);
            DynamicSpriteFont titleFont = fontSystem.GetFont(12);

            // ProceduralUI + UiIcons chrome.
            ThemePalette theme = new ThemePalette();
            ProceduralUI.DrawPanel(spriteBatch, _pixel, _panelRect, theme);
            ProceduralUI.DrawCartouche(spriteBatch, _pixel, new Rectangle(_panelRect.X + Padding, _panelRect.Y + 2, _panelRect.Width - 48, 28), theme,
                "Effect Editor (GM)", fontSystem, icon: UiIcon.Settings);

            // Close button: an X glyph on a plain rect.
            DrawRect(spriteBatch, _closeRect, _closeRect.Contains(_prevMouse.X, _prevMouse.Y) ? DangerBg : TabBg);
            titleFont.DrawText(spriteBatch, "X", new System.Numerics.Vector2(_closeRect.X + 6, _closeRect.Y + 3), TextColor);

            DrawTab(spriteBatch, titleFont, _modernTabRect, $"Modern ({_filteredModern.Count})", _isModernTab);
            DrawTab(spriteBatch, titleFont, _legacyTabRect, $"Legacy ({_filteredLegacy.Count})", !_isModernTab);

            DrawRect(spriteBatch, _filterRect, _filterFocused ? new Color(45, 45, 60, 255) : ItemBg);
            DrawBorder(spriteBatch, _filterRect, _filterFocused ? TabActiveBg : BorderColor);
            // Shows the placeholder only while the box is empty and unfocused; a trailing bar
            // marks focus.
            string filterDisplay = string.IsNullOrEmpty(_filterText)
                ? (_filterFocused ? "|" : "Filter...")
                : _filterText + (_filterFocused ? "|" : "");
            titleFont.DrawText(spriteBatch, filterDisplay, new System.Numerics.Vector2(_filterRect.X + 5, _filterRect.Y + 5),
                string.IsNullOrEmpty(_filterText) && !_filterFocused ? TextDimColor : TextColor);

            DrawRect(spriteBatch, _listRect, ItemBg);
            List<string> list = _isModernTab ? _filteredModern : _filteredLegacy;
            int visibleRows = _listRect.Height / ItemHeight;
            // Draws only the window of rows that fits, starting at the scroll offset.
            for (int i = 0; i < visibleRows && _scrollOffset + i < list.Count; i++)
            {
                int idx = _scrollOffset + i;
                Rectangle rowRect = new Rectangle(_listRect.X, _listRect.Y + i * ItemHeight, _listRect.Width, ItemHeight);
                Color bg = ItemBg;
                if (list[idx] == _selected) bg = ItemSelectedBg;
                else if (idx == _hoveredIndex) bg = ItemHoverBg;
                DrawRect(spriteBatch, rowRect, bg);

                string label = list[idx];
                bool isForge = _isModernTab && _forgeGenerated.Contains(label);
                // Names longer than 24 characters show their first 21 characters plus "...",
                // keeping every label at 24 characters.
                if (label.Length > 24) label = label.Substring(0, 21) + "...";
                if (isForge)
                {
                    titleFont.DrawText(spriteBatch, "*", new System.Numerics.Vector2(rowRect.X + 4, rowRect.Y + 4), Color.Gold);
                    titleFont.DrawText(spriteBatch, label, new System.Numerics.Vector2(rowRect.X + 14, rowRect.Y + 4), TextColor);
                }
                else
                {
                    titleFont.DrawText(spriteBatch, label, new System.Numerics.Vector2(rowRect.X + 4, rowRect.Y + 4), TextColor);
                }
            }

            // ------------------- Right side -------------------
            int rightX = _sheetRect.X;
            // Without a selection nothing else is drawn, so no buttons register and the right side
            // has nothing to click.
            if (_selected == null)
            {
                titleFont.DrawText(spriteBatch, "Select an effect to preview. Modern effects are editable; legacy are play-only.",
                    new System.Numerics.Vector2(rightX, _sheetRect.Y + Padding), TextDimColor);
                return;
            }

            // Legacy selections get only Play and Clear, and no fields.
            if (!_isModernTab)
            {
                titleFont.DrawText(spriteBatch, "Legacy effect '" + _selected + "' (C3, read-only).",
                    new System.Numerics.Vector2(rightX, _sheetRect.Y + Padding), TextDimColor);
                titleFont.DrawText(spriteBatch, "Remake it as a modern effect (EffectForge) to edit it here.",
                    new System.Numerics.Vector2(rightX, _sheetRect.Y + 28), TextDimColor);
                DrawButton(spriteBatch, font, "play", new Rectangle(rightX, _sheetRect.Y + 60, 90, ButtonHeight), "Play", ButtonBg);
                DrawButton(spriteBatch, font, "clear", new Rectangle(rightX + 100, _sheetRect.Y + 60, 90, ButtonHeight), "Clear", DangerBg);
                return;
            }

            if (_doc == null)
            {
                titleFont.DrawText(spriteBatch, "Could not load effect.json — " + _status,
                    new System.Numerics.Vector2(rightX, _sheetRect.Y + Padding), TextDimColor);
                return;
            }

            // ---- Target selector (composites only) ----
            // A composite effect = one shared scale/offset/loopCount/duration that
            // applies to every part, plus N independent layers. The selector
            // switches which record the sheet + fields below edit.
            int selY = _sheetRect.Y - LayerBarHeight - 4;
            // selY is the sheet's top minus the 26-pixel bar and 4 pixels of gap; with the sheet
            // at headerY + 30, the bar lands level with the tabs.
            JsonArray layers = LayerArray();
            if (IsComposite() && layers != null)
            {
                int bx = rightX;
                DrawButton(spriteBatch, titleFont, "target:-1", new Rectangle(bx, selY, 62, LayerBarHeight), "Effect",
                    _layerIndex < 0 ? TabActiveBg : LayerBtnBg);
                bx += 66;
                // Buttons stop once the next one would start within 100 pixels of the panel's
                // right edge, so later layers get no selector. Each button is at least 70 pixels
                // wide and grows with its caption.
                for (int i = 0; i < layers.Count && bx < _panelRect.Right - 100; i++)
                {
                    string lname = GetStrFrom(layers[i] as JsonObject, "name", $"layer{i}");
                    string ltype = GetStrFrom(layers[i] as JsonObject, "type", "particle").ToLowerInvariant();
                    string tag = ltype switch
                    {
                        "spritesheet" or "sprite" or "sheet" => "sheet",
                        "orbit3d" or "orbit" or "3d" => "3d",
                        _ => "part",
                    };
                    string caption = $"{lname} ({tag})";
                    int w = Math.Max(70, (int)titleFont.MeasureString(caption).X + 14);
                    DrawButton(spriteBatch, titleFont, $"target:{i}", new Rectangle(bx, selY, w, LayerBarHeight), caption,
                        _layerIndex == i ? TabActiveBg : LayerBtnBg);
                    bx += w + 4;
                }
            }
            else
            {
                // Non-composite effects show their type string here instead of a selector.
                titleFont.DrawText(spriteBatch, "type: " + GetStrFrom(_doc, "type", "SpriteSheet"),
                    new System.Numerics.Vector2(rightX, selY + 6), TextDimColor);
            }

            // ---- Sheet preview ----
            // The target's own texture (the effect root's, or the selected
            // layer's) with its frame grid; click cells to toggle exclusion.
            DrawRect(spriteBatch, _sheetRect, SheetBg);
            DrawBorder(spriteBatch, _sheetRect, BorderColor);
            string kind = TargetKind();
            Texture2D ptex = CurrentTexture();
            if (ptex != null)
            {
                var (dst, cols, rows, cellW, cellH) = SheetLayout();
                int frames = (int)GetNum("frameCount", 0);
                int fw = (int)GetNum("frameWidth", ptex.Width);
                int fh = (int)GetNum("frameHeight", ptex.Height);
                // The source rectangle covers only the columns-by-rows grid, capped at the texture
                // size, so pixels beyond the last cell are not stretched into the preview.
                Rectangle srcRect = new Rectangle(0, 0,
                    Math.Min(ptex.Width, cols * fw), Math.Min(ptex.Height, rows * fh));
                spriteBatch.Draw(ptex, dst, srcRect, Color.White);

                // Grid lines and frame numbers appear only when the target has a grid and more
                // than one frame.
                if (TargetHasFrameGrid() && frames > 1)
                {
                    for (int c = 1; c < cols; c++)
                        DrawRect(spriteBatch, new Rectangle(dst.X + (int)(c * cellW), dst.Y, 1, dst.Height), GridLineColor);
                    for (int r = 1; r < rows; r++)
                        DrawRect(spriteBatch, new Rectangle(dst.X, dst.Y + (int)(r * cellH), dst.Width, 1), GridLineColor);

                    for (int frame = 0; frame < frames; frame++)
                    {
                        // Frames map row-major: frame 6 in 4 columns sits at column 2, row 1.
                        int c = frame % cols;
                        int r = frame / cols;
                        int cx = dst.X + (int)(c * cellW);
                        int cy = dst.Y + (int)(r * cellH);
                        if (_excluded.Contains(frame))
                            DrawRect(spriteBatch, new Rectangle(cx, cy, (int)cellW, (int)cellH), ExcludedTint);

                        titleFont.DrawText(spriteBatch, frame.ToString(),
                            new System.Numerics.Vector2(cx + 3, cy + 2),
                            _excluded.Contains(frame) ? Color.OrangeRed : TextDimColor);
                    }
                }
            }
            else
            {
                string placeholder = kind switch
                {
                    "particle" => "Procedural particle layer — no texture. Tune the emitter/physics fields below.",
                    "composite-root" => "Composite effect — select a layer above to edit it, or tune the shared clock below.",
                    _ => "No texture for this target — fields below still editable.",
                };
                titleFont.DrawText(spriteBatch, placeholder,
                    new System.Numerics.Vector2(_sheetRect.X + 8, _sheetRect.Y + Padding), TextDimColor);
            }

            // The hint names the record being edited whenever there is no clickable grid.
            string gridHint = TargetHasFrameGrid()
                ? "Click a frame to exclude/include it from playback, then Apply."
                : "editing: " + (_layerIndex >= 0
                    ? $"layer '{GetStrFrom(Target, "name", $"#{_layerIndex}")}' ({kind})"
                    : "effect root");
            titleFont.DrawText(spriteBatch, gridHint,
                new System.Numerics.Vector2(rightX, _sheetRect.Bottom + 4), TextDimColor);

            // ---- Field panel ----
            FieldDef[] fields = CurrentFields();
            // Steppers start one filter-row height below the sheet, which leaves space for the
            // hint line.
            int fieldsTop = _sheetRect.Bottom + FilterHeight;
            int fieldsLeft = rightX;
            // Two columns of (700 - 20) / 2 = 340 pixels, 20 pixels apart; field i goes in column
            // i % 2 and row i / 2.
            int colWidth = (_sheetRect.Width - 20) / 2;
            for (int i = 0; i < fields.Length; i++)
            {
                FieldDef f = fields[i];
                int col = i % 2;
                int row = i / 2;
                int x = fieldsLeft + col * (colWidth + 20);
                int y = fieldsTop + row * FieldRowHeight;

                titleFont.DrawText(spriteBatch, f.Label, new System.Numerics.Vector2(x, y + 5), TextDimColor);

                Rectangle decRect = new Rectangle(x + 78, y, StepBtnWidth, ButtonHeight - 4);
                Rectangle valRect = new Rectangle(decRect.Right + 2, y, 72, ButtonHeight - 4);
                Rectangle incRect = new Rectangle(valRect.Right + 2, y, StepBtnWidth, ButtonHeight - 4);

                DrawButton(spriteBatch, titleFont, "f-:" + f.Key, decRect, "-", TabBg);
                DrawRect(spriteBatch, valRect, ItemBg);
                // A missing value displays as 0, even when stepping it would start from the
                // field's minimum.
                string val = f.IsFloat ? GetNum(f.Key, 0).ToString("0.###", CultureInfo.InvariantCulture) : ((int)GetNum(f.Key, 0)).ToString(CultureInfo.InvariantCulture);
                titleFont.DrawText(spriteBatch, val, new System.Numerics.Vector2(valRect.X + 6, valRect.Y + 5), TextColor);
                DrawButton(spriteBatch, titleFont, "f+:" + f.Key, incRect, "+", TabBg);
            }

            // Rows round up: the 15 particle fields take 8 rows, which puts the toggles 8 * 26 + 4
            // = 212 pixels below fieldsTop.
            int actionsY = fieldsTop + ((fields.Length + 1) / 2) * FieldRowHeight + 4;

            int ax = rightX;
            // The toggles shown depend on the kind, and composite roots get none. The "blend" and
            // "layer" ids are shared across kinds; only the default shown for a missing key
            // differs.
            if (kind == "simple" || kind == "spritesheet")
            {
                DrawButton(spriteBatch, titleFont, "blend", new Rectangle(ax, actionsY, 150, ButtonHeight), "blend: " + GetStr("blendMode", "Alpha"), TabBg); ax += 160;
                DrawButton(spriteBatch, titleFont, "layer", new Rectangle(ax, actionsY, 140, ButtonHeight), "layer: " + GetStr("renderLayer", "entity"), TabBg); ax += 150;
                DrawButton(spriteBatch, titleFont, "persp", new Rectangle(ax, actionsY, 160, ButtonHeight), "persp: " + GetStr("perspective", "billboard"), TabBg); ax += 170;
                DrawButton(spriteBatch, titleFont, "resetframes", new Rectangle(ax, actionsY, 110, ButtonHeight), "Reset frames", TabBg);
            }
            else if (kind == "orbit3d")
            {
                DrawButton(spriteBatch, titleFont, "blend", new Rectangle(ax, actionsY, 150, ButtonHeight), "blend: " + GetStr("blendMode", "additive"), TabBg); ax += 160;
                DrawButton(spriteBatch, titleFont, "facing", new Rectangle(ax, actionsY, 150, ButtonHeight), "facing: " + GetStr("facing", "camera"), TabBg); ax += 160;
                DrawButton(spriteBatch, titleFont, "depth", new Rectangle(ax, actionsY, 150, ButtonHeight), "depthTest: " + (GetBool("depthTest", true) ? "on" : "off"), TabBg);
            }
            else if (kind == "particle")
            {
                DrawButton(spriteBatch, titleFont, "blend", new Rectangle(ax, actionsY, 150, ButtonHeight), "blend: " + GetStr("blendMode", "additive"), TabBg); ax += 160;
                DrawButton(spriteBatch, titleFont, "layer", new Rectangle(ax, actionsY, 140, ButtonHeight), "layer: " + GetStr("renderLayer", "entity"), TabBg);
            }

            int actions2Y = actionsY + FieldRowHeight + 8;
            DrawButton(spriteBatch, font, "play", new Rectangle(rightX, actions2Y, 80, ButtonHeight), "Play", ButtonBg);
            DrawButton(spriteBatch, font, "loop", new Rectangle(rightX + 88, actions2Y, 80, ButtonHeight), _loopPlay ? "Loop: ON" : "Loop: off", _loopPlay ? TabActiveBg : TabBg);
            DrawButton(spriteBatch, font, "apply", new Rectangle(rightX + 176, actions2Y, 80, ButtonHeight), "Apply", ButtonBg);
            DrawButton(spriteBatch, font, "save", new Rectangle(rightX + 264, actions2Y, 80, ButtonHeight), "Save", ButtonBg);
            DrawButton(spriteBatch, font, "revert", new Rectangle(rightX + 352, actions2Y, 80, ButtonHeight), "Revert", TabBg);
            DrawButton(spriteBatch, font, "clear", new Rectangle(rightX + 440, actions2Y, 80, ButtonHeight), "Clear FX", DangerBg);
            // Shown only when the selected modern name also appears among the legacy effects.
            if (_selected != null && _legacySet.Contains(_selected))
                DrawButton(spriteBatch, font, "playlegacy", new Rectangle(rightX + 528, actions2Y, 90, ButtonHeight), "Legacy", new Color(90, 70, 40, 255));

            // The dirty prefix stays until Apply, Save or Revert clears the dirty flag.
            string statusText = _dirty ? "* unsaved changes — " + _status : _status;
            titleFont.DrawText(spriteBatch, _selected + "  " + statusText,
                new System.Numerics.Vector2(rightX, actions2Y + ButtonHeight + 6), _dirty ? Color.Orange : TextDimColor);
        }

        private void DrawTab(SpriteBatch sb, DynamicSpriteFont font, Rectangle rect, string text, bool active)
        {
            DrawRect(sb, rect, active ? TabActiveBg : TabBg);
            Vector2 size = font.MeasureString(text);
            // Centres the label in the tab, dimmed when the tab is inactive.
            font.DrawText(sb, text, new System.Numerics.Vector2(rect.X + (rect.Width - size.X) / 2, rect.Y + (rect.Height - size.Y) / 2), active ? TextColor : TextDimColor);
        }

        private void DrawButton(SpriteBatch sb, DynamicSpriteFont font, string id, Rectangle rect, string text, Color bg)
        {
            // Registering here is what makes a button clickable in the next Update; an id drawn
            // twice in one frame keeps the last rectangle.
            _hitRects[id] = rect;
            bool hovered = _hoveredId == id;
            ProceduralUI.DrawButton(sb, _pixel, rect, new ThemePalette(), hovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            // Multiplying a colour by 0.25 scales all four channels including alpha, giving a
            // faint red wash over the themed button.
            if (bg == DangerBg) DrawRect(sb, rect, DangerBg * 0.25f);

            // UiIcons coverage where an action maps cleanly onto a standard icon.
            Vector2 size = font.MeasureString(text);
            UiIcon? icon = id switch
            {
                "play" or "playlegacy" => UiIcon.Skills,
                "apply" => UiIcon.Craft,
                "save" => UiIcon.Storage,
                "revert" => UiIcon.Compose,
                _ => null,
            };
            // The icon appears only when the text plus 30 pixels fits. Then 24 pixels are reserved
            // on the left and the text is centred in the remaining width.
            int iconW = icon.HasValue && size.X + 30 <= rect.Width ? FilterHeight : 0;
            if (iconW > 0)
                UiIcons.Draw(sb, icon.Value, new Rectangle(rect.X + 4, rect.Center.Y - 10, 20, 20));

            font.DrawText(sb, text, new System.Numerics.Vector2(rect.X + iconW + (rect.Width - iconW - size.X) / 2, rect.Y + (rect.Height - size.Y) / 2), TextColor);
        }

        private void DrawRect(SpriteBatch sb, Rectangle rect, Color color)
        {
            sb.Draw(_pixel, rect, color);
        }

        private void DrawBorder(SpriteBatch sb, Rectangle rect, Color color, int thickness = 1)
        {
            // Four strips of the given thickness, drawn inside the rectangle's edges.
            sb.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            sb.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            sb.Draw(_pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            sb.Draw(_pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        public void Dispose()
        {
            // Unregisters the same delegate that Initialize registered. The root texture comes
            // from the effect manager and is not disposed here.
            UIInputBlocker.UnregisterMouseOverCheck(IsMouseOver);
            DisposeLayerTexture();
            _pixel?.Dispose();
        }

        bool IUiSurface.UiVisible => IsVisible;
        Rectangle IUiSurface.UiBounds => _panelRect;
        /// <summary>
        /// An empty rectangle here, while the panel's own header strip handles dragging in Update.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => Rectangle.Empty;
        void IUiSurface.UiMove(Point d)
        {
            // Offsetting the cached rectangles keeps hit-testing right until the next Update
            // recomputes them from _customPos.
            _customPos = _panelRect.Location + d;
            _panelRect.Offset(d);
            _listRect.Offset(d);
            _filterRect.Offset(d);
            _modernTabRect.Offset(d);
            _legacyTabRect.Offset(d);
            _sheetRect.Offset(d);
            _closeRect.Offset(d);
        }
    }
}
