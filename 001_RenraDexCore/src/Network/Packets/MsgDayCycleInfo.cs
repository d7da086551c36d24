/*
 * Holds the day/night cycle state. Parse reads the current phase, four phase durations in minutes,
 * the seconds elapsed in the current phase and an enable byte, in that order. The computed
 * properties use the current phase to pick its duration, work out the time left and give a display
 * name.
 */
using System;

namespace RenraDex.Core.Network.Packets
{
    public class MsgDayCycleInfo
    {
        public const ushort PacketId = 1161;

        /// <summary>
        /// Evening and Sunset are aliases of Dusk (2), so a value of 2 always shows as "Dusk".
        /// Bytes above 3 hit the default arms: duration 0 and "Unknown".
        /// </summary>
        public enum TimeOfDay : byte
        {
            Sunrise = 0,
            Day = 1,
            Dusk = 2,
            Evening = Dusk,
            Night = 3,
            Sunset = Dusk
        }

        public TimeOfDay CurrentTimeOfDay { get; set; }
        public ushort SunriseDurationMinutes { get; set; }
        public ushort DayDurationMinutes { get; set; }
        public ushort DuskDurationMinutes { get; set; }
        public ushort NightDurationMinutes { get; set; }
        public ushort ElapsedSecondsInPhase { get; set; }
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Returns the total duration of the current phase in minutes.
        /// </summary>
        public ushort CurrentPhaseDurationMinutes => CurrentTimeOfDay switch
        {
            TimeOfDay.Sunrise => SunriseDurationMinutes,
            TimeOfDay.Day => DayDurationMinutes,
            TimeOfDay.Dusk => DuskDurationMinutes,
            TimeOfDay.Night => NightDurationMinutes,
            _ => 0
        };

        /// <summary>
        /// Returns the number of seconds remaining in the current phase.
        /// </summary>
        public int RemainingSecondsInPhase
        {
            get
            {
                // Minutes are turned into seconds first. A 15-minute phase with 600 seconds
                // elapsed gives 900 - 600 = 300; with 1000 elapsed it gives -100, which is clamped
                // to 0.
                int totalSeconds = CurrentPhaseDurationMinutes * 60;
                // An unknown phase has duration 0, so it always reports 0 seconds left.
                return Math.Max(0, totalSeconds - ElapsedSecondsInPhase);
            }
        }

        public string CurrentTimeOfDayName => CurrentTimeOfDay switch
        {
            TimeOfDay.Sunrise => "Sunrise",
            TimeOfDay.Day => "Day",
            TimeOfDay.Dusk => "Dusk",
            TimeOfDay.Night => "Night",
            _ => "Unknown"
        };

        public static MsgDayCycleInfo Parse(byte[] data)
        {
            var reader = new PacketReader(data);
            // Object initializer members run in the order written, so this order must match the
            // wire layout. Any nonzero final byte counts as enabled.
            return new MsgDayCycleInfo
            {
                CurrentTimeOfDay = (TimeOfDay)reader.ReadUInt8(),
                SunriseDurationMinutes = reader.ReadUInt16(),
                DayDurationMinutes = reader.ReadUInt16(),
                DuskDurationMinutes = reader.ReadUInt16(),
                NightDurationMinutes = reader.ReadUInt16(),
                ElapsedSecondsInPhase = reader.ReadUInt16(),
                IsEnabled = reader.ReadUInt8() != 0
            };
        }
    }
}
