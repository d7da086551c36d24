using System;
using System.Collections.Generic;
using System.Text;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.Effects
{
    /// <summary>
    /// A single entry inside a .tme effect timeline.
    /// Layout: 128 bytes name + 16 bytes int32x4.
    /// The four int32 fields are (delayMs, unused, offsetX, offsetY).
    /// </summary>
    public readonly struct TmeEntry
    {
        /// <summary>
        /// Name bytes up to the first NUL, or all 128 when no NUL is present, decoded as ASCII.
        /// </summary>
        public readonly string EffectName;
        public readonly int DelayMs;
        public readonly int OffsetX;
        public readonly int OffsetY;

        public TmeEntry(string effectName, int delayMs, int offsetX, int offsetY)
        {
            EffectName = effectName;
            DelayMs = delayMs;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }
    }

    public static class TmeParser
    {
        private const int NameFieldSize = 128;
        /// <summary>
        /// 144 bytes per entry: the name field followed by four int32 fields.
        /// </summary>
        private const int EntrySize = NameFieldSize + 4 * sizeof(int);

        /// <summary>
        /// Parses a .tme byte buffer. Returns null if the file looks malformed.
        /// </summary>
        public static List<TmeEntry>? Parse(byte[] data)
        {
            if (data == null || data.Length < 4) return null;

            int count = BitConverter.ToInt32(data, 0);
            // Sanity: filter out garbage where the first int isn't a plausible count.
            if (count <= 0 || count > 200) return null;

            // Count is capped at 200 above, so this stays at or below 4 + 200 * 144 = 28804 and
            // cannot overflow.
            int required = 4 + count * EntrySize;
            if (data.Length < required) return null;

            var result = new List<TmeEntry>(count);
            for (int i = 0; i < count; i++)
            {
                int entryOffset = 4 + i * EntrySize;
                int nameEnd = entryOffset;
                while (nameEnd < entryOffset + NameFieldSize && data[nameEnd] != 0) nameEnd++;
                string name = Encoding.ASCII.GetString(data, entryOffset, nameEnd - entryOffset);

                int fieldsOffset = entryOffset + NameFieldSize;
                int delay = BitConverter.ToInt32(data, fieldsOffset);
                // The int at fieldsOffset + 4 is skipped; only delay, X and Y are kept.
                int offsetX = BitConverter.ToInt32(data, fieldsOffset + 8);
                int offsetY = BitConverter.ToInt32(data, fieldsOffset + 12);

                result.Add(new TmeEntry(name, delay, offsetX, offsetY));
            }

            return result;
        }

        /// <summary>
        /// Loads and parses a .tme file from disk.
        /// </summary>
        public static List<TmeEntry>? ParseFile(string filePath)
        {
            // A null result here passes through as null, just like a malformed buffer.
            var data = ContentFile.ReadAllBytes(filePath);
            if (data == null) return null;
            return Parse(data);
        }
    }
}
