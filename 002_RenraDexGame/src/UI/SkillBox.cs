/*
 * A movable skill-tree window that lays out a class's skill branches on a half-ellipse fan, pages
 * through them three at a time, and turns mouse clicks, drags and right-clicks into skill
 * selection, use and hotbar drags. The tree definition comes from a background preparation object.
 * It is requested on open or load and swapped in only during an idle mouse frame.
 * RefreshSkillLists rebuilds the tabs and splits branches into slices, and LayoutNodes converts
 * the current page's slices into on-screen node circles. Update and Draw both re-run LayoutNodes,
 * so node bounds follow any window move. Layout geometry scales with the viewport set through
 * SetViewport.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Skills;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraDex.Game.UI
{
    public class SkillBox : IUiSurface
    {
        private readonly Core.Models.Skills.SkillManager _skillManager;
        private readonly ThemePalette _palette = new();
        private readonly List<NodeView> _nodes = new();
        private readonly List<BranchSlice> _slices = new();
        private readonly List<(string Id, string Name)> _tabs = new();

        /// <summary>
        /// Stays an empty definition until ApplyPreparedConfiguration takes a finished tree, so
        /// tabs show only "Learned" before that.
        /// </summary>
        private SkillTreeDefinition _definition = new();
        /// <summary>
        /// The default reader throws if it is ever used; ReloadConfiguration always passes its own
        /// reader and staleness check with each request, and load errors are logged while the
        /// previous tree stays in use.
        /// </summary>
        readonly SkillTreePreparation _configuration = new SkillTreePreparation(_ => throw new InvalidOperationException("Skill-tree requests require a captured content reader."), error => LogFile.Write($"[SkillTree] Retaining last valid tree: {error.Message}"));
        /// <summary>
        /// When set, the next applied tree chooses its own default class; a manual tab click clears
        /// it so the user's choice is kept.
        /// </summary>
        private bool _selectConfiguredDefault;
        private string? _contentRoot;
        /// <summary>
        /// "learned" is a pseudo-class id for the tab that lists the player's learned spells
        /// instead of a configured class.
        /// </summary>
        private string _classId = "learned";
        private SkillIconLoader? _skillIconLoader;
        /// <summary>
        /// Profession starts at -1, so the first SetPlayerContext call with any real profession
        /// differs and picks that profession's default class.
        /// </summary>
        private int _profession = -1, _playerLevel;
        private int _page;
        private bool _isVisible;
        private bool _suppressOpeningPress;
        volatile bool _skillsChanged;
        private Vector2 _position;
        private int BoxWidth = 1120, BoxHeight = 700;
        public const int MinimumTextSize = 14;
        private const int BodyTextSize = 15;
        private int _viewportWidth, _viewportHeight;
        private MouseState _previousMouseState;
        /// <summary>
        /// _inspected is the skill shown in the detail pane; _pressedSkill is the node under the
        /// pointer when the left button went down, kept until release or a page change.
        /// </summary>
        private ushort? _inspected, _pressedSkill;
        private string? _pressedControl;
        private Vector2 _pressStart;
        private bool _isDraggingSkill;
        private LearnedSpell? _draggedSpell;
        private Vector2 _draggedSkillPos;
        private Rectangle WindowBounds => new((int)_position.X, (int)_position.Y, BoxWidth, BoxHeight);
        /// <summary>
        /// At the full 1120-pixel width the detail pane is 272 wide; below 900 it shrinks to 224.
        /// </summary>
        private int DetailWidth => BoxWidth >= 900 ? 272 : 224;
        /// <summary>
        /// At 1120x700 this gives a tree area 1120-272-62 = 786 wide and 700-175 = 525 tall.
        /// </summary>
        private Rectangle TreeBounds => new(WindowBounds.X + 24, WindowBounds.Y + 104, BoxWidth - DetailWidth - 62, BoxHeight - 175);
        private Rectangle DetailBounds => new(WindowBounds.Right - DetailWidth - 18, WindowBounds.Y + 101, DetailWidth, BoxHeight - 124);
        private Rectangle CloseBounds => new(WindowBounds.Right - 42, WindowBounds.Y + BodyTextSize, 26, 26);
        private Rectangle PreviousBounds => new(TreeBounds.Left, WindowBounds.Bottom - 47, 38, 25);
        private Rectangle NextBounds => new(TreeBounds.Right - 38, WindowBounds.Bottom - 47, 38, 25);
        private Rectangle ActionBounds => new(DetailBounds.X + 12, DetailBounds.Bottom - 42, DetailBounds.Width - 24, 28);
        /// <summary>
        /// The fan's hub sits 40 pixels above the bottom centre of the tree area; node angles and
        /// radii are measured from here.
        /// </summary>
        private Vector2 Origin => new(TreeBounds.Center.X, TreeBounds.Bottom - 40);
        /// <summary>
        /// Three slices fit on a page, so this is the ceiling of Count/3 with a floor of one page:
        /// 7 slices give (7+2)/3 = 3 pages, and 0 slices still give 1.
        /// </summary>
        private int PageCount => Math.Max(1, (_slices.Count + 2) / 3);
        public event Action<LearnedSpell>? OnSkillSelected;
        public event Action<LearnedSpell>? OnSkillUsed;
        public bool IsDraggingSkill => _isDraggingSkill;
        public LearnedSpell? DraggedSpell => _draggedSpell;
        public Vector2 DragPosition => _draggedSkillPos;
        /// <summary>
        /// The setter re-lays the nodes because node bounds are absolute screen rectangles.
        /// </summary>
        public Vector2 Position { get => _position; set { _position = value; LayoutNodes(); } }
        public bool IsVisible
        {
            get => _isVisible;
            // Every change, hide or show, drops any drag and pending control press. Showing also
            // reloads the tree, resets to the profession's default class and page 0, and arms the
            // opening-press suppression so the click that opened the box does nothing inside it.
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                ClearDrag();
                _pressedControl = null;
                if (value)
                {
                    ReloadConfiguration();
                    _classId = _definition.DefaultClass(_profession);
                    _page = 0;
                    _inspected = null;
                    RefreshSkillLists();
                    _suppressOpeningPress = true;
                }
            }
        }

        /// <summary>
        /// The spell events only raise a flag; Update clears it and rebuilds the lists on its next
        /// visible frame.
        /// </summary>
        public SkillBox(SkillManager manager)
        {
            _skillManager = manager;
            manager.OnSpellLearned += _ => _skillsChanged = true;
            manager.OnSpellRemoved += _ => _skillsChanged = true;
            manager.OnSpellUpgraded += _ => _skillsChanged = true;
            RefreshSkillLists();
        }

        public void SetSkillIconLoader(SkillIconLoader loader)
        {
            if (ReferenceEquals(loader, _skillIconLoader))
                return;

            _skillIconLoader = loader;
        }

        /// <summary>
        /// Only a request is started here. _classId is picked from whichever definition is current
        /// now, and the new tree takes effect later in ApplyPreparedConfiguration.
        /// </summary>
        public void LoadConfiguration(string contentRoot)
        {
            _contentRoot = contentRoot;
            ReloadConfiguration();
            _classId = _definition.DefaultClass(_profession);
            RefreshSkillLists();
        }

        /// <summary>
        /// This does nothing until LoadConfiguration has supplied a content root. The request gets
        /// the known spell ids, a reader over a fresh catalog source, and a check that throws
        /// OperationCanceledException once that catalog is no longer current.
        /// </summary>
        private void ReloadConfiguration()
        {
            if (_contentRoot == null) return;
            _selectConfiguredDefault = true;
            var catalog = new MagicCatalogSource(_contentRoot);
            _configuration.Request("config/SkillTree.json", MagicTypeLoader.SpellsByID.Keys, catalog.ReadText, () => { if (!catalog.IsCurrent()) throw new OperationCanceledException("Skill-tree content provider changed."); });
        }

        internal void DisposePreparedConfiguration()
        {
            _configuration.Dispose();
        }

        /// <summary>
        /// Applies a finished tree if there is one and reports true once no request is still
        /// pending.
        /// </summary>
        internal bool TryCompleteInitialConfiguration()
        {
            ApplyPreparedConfiguration();
            return !_configuration.IsPending;
        }

        /// <summary>
        /// TryTake returns false while nothing new is ready, so calling this every idle frame is
        /// cheap; on success the default class is re-chosen only if a reload asked for it.
        /// </summary>
        private void ApplyPreparedConfiguration()
        {
            if (!_configuration.TryTake(out var definition)) return;
            _definition = definition;
            if (_selectConfiguredDefault) _classId = _definition.DefaultClass(_profession);
            _selectConfiguredDefault = false;
            RefreshSkillLists();
        }

        /// <summary>
        /// Level is always stored, but tab and page reset only on a real profession change.
        /// </summary>
        public void SetPlayerContext(int profession, int level)
        {
            _playerLevel = level;
            if (_profession == profession) return;
            _profession = profession;
            _classId = _definition.DefaultClass(profession);
            _page = 0;
            RefreshSkillLists();
        }

        /// <summary>
        /// Box size follows the viewport within 480–1120 by 390–700. For example, an 800x600
        /// viewport gives 768x500, which switches on the short-box layout (height under 560).
        /// Position is then clamped so the box stays on screen, with 80 pixels kept free below it.
        /// </summary>
        public void SetViewport(int width, int height)
        {
            if (width == _viewportWidth && height == _viewportHeight) return;
            _viewportWidth = width;
            _viewportHeight = height;
            BoxWidth = Math.Min(1120, Math.Max(480, width - 32));
            BoxHeight = Math.Min(700, Math.Max(390, height - 100));
            _position.X = Math.Clamp(_position.X, 0, Math.Max(0, width - BoxWidth));
            _position.Y = Math.Clamp(_position.Y, 0, Math.Max(0, height - BoxHeight - 80));
            RefreshSkillLists();
        }

        /// <summary>
        /// The viewport is set first so BoxWidth is current before centring; 90 pixels at the
        /// bottom are left out of the vertical centring.
        /// </summary>
        public void CenterOnScreen(int width, int height) { SetViewport(width, height); Position = new(Math.Max(0, (width - BoxWidth) / 2), Math.Max(0, (height - 90 - BoxHeight) / 2)); }

        public void Toggle() => IsVisible = !IsVisible;
        public bool CanAssignSkill(LearnedSpell? spell) => _definition.CanAssign(spell);
        public bool IsMouseOver(int x, int y) => IsVisible && WindowBounds.Contains(x, y);

        /// <summary>
        /// Tabs are the configured classes plus a trailing "Learned" tab; an unknown current class
        /// id falls back to "learned".
        /// </summary>
        public void RefreshSkillLists()
        {
            _tabs.Clear();
            _tabs.AddRange(_definition.Classes.Select(c => (c.Id, c.Name)));
            _tabs.Add(("learned", "Learned"));
            if (_tabs.All(t => t.Id != _classId)) _classId = "learned";

            _slices.Clear();
            var branches = _definition.Classes.FirstOrDefault(c => c.Id == _classId)?.Branches;
            // On the Learned tab, branches are built from learned spells sorted by name and
            // grouped by the kind recorded in the tree, else XP, Passive or Active from the spell
            // data. Spells missing from the tree get a stand-alone node.
            if (_classId == "learned")
            {
                branches = _skillManager.LearnedSpells.Values.OrderBy(s => s.Data.Name).GroupBy(s => _definition.Find(s.Data.ID)?.Kind ?? (s.Data.IsXpSkill ? "XP" : s.Data.IsPassive ? "Passive" : "Active"))
                    .Select(g => new SkillTreeBranch { Name = g.Key, Nodes = g.Select(s => _definition.Find(s.Data.ID) ?? new SkillTreeNode { SkillId = s.Data.ID, Kind = g.Key, RequirementNote = "Learned skill, including inherited and legacy arts." }).ToList() }).ToList();
            }
            // perBranch is the node count per slice, limited by the radial space and by the node
            // diameter plus label. At 1120x700 the radius is min(786*.47, 481*.94) = 369.4, and
            // 369.4*.67/58 = 4.27 gives 5. The diameter check gives 452.1*.67/74 = 4.09, also 5.
            // At 480x390 both checks give the minimum of 2.
            float perSlice = BoxHeight < 560 ? 0.59f : 0.67f;
            int perBranch = Math.Clamp((int)(Math.Min(TreeBounds.Width * 0.47f, (TreeBounds.Height - 44) * 0.94f) * perSlice / 58f) + 1, 2, 5);
            int fixedNodeDiameter = (BoxWidth < 900 ? 40 : 48) + MinimumTextSize + 12;
            perBranch = Math.Min(perBranch, Math.Clamp((int)((TreeBounds.Height - 44) * 0.94f * perSlice / fixedNodeDiameter) + 1, 2, 5));
            // Long branches are split into numbered slices: 7 nodes with perBranch 5 become "Name
            // · 1" with 5 nodes and "Name · 2" with 2.
            foreach (var branch in branches ?? new List<SkillTreeBranch>())
                for (int i = 0; i < branch.Nodes.Count; i += perBranch)
                    _slices.Add(new BranchSlice(branch.Name + (branch.Nodes.Count > perBranch ? $" · {i / perBranch + 1}" : ""), branch.Nodes.Skip(i).Take(perBranch).ToList()));
            // Clamping keeps the page valid when a rebuild leaves fewer slices.
            _page = Math.Clamp(_page, 0, PageCount - 1);
            LayoutNodes();
            // The inspected skill is replaced by the first node on the current page when none is
            // set or when a class tab no longer contains it. The Learned tab keeps any inspected
            // skill.
            if (_inspected == null || (_classId != "learned" && !_slices.Any(s => s.Nodes.Any(n => n.SkillId == _inspected)))) _inspected = _nodes.FirstOrDefault()?.Node.SkillId;
        }

        /// <summary>
        /// Up to 10 tabs use 5 columns; more are split across two rows, for example 13 tabs give 7
        /// columns. At full width each column is 1080/5 = 216 wide, and each tab is 4 pixels
        /// narrower.
        /// </summary>
        private Rectangle TabBounds(int index) { int columns = _tabs.Count > 10 ? (_tabs.Count + 1) / 2 : 5; int width = (BoxWidth - 40) / columns; return new(WindowBounds.X + 20 + index % columns * width, WindowBounds.Y + 49 + index / columns * 23, width - 4, 22); }

        /// <summary>
        /// Only the three slices of the current page are placed. Each slice gets one spoke angle,
        /// and its nodes sit along the spoke at fractions of the same ellipse that Draw uses for
        /// its guide arcs.
        /// </summary>
        private void LayoutNodes()
        {
            _nodes.Clear();
            var visible = _slices.Skip(_page * 3).Take(3).ToList();
            int nodeSize = BoxWidth < 900 ? 40 : 48;
            for (int branchIndex = 0; branchIndex < visible.Count; branchIndex++)
            {
                // Negative angles point up the screen: one slice goes straight up at -90°, two go
                // to -125° and -55°, and three go to -147°, -90° and -33°.
                float angle = MathHelper.ToRadians(visible.Count == 1 ? -90 : visible.Count == 2 ? -125 + 70 * branchIndex : -147 + 57 * branchIndex);
                var slice = visible[branchIndex];
                for (int nodeIndex = 0; nodeIndex < slice.Nodes.Count; nodeIndex++)
                {
                    // A lone node sits at 66% of the radius. Otherwise nodes are spread from 26%
                    // to 93% (29% to 88% on a short box), so with 5 nodes index 2 sits at
                    // .26+.67*2/4 = .595.
                    float tier = slice.Nodes.Count == 1 ? .66f : BoxHeight < 560 ? .29f + .59f * nodeIndex / (slice.Nodes.Count - 1) : .26f + .67f * nodeIndex / (slice.Nodes.Count - 1);
                    var point = Origin + new Vector2(MathF.Cos(angle) * TreeBounds.Width * .47f * tier, MathF.Sin(angle) * (TreeBounds.Height - 44) * .94f * tier);
                    _nodes.Add(new NodeView(slice.Nodes[nodeIndex], new((int)point.X - nodeSize / 2, (int)point.Y - nodeSize / 2, nodeSize, nodeSize), branchIndex));
                }
            }
        }

        /// <summary>
        /// A hit counts within the node's circle plus 4 pixels; the first match in layout order
        /// wins.
        /// </summary>
        private NodeView? HitNode(Point point) => _nodes.FirstOrDefault(n => Vector2.DistanceSquared(n.Bounds.Center.ToVector2(), point.ToVector2()) <= MathF.Pow(n.Bounds.Width / 2f + 4, 2));
        /// <summary>
        /// The order of checks sets priority where areas overlap. The returned keys are the strings
        /// ActivateControl understands, and tab keys carry the class id after "tab:".
        /// </summary>
        private string? HitControl(Point point)
        {
            if (CloseBounds.Contains(point)) return "close";
            for (int i = 0; i < _tabs.Count; i++) if (TabBounds(i).Contains(point)) return "tab:" + _tabs[i].Id;
            if (PreviousBounds.Contains(point)) return "prev";
            if (NextBounds.Contains(point)) return "next";
            if (ActionBounds.Contains(point)) return "action";
            return null;
        }

        /// <summary>
        /// An idle frame, meaning no press or drag pending, no button down now or last frame and no
        /// wheel change, is the only time a prepared tree is swapped in, so nodes never change
        /// under an active gesture. This check runs even while the box is hidden.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouse)
        {
            if (!_isDraggingSkill && _pressedSkill == null && _pressedControl == null && mouse.LeftButton == ButtonState.Released && mouse.RightButton == ButtonState.Released && _previousMouseState.LeftButton == ButtonState.Released && _previousMouseState.RightButton == ButtonState.Released && mouse.ScrollWheelValue == _previousMouseState.ScrollWheelValue) ApplyPreparedConfiguration();
            // Tracking the mouse while hidden stops a button held from before opening from reading
            // as a fresh press.
            if (!IsVisible) { _previousMouseState = mouse; return; }
            if (_skillsChanged) { _skillsChanged = false; RefreshSkillLists(); }
            // Input is swallowed until both buttons have been released once after opening.
            if (_suppressOpeningPress)
            {
                _previousMouseState = mouse;
                if (mouse.LeftButton == ButtonState.Released && mouse.RightButton == ButtonState.Released)
                    _suppressOpeningPress = false;
                return;
            }
            // Re-laid every frame because UiMove shifts the position without going through the
            // Position setter.
            LayoutNodes();
            bool pressed = mouse.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
            bool released = mouse.LeftButton == ButtonState.Released && _previousMouseState.LeftButton == ButtonState.Pressed;
            var node = HitNode(mouse.Position);
            // A press on a control claims it and never also arms a node.
            if (pressed) { _pressedControl = HitControl(mouse.Position); _pressedSkill = _pressedControl == null ? node?.Node.SkillId : null; _pressStart = mouse.Position.ToVector2(); }
            // A drag starts only after the held pointer moves more than 6 pixels (36 squared), and
            // only for a spell the definition allows to be assigned.
            if (_pressedSkill is ushort skillId && mouse.LeftButton == ButtonState.Pressed && Vector2.DistanceSquared(_pressStart, mouse.Position.ToVector2()) > 36f)
            {
                var spell = _skillManager.GetSpell(skillId);
                if (_definition.CanAssign(spell)) { _isDraggingSkill = true; _draggedSpell = spell; _inspected = skillId; }
            }
            if (_isDraggingSkill) _draggedSkillPos = mouse.Position.ToVector2();
            // A release counts as a click only when it lands on the same control or node as the
            // press. A release that ends a drag is not handled here; the drag stays active until
            // ClearDrag or CancelPointerInput.
            if (released && !_isDraggingSkill)
            {
                if (_pressedControl != null && _pressedControl == HitControl(mouse.Position)) ActivateControl(_pressedControl);
                else if (_pressedSkill is ushort pressedId && pressedId == node?.Node.SkillId) { _inspected = pressedId; Select(pressedId, false); }
                _pressedControl = null; _pressedSkill = null;
            }
            // A right-click uses the skill under the pointer instead of toggling its selection.
            if (mouse.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released && node != null) { _inspected = node.Node.SkillId; Select(node.Node.SkillId, true); }
            int wheel = mouse.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
            // Wheel up goes to the previous page and wheel down to the next, only over the tree
            // and not while dragging.
            if (!_isDraggingSkill && TreeBounds.Contains(mouse.Position) && wheel != 0) ChangePage(wheel > 0 ? -1 : 1);
            _previousMouseState = mouse;
        }

        /// <summary>
        /// Nothing happens unless the spell can be assigned. "use" selects the spell and raises
        /// OnSkillUsed; otherwise selection is toggled and OnSkillSelected is raised.
        /// </summary>
        private void Select(ushort id, bool use)
        {
            var spell = _skillManager.GetSpell(id);
            if (!CanAssignSkill(spell)) return;
            if (use) { _skillManager.SelectSpell(id); OnSkillUsed?.Invoke(spell!); }
            else { _skillManager.ToggleSpellSelection(id); OnSkillSelected?.Invoke(spell!); }
        }

        private void ActivateControl(string control)
        {
            if (control == "close") IsVisible = false;
            else if (control == "prev") ChangePage(-1);
            else if (control == "next") ChangePage(1);
            else if (control == "action" && _inspected is ushort id) Select(id, false);
            else if (control.StartsWith("tab:")) { _selectConfiguredDefault = false; _classId = control[4..]; _page = 0; _inspected = null; RefreshSkillLists(); }
        }
        /// <summary>
        /// The armed node is dropped so a release after paging cannot select whatever node now sits
        /// under the pointer.
        /// </summary>
        private void ChangePage(int delta) { _page = Math.Clamp(_page + delta, 0, PageCount - 1); _pressedSkill = null; LayoutNodes(); }
        public void ClearDrag()
        {
            _isDraggingSkill = false;
            _draggedSpell = null;
            _pressedSkill = null;
        }

        /// <summary>
        /// Setting the previous state to the current one means the next Update sees no press or
        /// release edges from this mouse state.
        /// </summary>
        public void CancelPointerInput(MouseState mouse)
        {
            ClearDrag();
            _pressedControl = null;
            _previousMouseState = mouse;
        }

        public void Draw(SpriteBatch sb, Texture2D pixel, FontSystem fonts, FontSystem? titleFonts = null)
        {
            if (!IsVisible) return;
            // Laid out again here because the window may have moved since Update.
            LayoutNodes();
            FontSystem titles = titleFonts ?? Game1.Instance?.CinzelFontSystem ?? fonts;
            var window = WindowBounds;
            ProceduralUI.DrawPanel(sb, pixel, window, _palette);
            var header = new Rectangle(window.Center.X - 160, WindowBounds.Y + 6, 320, 36);
            ProceduralUI.DrawCartouche(sb, pixel, header, _palette, "SKILL ATLAS", titles, icon: UiIcon.Skills);
            Button(sb, pixel, fonts, CloseBounds, "X", false, MinimumTextSize);
            for (int i = 0; i < _tabs.Count; i++) Button(sb, pixel, fonts, TabBounds(i), _tabs[i].Name, _tabs[i].Id == _classId, MinimumTextSize);

            var selectedClass = _definition.Classes.FirstOrDefault(c => c.Id == _classId);
            sb.Draw(pixel, DetailBounds, new Color(10, 13, 11) * .9f);
            Line(sb, pixel, new(DetailBounds.X - 8, DetailBounds.Y), new(DetailBounds.X - 8, DetailBounds.Bottom), Bronze * .7f);
            // Five guide arcs at fifths of the node ellipse span -161° to -19°, and three spokes
            // follow the three-slice angles whatever the page holds.
            for (int i = 1; i <= 5; i++) Arc(sb, pixel, Origin, TreeBounds.Width * .47f * i / 5f, (TreeBounds.Height - 44) * .94f * i / 5f, -161, -19, Bronze * .23f);
            for (int bare = 0; bare < 3; bare++)
            {
                float bareAngle = MathHelper.ToRadians(-147 + bare * 57);
                Line(sb, pixel, Origin, Origin + new Vector2(MathF.Cos(bareAngle) * TreeBounds.Width * .47f, MathF.Sin(bareAngle) * (TreeBounds.Height - 44) * .94f), Bronze * .25f);
            }
            foreach (var node in _nodes)
            {
                // Links are drawn only to parents on the current page; they turn gold and 2 pixels
                // thick when both skills are learned. Nodes with no parents link to the hub.
                foreach (var parent in node.Node.Parents)
                {
                    var parentNode = _nodes.FirstOrDefault(n => n.Node.SkillId == parent);
                    if (parentNode == null) continue;
                    bool unlocked = _skillManager.GetSpell(parent) != null && _skillManager.GetSpell(node.Node.SkillId) != null;
                    Line(sb, pixel, parentNode.Bounds.Center.ToVector2(), node.Bounds.Center.ToVector2(), unlocked ? Gold * .75f : Bronze * .55f, unlocked ? 2 : 1);
                }
                if (node.Node.Parents.Count == 0) Line(sb, pixel, Origin, node.Bounds.Center.ToVector2(), Bronze * .5f);
            }
            foreach (var node in _nodes)
            {
                bool learned = _skillManager.GetSpell(node.Node.SkillId) != null;
                bool selected = node.Node.SkillId == _skillManager.SelectedSpell?.Data.ID;
                bool inspected = node.Node.SkillId == _inspected;
                // Hover uses the mouse state that Update stored last frame.
                bool hovered = node.Node.SkillId == HitNode(_previousMouseState.Position)?.Node.SkillId;
                var center = node.Bounds.Center.ToVector2();
                float radius = node.Bounds.Width / 2f;
                Arc(sb, pixel, center + Vector2.One, radius + 4, radius + 4, 0, 360, Color.Black * .8f, 5);
                DrawIcon(sb, node.Node.SkillId, node.Bounds, learned ? Color.White : new Color(128, 135, 130));
                Arc(sb, pixel, center, radius + 2, radius + 2, 0, 360, hovered || inspected || selected ? Gold : learned ? Bronze * 1.35f : Bronze, inspected ? 3 : 2);
                if (selected) Arc(sb, pixel, center, radius + 6, radius + 6, 0, 360, Cream * .8f);
                // The label under a node is XP, P for passive, the guide level, or ART when no
                // level is set.
                string tier = node.Node.Kind == "XP" ? "XP" : node.Node.Kind == "Passive" ? "P" : node.Node.GuideLevel != null ? "Lv " + node.Node.GuideLevel : "ART";
                CenterText(sb, fonts, tier, new Rectangle(node.Bounds.X - MinimumTextSize, node.Bounds.Bottom + 4, node.Bounds.Width + 28, MinimumTextSize + 4), MinimumTextSize, learned ? Gold : Muted);
                if (!learned) UiIcons.Draw(sb, UiIcon.Locked, new Rectangle(node.Bounds.Right - 11, node.Bounds.Bottom - 12, 17, 17));
            }
            if (selectedClass?.IconSkillId is > 0) { DrawIcon(sb, selectedClass.IconSkillId, new((int)Origin.X - 17, (int)Origin.Y - 17, 34, 34), Color.White); Arc(sb, pixel, Origin, 20, 20, 0, 360, Gold, 2); Arc(sb, pixel, Origin, 24, 24, 0, 360, Bronze * .65f); }
            CenterText(sb, titles, selectedClass?.Name.ToUpperInvariant() ?? "LEARNED ARTS", new Rectangle(TreeBounds.X, TreeBounds.Bottom - 21, TreeBounds.Width, 26), 21, Cream);
            CenterText(sb, fonts, selectedClass?.Subtitle ?? "All learned skills, including inherited arts", new Rectangle(TreeBounds.X, TreeBounds.Bottom + 7, TreeBounds.Width, 20), 11, Muted);
            var visible = _slices.Skip(_page * 3).Take(3).ToArray();
            // Slice names share the top of the tree area in equal columns, one per visible slice.
            for (int i = 0; i < visible.Length; i++) CenterText(sb, fonts, visible[i].Name, new(TreeBounds.X + i * TreeBounds.Width / visible.Length, TreeBounds.Y + 2, TreeBounds.Width / visible.Length, 22), MinimumTextSize, Gold);
            if (_nodes.Count == 0) CenterText(sb, fonts, "No learned skills yet", new Rectangle(TreeBounds.X, TreeBounds.Center.Y - 12, TreeBounds.Width, 26), 16, Muted);
            Button(sb, pixel, fonts, PreviousBounds, "<", false, MinimumTextSize, _page > 0);
            Button(sb, pixel, fonts, NextBounds, ">", false, MinimumTextSize, _page + 1 < PageCount);
            CenterText(sb, fonts, $"BRANCHES  {_page + 1} / {PageCount}   ·   Scroll", new Rectangle(TreeBounds.X + 40, PreviousBounds.Y, TreeBounds.Width - 80, 25), MinimumTextSize, Muted);
            DrawDetails(sb, pixel, fonts, titles);
            // The hover name card fits the text plus 24 pixels, no wider than the tree. It is
            // centred on the node but kept inside the tree horizontally and sits 32 pixels above
            // the node, never higher than 26 below the tree top.
            if (!_isDraggingSkill) { var hovered = HitNode(_previousMouseState.Position); if (hovered != null && MagicTypeLoader.SpellsByID.TryGetValue(hovered.Node.SkillId, out var levels)) { string name = levels[0].Name; int cardWidth = Math.Min(TreeBounds.Width, (int)fonts.GetFont(BodyTextSize).MeasureString(name).X + 24); int left = Math.Clamp(hovered.Bounds.Center.X - cardWidth / 2, TreeBounds.Left, TreeBounds.Right - cardWidth); var cardBounds = new Rectangle(left, Math.Max(TreeBounds.Top + 26, hovered.Bounds.Y - 32), cardWidth, 25); Button(sb, pixel, fonts, cardBounds, name, true, BodyTextSize, true); } }
        }

        /// <summary>
        /// The detail pane is filled top to bottom by advancing top. Lower sections are budgeted
        /// against requirementLimit so they never run into the action note and button.
        /// </summary>
        private void DrawDetails(SpriteBatch sb, Texture2D pixel, FontSystem fonts, FontSystem titles)
        {
            var bounds = DetailBounds;
            int left = bounds.X + BodyTextSize;
            int top = bounds.Y + BodyTextSize;
            int width = bounds.Width - 30;
            var learned = _inspected == null ? null : _skillManager.GetSpell(_inspected.Value);
            // Select preferred learned variant; otherwise use a true catalog default.
            var data = learned?.Data ?? (_inspected != null && MagicTypeLoader.SpellsByID.TryGetValue(_inspected.Value, out var levels)
                ? levels.OrderBy(s => s.Level).FirstOrDefault()
                : null);
            if (data == null) { Wrap(sb, fonts, "Select a skill to inspect its art and progression.", left, top + 32, width, MinimumTextSize, Muted, 5); return; }
            // Skills not in the tree get a synthesized node. A node from the currently selected
            // class takes priority over the general lookup.
            var node = _definition.Find(data.ID) ?? new SkillTreeNode { SkillId = data.ID, Kind = data.IsXpSkill ? "XP" : data.IsPassive ? "Passive" : "Active" };
            var treeNode = _definition.Classes.FirstOrDefault(c => c.Id == _classId)?.Branches.SelectMany(b => b.Nodes).FirstOrDefault(n => n.SkillId == data.ID) ?? node;
            int iconSize = BoxHeight < 560 ? 52 : 82;
            var iconBounds = new Rectangle(bounds.Center.X - iconSize / 2, top + BodyTextSize - 13, iconSize, iconSize);
            DrawIcon(sb, data.ID, iconBounds, Color.White);
            Arc(sb, pixel, iconBounds.Center.ToVector2(), iconSize / 2f + BodyTextSize - 12, iconSize / 2f + BodyTextSize - 12, 0, 360, Gold, 2);
            top += iconSize + 13;
            CenterText(sb, titles, data.Name.Replace('-', ' '), new Rectangle(left, top, width, 27), 20, Cream);
            top += 29;
            CenterText(sb, fonts, $"{(data.IsXpSkill ? "XP" : treeNode.Kind).ToUpperInvariant()}  ·  {(learned != null ? "LEARNED" : "NOT LEARNED")}", new Rectangle(left, top, width, 20), 11, learned != null ? Gold : Muted);
            top += 29;
            Line(sb, pixel, new(left, top), new(left + width, top), Bronze);
            top += 11;
            // A lifted comparison with a null guide level is false, so a missing level shows in
            // cream.
            Text(sb, fonts, $"Guide level  {(treeNode.GuideLevel is int level ? $"{level}" : "—")}", left, top, 13, treeNode.GuideLevel > _playerLevel ? Muted : Cream);
            top += 23;
            Text(sb, fonts, "Potency tier", left, top, 12, Muted);
            // Five pips are drawn, and the first PowerRank of them are gold.
            for (int i = 0; i < 5; i++) sb.Draw(pixel, new Rectangle(left + width - 70 + MinimumTextSize * i, top + 4, 10, 7), i < treeNode.PowerRank ? Gold : Bronze * .35f);
            top += 25;
            string description = string.IsNullOrWhiteSpace(data.Description) ? data.ShortDescription : data.Description;
            int requirementLimit = ActionBounds.Y - (BoxHeight < 560 ? 28 : 66);
            bool showCombatStats = learned != null && BoxHeight >= 560;
            // Description lines are rationed to the space left, with 58 pixels held for combat
            // stats when they will be shown, 19 pixels per line, and at most 4 lines (3 on a short
            // box).
            int maxDescriptionLines = Math.Clamp((requirementLimit - top - (showCombatStats ? 58 : 0) - 10) / (BodyTextSize + 4), 0, BoxHeight < 560 ? 3 : 4);
            top += Wrap(sb, fonts, description.Replace('~', ' '), left, top, width, BodyTextSize, Cream, maxDescriptionLines) + 10;
            if (BoxHeight >= 560)
            {
                // Combat stats appear only when their 48 pixels still fit above the limit.
                if (learned != null && top + 48 <= requirementLimit)
                {
                    Text(sb, fonts, $"Skill rank  {data.Level}    ·    Mana  {data.ManaCost}", left, top, MinimumTextSize, Muted);
                    top += 23;
                    Text(sb, fonts, $"Stamina  {data.StaminaCost}    ·    Range  {data.Range}", left, top, MinimumTextSize, Muted);
                    top += 25;
                }
                // Requirement text gets up to 3 lines and guide links up to 2, each from whatever
                // space remains; Wrap returns the height it used.
                int requirementMaximum = Math.Clamp((requirementLimit - top - 9) / (MinimumTextSize + 4), 0, 3);
                top += Wrap(sb, fonts, treeNode.RequirementNote, left, top, width, MinimumTextSize, Muted, requirementMaximum) + 9;
                int optionalMaximumLines = Math.Clamp((requirementLimit - top) / (MinimumTextSize + 4), 0, 2);
                if (treeNode.Parents.Count > 0 && optionalMaximumLines > 0)
                {
                    var parents = treeNode.Parents.Select(parent => MagicTypeLoader.SpellsByID.TryGetValue(parent, out var levels) ? levels[0].Name : parent.ToString());
                    Wrap(sb, fonts, $"Guide links: {string.Join(", ", parents)}", left, top, width, MinimumTextSize, Gold * .85f, optionalMaximumLines);
                }
            }

            bool canAssign = _definition.CanAssign(learned);
            if (BoxHeight >= 560)
                Wrap(sb, fonts, "Guide links and tiers are not unlock requirements or combat values.", left, requirementLimit, width, 11, Muted, 2);
            string note = data.IsXpSkill || treeNode.Kind == "XP" ? "Use the XP star" : treeNode.Kind == "Passive" ? "Automatic with equipment" : learned != null ? "Drag to hotbar · Right-click" : "Learn from trainers / books";
            CenterText(sb, fonts, note, new Rectangle(left, ActionBounds.Y - 24, width, 20), 10, Muted);
            // A skill that cannot be assigned gets a disabled learned or not-learned label.
            // Otherwise the button offers to deselect the currently selected spell or to select
            // this one.
            string actionLabel = !canAssign ? learned != null ? "LEARNED" : "NOT LEARNED" : _skillManager.SelectedSpell?.Data.ID == data.ID ? "DESELECT SKILL" : "SELECT SKILL";
            Button(sb, pixel, fonts, ActionBounds, actionLabel, canAssign, 12, canAssign);
        }

        /// <summary>
        /// Nothing is drawn without a loader, without an icon, or for a disposed texture.
        /// </summary>
        private void DrawIcon(SpriteBatch sb, ushort id, Rectangle bounds, Color color)
        {
            if (_skillIconLoader?.GetRoundedIcon(id) is Texture2D icon && !icon.IsDisposed)
                sb.Draw(icon, bounds, color);
        }
        private static readonly Color Gold = new(220, 166, 80), Cream = new(242, 232, 209), Muted = new(168, 164, 145), Bronze = new(111, 89, 55);
        private sealed record BranchSlice(string Name, List<SkillTreeNode> Nodes);
        private sealed record NodeView(SkillTreeNode Node, Rectangle Bounds, int Branch);

        /// <summary>
        /// Stretches the single-pixel texture along the segment; the (0, .5) origin centres the
        /// thickness on the line.
        /// </summary>
        private static void Line(SpriteBatch sb, Texture2D pixel, Vector2 a, Vector2 b, Color color, int thickness = 1)
        { var d = b - a; sb.Draw(pixel, a, null, color, MathF.Atan2(d.Y, d.X), new(0, .5f), new Vector2(d.Length(), thickness), SpriteEffects.None, 0); }
        /// <summary>
        /// The arc is approximated by one straight segment per 4 degrees with at least 12 segments,
        /// so a full circle uses 90 and the guide arcs use 35.
        /// </summary>
        private static void Arc(SpriteBatch sb, Texture2D pixel, Vector2 center, float rx, float ry, float start, float end, Color color, int thickness = 1)
        {
            Vector2 PointAt(float a) => center + new Vector2(MathF.Cos(MathHelper.ToRadians(a)) * rx, MathF.Sin(MathHelper.ToRadians(a)) * ry);
            int steps = Math.Max(12, (int)((end - start) / 4));
            var previous = PointAt(start);
            for (int i = 1; i <= steps; i++) { var next = PointAt(MathHelper.Lerp(start, end, i / (float)steps)); Line(sb, pixel, previous, next, color, thickness); previous = next; }
        }
        /// <summary>
        /// Sizes below MinimumTextSize are raised to it, so requested sizes such as 10 to 13 render
        /// at 14.
        /// </summary>
        private static void Text(SpriteBatch sb, FontSystem fonts, string text, int x, int y, int size, Color color)
            => fonts.GetFont(Math.Max(MinimumTextSize, size)).DrawText(sb, text, new Vector2(x, y), color);
        /// <summary>
        /// The font is shrunk first, down to the minimum size, and then the text is trimmed. Each
        /// trim pass removes two characters and adds an ellipsis, so the text gets one character
        /// shorter per pass.
        /// </summary>
        private static void CenterText(SpriteBatch sb, FontSystem fonts, string text, Rectangle bounds, int size, Color color)
        {
            size = Math.Max(MinimumTextSize, size);
            while (size > MinimumTextSize && fonts.GetFont(size).MeasureString(text).X > bounds.Width) size--;
            var font = fonts.GetFont(size);
            while (text.Length > 1 && font.MeasureString(text).X > bounds.Width) text = text[..^2] + "…";
            var size2 = font.MeasureString(text); font.DrawText(sb, text, new Vector2(MathF.Round(bounds.Center.X - size2.X / 2), MathF.Round(bounds.Center.Y - size2.Y / 2)), color);
        }
        /// <summary>
        /// Greedy word wrap with line breaks treated as spaces. A word wider than the box stays on
        /// its own line and is trimmed when drawn, and the last allowed line gets an ellipsis if
        /// text was cut off. It returns the drawn height of lines times (size+4).
        /// </summary>
        private static int Wrap(SpriteBatch sb, FontSystem fonts, string text, int x, int y, int width, int size, Color color, int maxLines)
        {
            size = Math.Max(MinimumTextSize, size);
            var font = fonts.GetFont(size); var lines = new List<string>(); string current = "";
            foreach (var word in text.Replace('\n', ' ').Replace('\r', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries))
            { if (current.Length > 0 && font.MeasureString(current + " " + word).X > width) { lines.Add(current); current = ""; } current += (current.Length == 0 ? "" : " ") + word; }
            if (current.Length > 0) lines.Add(current);
            for (int i = 0; i < Math.Min(maxLines, lines.Count); i++) { string line = lines[i] + (i == maxLines - 1 && lines.Count > maxLines ? "…" : ""); while (line.Length > 1 && font.MeasureString(line).X > width) line = line[..^2] + "…"; Text(sb, fonts, line, x, y + i * (size + 4), size, color); }
            return Math.Min(maxLines, lines.Count) * (size + 4);
        }
        private static void Button(SpriteBatch sb, Texture2D pixel, FontSystem fonts, Rectangle bounds, string label, bool active, int size = 14, bool enabled = true)
        {
            sb.Draw(pixel, bounds, active ? new Color(62, 48, 29) : new Color(18, 21, 18)); Line(sb, pixel, new(bounds.Left, bounds.Bottom), new(bounds.Right, bounds.Bottom), active ? Gold : Bronze * .45f);
            CenterText(sb, fonts, label, bounds, size, enabled ? active ? Gold : Cream : Muted * .55f);
        }

        // ---- IUiSurface ----
        bool IUiSurface.UiVisible => IsVisible;
        Rectangle IUiSurface.UiBounds => WindowBounds;
        /// <summary>
        /// The drag handle is the 44-pixel header strip, ending about 52 pixels before the right
        /// edge so it stays clear of the close button.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new(WindowBounds.X + 8, WindowBounds.Y, Math.Max(0, BoxWidth - 60), 44);
        /// <summary>
        /// Moves go straight to the field with no clamping and no relayout; Update and Draw lay the
        /// nodes out again.
        /// </summary>
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    }
}
