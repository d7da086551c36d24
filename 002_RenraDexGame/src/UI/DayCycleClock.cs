/*
 * Shows the server's day/night phase as a small draggable HUD box with the phase name, an MM:SS
 * countdown and a drawn sun or moon icon. UpdateFromPacket overwrites the phase, all four phase
 * lengths and the elapsed seconds. Between packets, Update adds frame time and, when a phase runs
 * out, moves to the next one in a Sunrise, Day, Dusk, Night loop. Draw and the derived properties
 * read that same state, so the text, colour and icon follow it. Update and Draw do nothing while
 * the box is hidden or the server has disabled the cycle, and the IUiSurface members let it be
 * dragged by its whole area.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;
using System;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// HUD widget displaying current day/night phase and countdown timer.
    /// Located at the top left below the title bar, draggable to any position.
    /// </summary>
    public class DayCycleClock : IUiSurface
    {
        /// <summary>
        /// Top-left corner in screen pixels. The constructor sets it, only UiMove changes it
        /// afterwards, and both Bounds and Draw read it.
        /// </summary>
        private Vector2 _position;
        /// <summary>
        /// Inner size of the widget. The drawn box adds BorderWidth on each side, giving 102 by 38
        /// pixels.
        /// </summary>
        private const int ClockWidth = 100;
        private const int ClockHeight = 36;
        private const int BorderWidth = 1;
        /// <summary>
        /// Inset from the inner border edge to the text and icon. With the 1-pixel border, text
        /// starts 6 pixels in from the outer left edge.
        /// </summary>
        private const int Padding = 5;
        private const int MarginLeft = 8;
        private const int MarginTop = 8;
        
        // Day/night cycle state
        private RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay _currentTimeOfDay = RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Day;
        /// <summary>
        /// Per-phase lengths in minutes. These defaults hold until the first packet replaces them,
        /// so before then a full cycle is 30 + 240 + 30 + 60 = 360 minutes.
        /// </summary>
        private ushort _sunriseDurationMinutes = 30;
        private ushort _dayDurationMinutes = 240;
        private ushort _duskDurationMinutes = 30;
        private ushort _nightDurationMinutes = 60;
        /// <summary>
        /// Seconds already spent in the current phase. A packet sets it and Update adds frame time
        /// to it, so the countdown keeps running locally between packets.
        /// </summary>
        private float _elapsedSecondsInPhase;
        /// <summary>
        /// Server-controlled switch. When it is false, Update and Draw both return at once, so the
        /// clock neither counts nor shows.
        /// </summary>
        private bool _isEnabled = true;
        private DateTime _lastUpdateTime = DateTime.Now;

        public bool IsVisible { get; set; } = true;
        public RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay CurrentTimeOfDay => _currentTimeOfDay;

        /// <summary>
        /// Display text for the phase, used by Draw and by the log line in UpdateFromPacket. Any
        /// value outside the four phases shows as Unknown.
        /// </summary>
        public string CurrentTimeOfDayName => _currentTimeOfDay switch
        {
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Sunrise => "Sunrise",
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Day => "Day",
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Dusk => "Dusk",
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Night => "Night",
            _ => "Unknown"
        };

        /// <summary>
        /// Gets the total duration in minutes for the current phase.
        /// </summary>
        public ushort CurrentPhaseDurationMinutes => _currentTimeOfDay switch
        {
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Sunrise => _sunriseDurationMinutes,
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Day => _dayDurationMinutes,
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Dusk => _duskDurationMinutes,
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Night => _nightDurationMinutes,
            _ => 0
        };

        /// <summary>
        /// Gets the remaining seconds in the current phase.
        /// </summary>
        public int RemainingSecondsInPhase
        {
            // Phase length times 60, minus the whole seconds elapsed, floored at zero. The cast
            // truncates, so a 240-minute Day with 100.7 s elapsed gives 14400 - 100 = 14300. A
            // ushort times 60 tops out at 3,932,100, well within int.
            get
            {
                int totalSeconds = CurrentPhaseDurationMinutes * 60;
                return Math.Max(0, totalSeconds - (int)_elapsedSecondsInPhase);
            }
        }

        /// <summary>
        /// Gets the color associated with the current time of day.
        /// </summary>
        public Color CurrentTimeColor => _currentTimeOfDay switch
        {
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Sunrise => new Color(255, 200, 100),
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Day => new Color(255, 255, 200),
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Dusk => new Color(255, 150, 100),
            RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Night => new Color(100, 150, 255),
            _ => Color.White
        };

        /// <summary>
        /// Outer rectangle including the border. The IUiSurface members return it for both hit
        /// testing and dragging.
        /// </summary>
        public Rectangle Bounds => new Rectangle((int)_position.X, (int)_position.Y, ClockWidth + (BorderWidth * 2), ClockHeight + (BorderWidth * 2));

        public DayCycleClock()
        {
            // Starts MarginLeft and MarginTop pixels in from the top-left corner, pushed down by
            // the title bar height so the box sits below the bar.
            _position = new Vector2(MarginLeft, MarginTop + Game1.TitleBarHeight);
        }

        /// <summary>
        /// Updates the day cycle state from a server packet.
        /// </summary>
        public void UpdateFromPacket(RenraDex.Core.Network.Packets.MsgDayCycleInfo packet)
        {
            // Every field is overwritten from the packet, so the server's values replace whatever
            // Update has counted since the last packet.
            _currentTimeOfDay = packet.CurrentTimeOfDay;
            _sunriseDurationMinutes = packet.SunriseDurationMinutes;
            _dayDurationMinutes = packet.DayDurationMinutes;
            _duskDurationMinutes = packet.DuskDurationMinutes;
            _nightDurationMinutes = packet.NightDurationMinutes;
            _elapsedSecondsInPhase = packet.ElapsedSecondsInPhase;
            _isEnabled = packet.IsEnabled;
            _lastUpdateTime = DateTime.Now;
            
            // The log reads the derived properties after the assignments, so it reports the new
            // phase's duration and remaining seconds.
            Core.LogFile.Write($"[DayCycleClock] Updated: TimeOfDay={CurrentTimeOfDayName} Elapsed={_elapsedSecondsInPhase}s " +
                $"CurrentPhaseDuration={CurrentPhaseDurationMinutes}min Remaining={RemainingSecondsInPhase}s");
        }

        /// <summary>
        /// Updates the animation and countdown timer.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // A hidden or disabled clock does not accumulate time. The countdown stays where it
            // was until the clock is shown again or a packet resyncs it.
            if (!IsVisible || !_isEnabled)
                return;

            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _elapsedSecondsInPhase += elapsed;

            // Check if phase should end
            int totalSeconds = CurrentPhaseDurationMinutes * 60;
            // Worked case: in a 30-minute Sunrise, totalSeconds is 1800. Once elapsed reaches
            // 1800.3, the phase becomes Day and elapsed restarts at 0, dropping the 0.3 s
            // overshoot. A zero-minute phase passes this test on every call, so it lasts one
            // frame.
            if (_elapsedSecondsInPhase >= totalSeconds)
            {
                // Phase has ended, reset elapsed time and advance to the next phase
                _elapsedSecondsInPhase = 0f;
                // Phases advance in a fixed loop: Sunrise, Day, Dusk, Night, then back to Sunrise.
                // An unrecognised value falls back to Day, and at most one phase is advanced per
                // call.
                _currentTimeOfDay = _currentTimeOfDay switch
                {
                    RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Sunrise => RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Day,
                    RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Day => RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Dusk,
                    RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Dusk => RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Night,
                    RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Night => RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Sunrise,
                    _ => RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Day
                };
            }
        }

        /// <summary>
        /// Formats seconds remaining as MM:SS string.
        /// </summary>
        private string FormatRemainingTime()
        {
            // Minutes are not wrapped into hours, so a full 240-minute Day reads 240:00. D2 pads
            // to two digits, so 125 seconds reads 02:05.
            int totalSeconds = RemainingSecondsInPhase;
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            return $"{minutes:D2}:{seconds:D2}";
        }

        /// <summary>
        /// Draws the day/night clock widget.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase smallFont)
        {
            // Same gate as Update, so a disabled clock draws nothing even while IsVisible is true.
            if (!IsVisible || !_isEnabled)
                return;

            var x = (int)_position.X;
            var y = (int)_position.Y;
            // Outer size matching Bounds. The background fills it, and the four 1-pixel strips
            // below trace its edges.
            var width = ClockWidth + (BorderWidth * 2);
            var height = ClockHeight + (BorderWidth * 2);

            // Draw background
            spriteBatch.Draw(pixel,
                new Rectangle(x, y, width, height),
                new Color(0, 0, 0, 200));

            // Draw border with color matching current time
            var borderColor = CurrentTimeColor * 0.7f;
            // Multiplying a Color by 0.7 scales every channel, including alpha. The border is
            // therefore both darker and partly transparent compared with the text.
            spriteBatch.Draw(pixel, new Rectangle(x, y, width, BorderWidth), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y + height - BorderWidth, width, BorderWidth), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y, BorderWidth, height), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x + width - BorderWidth, y, BorderWidth, height), borderColor);

            // Draw time of day name
            var timeName = CurrentTimeOfDayName;
            // Measured before drawing so the timer line can be placed below the name using the
            // font's text height.
            var timeNameSize = font.MeasureString(timeName);
            var timeNamePos = new Vector2(
                x + BorderWidth + Padding,
                y + BorderWidth + Padding - 2);

            // Draw time name with shadow
            font.DrawText(spriteBatch, timeName, new Vector2(timeNamePos.X + 1, timeNamePos.Y + 1), new Color(0, 0, 0, 180));
            // The black copy is drawn first, 1 pixel down and to the right, so it acts as a drop
            // shadow behind this coloured pass.
            font.DrawText(spriteBatch, timeName, timeNamePos, CurrentTimeColor);

            // Draw countdown timer below time name
            var timerText = FormatRemainingTime();
            // Placed one name-height below the name, with both lines lifted 2 pixels from the
            // padded top.
            var timerPos = new Vector2(
                x + BorderWidth + Padding,
                y + BorderWidth + Padding + timeNameSize.Y - 2);

            // Draw timer with shadow
            smallFont.DrawText(spriteBatch, timerText, new Vector2(timerPos.X + 1, timerPos.Y + 1), new Color(0, 0, 0, 180));
            smallFont.DrawText(spriteBatch, timerText, timerPos, new Color(220, 220, 220));

            // Draw sun/moon icon on the right side
            DrawTimeIcon(spriteBatch, pixel, x + width - BorderWidth - Padding - 14, y + BorderWidth + Padding + 2);
        }

        /// <summary>
        /// Draws a small icon representing the current time of day.
        /// </summary>
        private void DrawTimeIcon(SpriteBatch spriteBatch, Texture2D pixel, int x, int y)
        {
            // The icon box is 12 by 12 pixels. With the caller's x offset, a centred disc spans
            // pixels 82 to 94 of the 102-pixel-wide box.
            var iconSize = 12;
            var iconColor = CurrentTimeColor;
            
            // Phase values not listed here draw no icon.
            switch (_currentTimeOfDay)
            {
                case RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Sunrise:
                case RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Day:
                    // Sunny ray or yellow sun
                    DrawFilledCircle(spriteBatch, pixel, x + iconSize / 2, y + iconSize / 2, iconSize / 2, iconColor);
                    break;
                    
                // The centre moves down by a full radius, so the lower half of the disc hangs
                // below the 12-pixel box like a setting sun.
                case RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Dusk:
                    // Orange sunset
                    DrawFilledCircle(spriteBatch, pixel, x + iconSize / 2, y + iconSize, iconSize / 2, iconColor);
                    break;
                    
                // A smaller dark disc (radius 4, shifted 4 right and 2 up) is drawn over the full
                // disc, leaving a crescent on the left.
                case RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay.Night:
                    // Crescent moon (we draw a circle with a cutout hint)
                    DrawFilledCircle(spriteBatch, pixel, x + iconSize / 2, y + iconSize / 2, iconSize / 2, iconColor);
                    // Small darker circle inside to give moon effect
                    DrawFilledCircle(spriteBatch, pixel, x + iconSize / 2 + 4, y + iconSize / 2 - 2, (iconSize / 2) - 2, new Color(0, 0, 0, 180));
                    break;
            }
        }

        /// <summary>
        /// Fills the disc as 2r + 1 one-pixel-high rows, each row's half-width being sqrt(r² - dy²)
        /// truncated. For r = 6, the middle row is 12 pixels wide and dy = 3 gives 10, while the
        /// top and bottom rows have width 0 and draw nothing.
        /// </summary>
        private void DrawFilledCircle(SpriteBatch spriteBatch, Texture2D pixel, int centerX, int centerY, int radius, Color color)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                int halfWidth = (int)Math.Sqrt(radius * radius - dy * dy);
                spriteBatch.Draw(pixel, new Rectangle(centerX - halfWidth, centerY + dy, halfWidth * 2, 1), color);
            }
        }

        /// <summary>
        /// The whole widget is its own drag handle. UiMove shifts the position by the drag delta
        /// with no clamping to the screen.
        /// </summary>
        bool IUiSurface.UiVisible => IsVisible;
        Rectangle IUiSurface.UiBounds => Bounds;
        Rectangle IUiSurface.UiDragBounds => Bounds;
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    }
}
