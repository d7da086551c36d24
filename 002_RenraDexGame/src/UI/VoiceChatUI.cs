/*
 * Draws and handles input for a voice chat widget anchored left of the minimap. Collapsed, it is a
 * small mic bubble with a five-bar level meter. Expanded, it is a panel with status, a ten-bar
 * meter, a hotkey hint, a microphone picker and a list of speaking players. Draw lays out the hit
 * rectangles each frame, and Update reads them on the next frame, so clicks are tested against
 * positions from the previous Draw. The icon gesture expands the widget, the close button
 * collapses it, and the mic button opens a microphone dropdown; through IUiSurface it reports its
 * bounds and drag strip and moves by a pixel delta.
 */
using System;
using System.Collections.Generic;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Models;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Audio;
using VoiceMode = RenraDex.Game.Audio.VoiceChatMode;

namespace RenraDex.Game.UI;

public class VoiceChatUI : IUiSurface {
	/// <summary>
	/// Accumulated drag offset, added to the computed anchor in every Draw so the widget keeps its
	/// moved position.
	/// </summary>
	private Point _uiOffset;
	private readonly VoiceChatManager _voiceChat;
	private readonly WorldState _worldState;
	private const int Pad = 6;
	private const int DotSize = 10;
	private const int LineH = 20;
	private const int PanelWidth = 170;
	private const int DropdownItemH = 22;
	private const int DropdownWidth = 220;
	private const int FontSize = 14;
	private const int SmallFontSize = 12;
	private const int VuBarCount = 10;
	private const int VuBarWidth = 8;
	private const int VuBarHeight = 12;
	private const int VuBarGap = 2;
	private const int IconSize = 26;
	private const int IconPad = 4;
	private const int CloseBtnSize = 16;
	private const int MinimapDisplaySize = 150;
	private const int MinimapPadding = 10;
	private const int Gap = 6;
	/// <summary>
	/// False shows the icon bubble; true shows the full panel.
	/// </summary>
	private bool _expanded;
	private UiClickGesture _iconGesture;
	private Rectangle _uiPanelBounds;
	private bool _dropdownOpen;
	private Rectangle _micButtonRect;
	private Rectangle _dropdownRect;
	private Rectangle _iconRect;
	private Rectangle _closeBtnRect;
	private MouseState _prevMouse;
	/// <summary>
	/// Smoothed microphone level that drives both meters; 0 lights no bar and 1 lights all of them.
	/// </summary>
	private float _vuLevel;
	/// <summary>
	/// Smoothed glow amount that blends the bubble's background and border toward the accent
	/// colour.
	/// </summary>
	private float _iconPulse;
	/// <summary>
	/// Microphone list captured when the dropdown opens; hover and selection index into this
	/// snapshot, not into a fresh query.
	/// </summary>
	private List<(int Device, string Name)> _micList = new List<(int Device, string Name)>();
	/// <summary>
	/// -1 means no dropdown entry is under the cursor.
	/// </summary>
	private int _hoveredDropdownIndex = -1;

	bool IUiSurface.UiVisible => this._voiceChat.IsEnabled;

	/// <summary>
	/// Collapsed, only the bubble counts; expanded, the panel counts, widened to include the
	/// dropdown hanging below it while that is open.
	/// </summary>
	Rectangle IUiSurface.UiBounds {
		get {
			if (!this._expanded) {
				return this._iconRect;
			}
			if (!this._dropdownOpen) {
				return this._uiPanelBounds;
			}
			return Rectangle.Union(this._uiPanelBounds, this._dropdownRect);
		}
	}

	/// <summary>
	/// Expanded, only a 16-pixel strip along the panel's top edge can be dragged.
	/// </summary>
	Rectangle IUiSurface.UiDragBounds {
		get {
			if (!this._expanded) {
				return this._iconRect;
			}

			// The close button starts 152 pixels into the 170-pixel panel, so a 142-pixel strip
			// ends 10 pixels before it and a press on X is not taken as a drag.
			int width = 142;
			return new Rectangle(this._uiPanelBounds.X, this._uiPanelBounds.Y, width, 16);
		}
	}

	/// <summary>
	/// Shifts the offset and every cached rectangle together, so hit tests before the next Draw
	/// already match the moved widget; the dropdown rectangle is only rebuilt when it opens, so
	/// only this offset carries it along.
	/// </summary>
	void IUiSurface.UiMove(Point d) {
		this._uiOffset += d;
		this._uiPanelBounds.Offset((int) d.X, (int) d.Y);
		this._iconRect.Offset((int) d.X, (int) d.Y);
		this._micButtonRect.Offset(d);
		this._dropdownRect.Offset(d);
		this._closeBtnRect.Offset((int) d.X, (int) d.Y);
	}

	/// <summary>
	/// Reset at the start of each Update and set when this widget handled the click in that frame.
	/// </summary>
	public bool ConsumedClick { get; private set; }

	public VoiceChatUI(VoiceChatManager voiceChat, WorldState worldState) {
		this._voiceChat = voiceChat;
		this._worldState = worldState;
	}

	/// <summary>
	/// Runs one frame of input: smooths the meters, handles at most one click against the
	/// rectangles from the previous Draw, then saves the mouse state for edge detection and hover
	/// drawing.
	/// </summary>
	public void Update(MouseState mouseState) {
		this.ConsumedClick = false;
		if (!this._voiceChat.IsEnabled) {
			return;
		}
		VoiceChatUI voiceChat = this;
		// Exponential smoothing closes 30% of the gap each frame, so from 0 toward a level of 1
		// the meter reads 0.3, then 0.51, then 0.657.
		float vuLevel = voiceChat._vuLevel;
		float level = _voiceChat.MicLevel;
		voiceChat._vuLevel = vuLevel + (level - vuLevel) * 0.300f;
		// While transmitting, the glow aims for at least 0.4 even at low input; otherwise it
		// follows half the level, moving 35% of the way each frame.
		float pulseTarget = this._voiceChat.IsTransmitting ? Math.Max(this._voiceChat.MicLevel, 0.400f) : (this._voiceChat.MicLevel * 0.500f);
		this._iconPulse += (pulseTarget - this._iconPulse) * 0.350f;

		Point mousePoint = new Point(mouseState.X, mouseState.Y);
		// A click is only the frame where the left button goes from released to pressed, so
		// holding the button fires once.
		bool clicked = mouseState.LeftButton == ButtonState.Pressed && this._prevMouse.LeftButton == ButtonState.Released;

		// The gesture also sees presses while the panel is open (its icon rect is then empty), so
		// the press on the panel's X does not arm the icon that reappears under it.
		bool iconClicked = this._iconGesture.Update(mouseState, this._iconRect);
		// Collapsed, the icon is the only target, and the method returns after saving the mouse
		// state.
		if (!this._expanded) {
			if (iconClicked) {
				this._expanded = true;
				this._dropdownOpen = false;
				this.ConsumedClick = true;
			}
			this._prevMouse = mouseState;
			return;
		}

		// The close button is checked before the dropdown, so X collapses the panel even while the
		// dropdown is open.
		if (clicked && this._closeBtnRect.Contains(mousePoint)) {
			this._expanded = false;
			this._dropdownOpen = false;
			this.ConsumedClick = true;
			this._prevMouse = mouseState;
			return;
		}

		// While the dropdown is open, any click is consumed: it picks the hovered entry if there
		// is one and always closes the list, so a click elsewhere just dismisses it.
		if (this._dropdownOpen) {
			if (this._dropdownRect.Contains(mousePoint)) {
				// Entries start 6 pixels below the dropdown top and are 22 pixels tall, as in
				// DrawMicDropdown; a cursor 30 pixels below the top gives 24 / 22 = entry 1.
				int offsetY = mouseState.Y - (this._dropdownRect.Y + 6);
				this._hoveredDropdownIndex = offsetY / 22;
				if (this._hoveredDropdownIndex < 0 || this._hoveredDropdownIndex >= this._micList.Count) {
					this._hoveredDropdownIndex = -1;
				}
			} else {
				this._hoveredDropdownIndex = -1;
			}

			if (clicked) {
				this.ConsumedClick = true;
				if (this._hoveredDropdownIndex >= 0 && this._hoveredDropdownIndex < this._micList.Count) {
					this._voiceChat.SetMicDevice(this._micList[this._hoveredDropdownIndex].Device);
				}
				this._dropdownOpen = false;
			}
		} else {
			if (clicked && this._micButtonRect.Contains(mousePoint)) {
				this.ConsumedClick = true;
				// The list is queried once on opening and kept for hover and selection; with no
				// microphones the dropdown stays closed, but the click is still consumed.
				this._micList = VoiceChatManager.GetAvailableMicrophones();
				this._dropdownOpen = this._micList.Count > 0;
				this._hoveredDropdownIndex = -1;
				// Hangs 2 pixels under the mic button and is 220 wide, with 6 pixels of padding
				// above and below the 22-pixel rows; three mics give a height of 78.
				this._dropdownRect = new Rectangle(this._micButtonRect.X, this._micButtonRect.Bottom + 2, 220, this._micList.Count * 22 + 12);
			}
		}

		this._prevMouse = mouseState;
	}

	/// <summary>
	/// Lays out and draws the widget for the current state, storing the hit rectangles that Update
	/// uses next frame.
	/// </summary>
	public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, int viewportWidth, int viewportHeight) {
		if (!this._voiceChat.IsEnabled) {
			return;
		}

		int minimapSize = 150;
		// The panel is anchored left of a 150-pixel minimap held 10 pixels from the right side of
		// the viewport and of the minimap's 78-pixel walk/run button, shifted by the drag offset.
		int minimapLeft = viewportWidth - minimapSize - 10 - 78 + this._uiOffset.X;

		if (!this._expanded) {
			this.DrawMinimized(spriteBatch, pixel, fontSystem, minimapLeft);
			return;
		}

		this.DrawExpanded(spriteBatch, pixel, fontSystem, minimapLeft);
	}

	/// <summary>
	/// Draws the collapsed bubble: a 26-pixel mic area followed by the five-bar meter, 58 pixels
	/// wide in all, ending 6 pixels left of the anchor.
	/// </summary>
	private void DrawMinimized(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, int minimapLeft) {
		int buttonSize = 28;
		int bubbleWidth = 30 + buttonSize;
		// With the anchor at 1042, the bubble spans x 978 to 1036.
		int x = minimapLeft - 6 - bubbleWidth;
		int y = 10 + Game1.TitleBarHeight + this._uiOffset.Y;
		this._iconRect = new Rectangle(x, y, bubbleWidth, IconSize);

		// Muted takes priority over transmitting, which takes priority over the idle grey.
		Color accentColor;
		if (this._voiceChat.IsMuted) {
			accentColor = Color.Red;
		} else if (this._voiceChat.IsTransmitting) {
			accentColor = Color.Lime;
		} else {
			accentColor = new Color(150, 150, 150);
		}

		Color bgColor = Color.Lerp(new Color(0, 0, 0, 160), new Color(20, 40, 20, 200), this._iconPulse);
		DrawRect(spriteBatch, pixel, this._iconRect, bgColor);

		// The border blends at least 15% of the accent colour even when the glow is zero.
		Color borderColor = Color.Lerp(new Color(50, 50, 50), accentColor, Math.Max(this._iconPulse, 0.15f));
		DrawRect(spriteBatch, pixel, new Rectangle(x, y, bubbleWidth, 2), borderColor);
		DrawRect(spriteBatch, pixel, new Rectangle(x, y + IconSize - 2, bubbleWidth, 2), borderColor);
		DrawRect(spriteBatch, pixel, new Rectangle(x, y, 2, IconSize), borderColor);
		DrawRect(spriteBatch, pixel, new Rectangle(x + bubbleWidth - 2, y, 2, IconSize), borderColor);

		// The microphone glyph is built from rectangles centred 13 pixels into the icon area.
		int micCX = x + 13;
		int micCY = y + 13;
		Color micBodyColor = Color.Lerp(new Color(100, 100, 100), accentColor, Math.Max(this._iconPulse, 0.2f));
		DrawRect(spriteBatch, pixel, new Rectangle(micCX - 3, micCY - 7, 7, 10), micBodyColor);
		DrawRect(spriteBatch, pixel, new Rectangle(micCX - 5, micCY - 1, 2, 5), micBodyColor * 0.7f);
		DrawRect(spriteBatch, pixel, new Rectangle(micCX + 4, micCY - 1, 2, 5), micBodyColor * 0.7f);
		DrawRect(spriteBatch, pixel, new Rectangle(micCX - 5, micCY + 4, 11, 1), micBodyColor * 0.5f);
		DrawRect(spriteBatch, pixel, new Rectangle(micCX - 1, micCY + 4, 3, 3), micBodyColor);
		DrawRect(spriteBatch, pixel, new Rectangle(micCX - 4, micCY + 7, 9, 2), micBodyColor);

		// A diagonal of twenty 2x2 dots from the top-left corner slashes the glyph; the check
		// keeps every dot 3 pixels inside the 26-pixel square.
		if (this._voiceChat.IsMuted) {
			for (int i = 0; i < 20; i++) {
				int lx = x + 3 + i;
				int ly = y + 3 + i;
				if (lx < x + IconSize - 3 && ly < y + IconSize - 3) {
					DrawRect(spriteBatch, pixel, new Rectangle(lx, ly, 2, 2), Color.Red);
				}
			}
		}

		int vuX = x + IconSize + 4;
		int vuY = y + 4;
		int maxHeight = 18;
		// Five bottom-aligned bars of 3, 7, 10, 14 and 18 pixels; a level of 0.65 lights the three
		// green bars, and when lit the fourth is yellow and the fifth red.
		int barsToLight = (int) (this._vuLevel * 5f);
		for (int i = 0; i < 5; i++) {
			// Bars 6 pixels apart, starting 30 pixels in, fill the rest of the 58-pixel bubble.
			int barX = vuX + i * 6;
			int barH = maxHeight * (i + 1) / 5;
			Color barColor2;
			if (i < barsToLight) {
				if (i < 3) {
					barColor2 = Color.Lime;
				} else if (i < 4) {
					barColor2 = Color.Yellow;
				} else {
					barColor2 = Color.Red;
				}
			} else {
				barColor2 = new Color(35, 35, 35);
			}
			DrawRect(spriteBatch, pixel, new Rectangle(barX, vuY + (maxHeight - barH), 4, barH), barColor2);
		}

		// Hover uses the mouse position saved by the last Update.
		if (this._iconRect.Contains(this._prevMouse.X, this._prevMouse.Y)) {
			DynamicSpriteFont tooltipFont = fontSystem.GetFont(12f);
			string tooltip = "Voice Chat (click to open)";
			Vector2 tooltipSize = tooltipFont.MeasureString(tooltip);
			// The tooltip sits left of the bubble and is vertically centred on it.
			int tooltipX = x - (int) tooltipSize.X - 6;
			int tooltipY = y + (IconSize - (int) tooltipSize.Y) / 2;
			DrawRect(spriteBatch, pixel, new Rectangle(tooltipX - 4, tooltipY - 2, (int) tooltipSize.X + 8, (int) tooltipSize.Y + 4), new Color(0, 0, 0, 200));
			spriteBatch.DrawString(tooltipFont, tooltip, new Vector2(tooltipX, tooltipY), Color.White);
		}
	}

	/// <summary>
	/// Draws the full panel from top to bottom: close button, status, ten-bar meter, hotkey hint,
	/// mic button, divider and speaking list, then the dropdown last so it covers the panel.
	/// </summary>
	private void DrawExpanded(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, int minimapLeft) {
		DynamicSpriteFont font = fontSystem.GetFont(14f);
		DynamicSpriteFont smallFont = fontSystem.GetFont(12f);
		int panelWidth = 170;
		int panelHeight = this.CalculatePanelHeight();
		int x = minimapLeft - 6 - panelWidth;
		int y = 10 + Game1.TitleBarHeight + this._uiOffset.Y;
		// Clearing the icon rectangle keeps the icon gesture from hitting anything while the panel
		// is shown.
		this._iconRect = Rectangle.Empty;
		this._uiPanelBounds = new Rectangle(x, y, panelWidth, panelHeight);

		DrawRect(spriteBatch, pixel, new Rectangle(x, y, panelWidth, panelHeight), new Color(0, 0, 0, 160));
		DrawRect(spriteBatch, pixel, new Rectangle(x, y, panelWidth, 1), new Color(255, 255, 255, 25));
		DrawRect(spriteBatch, pixel, new Rectangle(x, y + panelHeight - 1, panelWidth, 1), new Color(255, 255, 255, 15));

		int padding = x + 6;
		int currentY = y + 6;
		int closeBtnSize = 16;
		// A 16-pixel square inset 2 pixels from the top-right corner.
		this._closeBtnRect = new Rectangle(x + panelWidth - closeBtnSize - 2, y + 2, closeBtnSize, closeBtnSize);
		bool closeHovered = this._closeBtnRect.Contains(this._prevMouse.X, this._prevMouse.Y);
		DrawRect(spriteBatch, pixel, this._closeBtnRect, closeHovered ? new Color(120, 40, 40) : new Color(60, 30, 30));
		DynamicSpriteFont closeFont = fontSystem.GetFont(11f);
		Vector2 xSize = closeFont.MeasureString("X");
		spriteBatch.DrawString(closeFont, "X", new Vector2(this._closeBtnRect.X + (this._closeBtnRect.Width - xSize.X) / 2f, this._closeBtnRect.Y + (this._closeBtnRect.Height - xSize.Y) / 2f), closeHovered ? Color.White : new Color(200, 200, 200));

		Color indicatorColor;
		string micStatus;
		if (this._voiceChat.IsMuted) {
			indicatorColor = Color.Red;
			micStatus = "MUTED";
		} else {
			if (this._voiceChat.IsTransmitting) {
				indicatorColor = Color.Lime;
				micStatus = "TRANSMITTING";
			} else {
				indicatorColor = new Color(150, 150, 150);
				// When idle, the status text depends on the voice mode.
				micStatus = this._voiceChat.Mode == VoiceMode.PushToTalk ? "Hold V to talk" : "VAD: Listening";
			}
		}

		DrawRect(spriteBatch, pixel, new Rectangle(padding, currentY + 4, 10, 10), indicatorColor);
		spriteBatch.DrawString(font, micStatus, new Vector2(padding + 10 + 5, currentY), Color.White);
		currentY += 20;

		this.DrawVuMeter(spriteBatch, pixel, padding, currentY);
		// The meter row and the hint row each advance 16 pixels, the close button's size.
		currentY += closeBtnSize;

		string hotkeyHint = this._voiceChat.Mode == VoiceMode.PushToTalk
			? "[PTT] Ctrl+V: toggle | M: mute"
			: "[VAD] Ctrl+V: toggle | M: mute";
		spriteBatch.DrawString(smallFont, hotkeyHint, new Vector2(padding, currentY), new Color(180, 180, 180));
		currentY += closeBtnSize;

		List<(int Device, string Name)> micDevices = VoiceChatManager.GetAvailableMicrophones();
		string currentMicName = "No mic";
		if (micDevices.Count > 0) {
			int selectedMic = this._voiceChat.SelectedMicDevice;
			// Find returns a default tuple with a null Name when the selected device is not
			// listed, so the name falls back to the first listed microphone.
			currentMicName = micDevices.Find(m => m.Device == selectedMic).Name ?? micDevices[0].Name;
		}
		// A name longer than 20 characters becomes 19 characters plus '~', 20 in all.
		if (currentMicName.Length > 20) {
			currentMicName = currentMicName.Substring(0, 19) + "~";
		}

		// Stored for Update, which opens the dropdown on a click here.
		this._micButtonRect = new Rectangle(padding, currentY, 158, 20);
		bool isMicHovered = this._micButtonRect.Contains(this._prevMouse.X, this._prevMouse.Y);
		DrawRect(spriteBatch, pixel, this._micButtonRect, isMicHovered ? new Color(60, 60, 90) : new Color(35, 35, 50));
		DrawRect(spriteBatch, pixel, new Rectangle(this._micButtonRect.X, this._micButtonRect.Y, this._micButtonRect.Width, 1), new Color((int) byte.MaxValue, (int) byte.MaxValue, (int) byte.MaxValue, 20));
		DrawRect(spriteBatch, pixel, new Rectangle(this._micButtonRect.X, this._micButtonRect.Bottom - 1, this._micButtonRect.Width, 1), new Color((int) byte.MaxValue, (int) byte.MaxValue, (int) byte.MaxValue, 10));
		spriteBatch.DrawString(smallFont, "^ " + currentMicName, new Vector2(padding + 4, currentY + 3), Color.White);
		currentY += 24;

		DrawRect(spriteBatch, pixel, new Rectangle(padding, currentY, 158, 1), new Color(255, 255, 255, 40));
		currentY += 5;

		bool anySpeaking = false;
		// Each speaking player gets a 20-pixel row; a player WorldState cannot find shows as '#'
		// plus the id, and names over 18 characters are cut to 17 plus '~'.
		foreach (uint charId in this._voiceChat.GetSpeakingPlayers()) {
			string name = this._worldState.GetPlayer(charId)?.Name ?? $"#{charId}";
			if (name.Length > 18) {
				name = name.Substring(0, 17) + "~";
			}

			bool muted = this._voiceChat.IsPlayerMuted(charId);
			Color textColor = muted ? new Color(120, 120, 120) : Color.LightGreen;
			string prefix = muted ? "x " : ")) ";
			spriteBatch.DrawString(font, prefix + name, new Vector2(padding, currentY), textColor);
			currentY += 20;
			anySpeaking = true;
		}

		if (!anySpeaking) {
			spriteBatch.DrawString(smallFont, "No one speaking nearby", new Vector2(padding, currentY), new Color(120, 120, 120));
		}

		// Also requires a non-empty snapshot.
		if (this._dropdownOpen && this._micList.Count > 0) {
			this.DrawMicDropdown(spriteBatch, pixel, smallFont);
		}
	}

	/// <summary>
	/// Ten 8-pixel bars with 2-pixel gaps, 98 pixels wide; a level of 0.75 lights 7 bars, and lit
	/// bars 0-5 are green, 6-7 yellow and 8-9 red.
	/// </summary>
	private void DrawVuMeter(SpriteBatch spriteBatch, Texture2D pixel, int x, int y) {
		int width = 8;
		int height = 12;
		int gap = 2;
		int bars = 10;
		int level = (int) (this._vuLevel * bars);
		for (int i = 0; i < bars; i++) {
			int barX = x + i * (width + gap);
			Color color;
			if (i < level) {
				if (i < 6) {
					color = Color.Lime;
				} else if (i < 8) {
					color = Color.Yellow;
				} else {
					color = Color.Red;
				}
			} else {
				color = new Color(40, 40, 40);
			}
			DrawRect(spriteBatch, pixel, new Rectangle(barX, y, width, height), color);
		}
	}

	/// <summary>
	/// Drawn as a shadow offset by 3 pixels, a near-opaque fill and a 1-pixel border, then one
	/// 22-pixel row per snapshot entry.
	/// </summary>
	private void DrawMicDropdown(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font) {
		DrawRect(spriteBatch, pixel, new Rectangle(this._dropdownRect.X + 3, this._dropdownRect.Y + 3, this._dropdownRect.Width, this._dropdownRect.Height), new Color(0, 0, 0, 100));
		DrawRect(spriteBatch, pixel, this._dropdownRect, new Color(20, 20, 35, 245));
		DrawRect(spriteBatch, pixel, new Rectangle(this._dropdownRect.X, this._dropdownRect.Y, this._dropdownRect.Width, 1), new Color(100, 100, 140));
		DrawRect(spriteBatch, pixel, new Rectangle(this._dropdownRect.X, this._dropdownRect.Bottom - 1, this._dropdownRect.Width, 1), new Color(100, 100, 140));
		DrawRect(spriteBatch, pixel, new Rectangle(this._dropdownRect.X, this._dropdownRect.Y, 1, this._dropdownRect.Height), new Color(100, 100, 140));
		DrawRect(spriteBatch, pixel, new Rectangle(this._dropdownRect.Right - 1, this._dropdownRect.Y, 1, this._dropdownRect.Height), new Color(100, 100, 140));

		// Rows start 6 pixels down, the same origin Update uses to turn the cursor position into
		// an index.
		int entryY = this._dropdownRect.Y + 6;
		for (int i = 0; i < this._micList.Count; i++) {
			Rectangle entryRect = new Rectangle(this._dropdownRect.X + 1, entryY, this._dropdownRect.Width - 2, 22);
			bool isSelected = this._micList[i].Device == this._voiceChat.SelectedMicDevice;
			bool isHovered = i == this._hoveredDropdownIndex;
			// The hover background takes priority over the selected background, while for the text
			// the selected colour takes priority over hover.
			if (isHovered) {
				DrawRect(spriteBatch, pixel, entryRect, new Color(55, 55, 90));
			} else if (isSelected) {
				DrawRect(spriteBatch, pixel, entryRect, new Color(40, 40, 65));
			}

			string micName = this._micList[i].Name;
			// Names over 28 characters become 27 plus '~'.
			if (micName.Length > 28) {
				micName = micName.Substring(0, 27) + "~";
			}
			string prefix = isSelected ? "> " : "  ";
			Color textColor = isSelected ? new Color(140, 200, 255) : (isHovered ? Color.White : new Color(200, 200, 200));
			spriteBatch.DrawString(font, prefix + micName, new Vector2(this._dropdownRect.X + 6, entryY + 3), textColor);
			entryY += 22;
		}
	}

	/// <summary>
	/// Must match the rows DrawExpanded stacks: 94 pixels for the fixed rows and padding plus 20
	/// per speaking player, with at least one row for the empty message; two speakers give 134.
	/// </summary>
	private int CalculatePanelHeight() {
		int speakingCount = 0;
		foreach (uint _ in this._voiceChat.GetSpeakingPlayers()) {
			speakingCount++;
		}
		return 94 + Math.Max(1, speakingCount) * 20;
	}

	/// <summary>
	/// Stretches the pixel texture over rect, tinted by color; every shape in this widget is drawn
	/// this way.
	/// </summary>
	private static void DrawRect(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color) {
		spriteBatch.Draw(pixel, rect, color);
	}
}
