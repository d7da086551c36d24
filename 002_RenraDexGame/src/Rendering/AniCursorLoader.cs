/*
 * Loads Windows animated cursor (.ani) and static cursor (.cur) data into textures with per-frame
 * hotspots and durations, and plays the animated ones back. Load and LoadCur read bytes through
 * GameContentManager, and the FromBytes methods catch any exception, log it and return null.
 * ParseAniFile walks the RIFF chunks to collect icon blobs, rates and a step sequence, then passes
 * each blob to ParseIconData. ParseIconData decodes the first image of an ICO/CUR container into a
 * Texture2D. AnimatedCursor then owns the frames: GetCurrentFrame advances its own clock on each
 * call, and Dispose releases every frame texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Game.Content;

namespace RenraDex.Game.Rendering;


public class AniCursorLoader
{
    /// <summary>
    /// Every decoded frame gets a Texture2D created on this device.
    /// </summary>
    private readonly GraphicsDevice _graphicsDevice;

    public AniCursorLoader(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
    }


    /// <summary>
    /// Returns null both when the file can't be read and when parsing fails, and logs a message in
    /// either case.
    /// </summary>
    public AnimatedCursor? Load(string filePath)
    {
        var data = GameContentManager.ReadFile(filePath);
        if (data == null)
        {
            LogFile.Write($"[Cursor] File not found: {filePath}");
            return null;
        }
        return LoadFromBytes(data, filePath);
    }


    /// <summary>
    /// sourceName only labels the log message. Truncated or malformed data surfaces as an exception
    /// from BinaryReader, such as reading past the end of the stream, and is turned into null here.
    /// </summary>
    public AnimatedCursor? LoadFromBytes(byte[] data, string sourceName = "")
    {
        try
        {
            using var stream = new MemoryStream(data);
            using var reader = new BinaryReader(stream);
            return ParseAniFile(reader);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Cursor] Error loading {sourceName}: {ex.Message}");
            return null;
        }
    }


    /// <summary>
    /// Expects the RIFF layout: a four-byte "RIFF" tag, a 32-bit size, the "ACON" form type, then
    /// chunks made of a tag, a size and a payload. Returns null if either tag is wrong or if no
    /// icon decodes.
    /// </summary>
    private AnimatedCursor? ParseAniFile(BinaryReader reader)
    {

        string riff = new string(reader.ReadChars(4));
        if (riff != "RIFF")
        {
            LogFile.Write("[Cursor] Invalid ANI file: missing RIFF header");
            return null;
        }


        // The RIFF size is read only to move past it; the chunk walk is bounded by the stream
        // length.
        uint fileSize = reader.ReadUInt32();


        string acon = new string(reader.ReadChars(4));
        if (acon != "ACON")
        {
            LogFile.Write("[Cursor] Invalid ANI file: not ACON format");
            return null;
        }

        var cursor = new AnimatedCursor();
        var frames = new List<CursorFrame>();
        var iconDataList = new List<byte[]>();


        int[]? sequence = null;
        float[]? rates = null;
        // Fallback of 10 jiffies at 1/60 s each, about 0.167 s per frame, used when anih gives no
        // rate.
        float defaultRate = 10f / 60f;


        // The loop runs only while more than eight bytes remain, so a full chunk tag and size can
        // always be read.
        while (reader.BaseStream.Position < reader.BaseStream.Length - 8)
        {
            string chunkId = new string(reader.ReadChars(4));
            uint chunkSize = reader.ReadUInt32();
            // Each case may read any part of its payload, because the stream is moved to chunkEnd
            // after the switch.
            long chunkStart = reader.BaseStream.Position;
            long chunkEnd = chunkStart + chunkSize;

            switch (chunkId)
            {
                case "anih":

                    // The anih payload is nine 32-bit fields, and only the jiffy rate is kept. The
                    // frame count used later comes from the icon chunks found, not from this
                    // header.
                    reader.ReadUInt32();

                    int numFrames = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    uint jiffRate = reader.ReadUInt32();
                    reader.ReadUInt32();


                    // Example: a rate of 5 jiffies gives 5 / 60 ≈ 0.083 s, and a rate of 0 falls
                    // back to 1/6 s.
                    defaultRate = jiffRate > 0 ? jiffRate / 60f : 10f / 60f;


                    // Placeholder hotspot, replaced by the first decoded frame's hotspot after all
                    // frames are parsed.
                    cursor.DefaultHotspotX = 0;
                    cursor.DefaultHotspotY = 0;
                    break;

                case "rate":

                    // Each 32-bit jiffy count becomes seconds, so a 12-byte chunk yields three
                    // rates. Rate i is later applied to decoded icon i.
                    int numRates = (int)(chunkSize / 4);
                    rates = new float[numRates];
                    for (int i = 0; i < numRates; i++)
                    {
                        uint jiffs = reader.ReadUInt32();
                        rates[i] = jiffs / 60f;
                    }
                    break;

                case "seq ":

                    // Each entry is a frame index and is stored without a range check here.
                    // Out-of-range steps are skipped when summing and timing.
                    int numSteps = (int)(chunkSize / 4);
                    sequence = new int[numSteps];
                    for (int i = 0; i < numSteps; i++)
                    {
                        sequence[i] = reader.ReadInt32();
                    }
                    break;

                case "LIST":

                    // Only a LIST of type "fram" is searched; any other LIST is skipped by the
                    // reposition after the switch.
                    string listType = new string(reader.ReadChars(4));
                    if (listType == "fram")
                    {

                        // Subchunk headers inside the list are walked until chunkEnd, and non-icon
                        // subchunks are skipped by their size.
                        while (reader.BaseStream.Position < chunkEnd)
                        {
                            string subChunkId = new string(reader.ReadChars(4));
                            uint subChunkSize = reader.ReadUInt32();

                            if (subChunkId == "icon")
                            {

                                byte[] iconData = reader.ReadBytes((int)subChunkSize);
                                iconDataList.Add(iconData);
                            }
                            else
                            {

                                reader.BaseStream.Position += subChunkSize;
                            }


                            // RIFF pads odd-sized payloads to an even length, so one filler byte
                            // is consumed; a 765-byte icon is followed by one pad byte.
                            if (subChunkSize % 2 == 1 && reader.BaseStream.Position < chunkEnd)
                            {
                                reader.ReadByte();
                            }
                        }
                    }
                    break;
            }


            // Jumping to the declared end, however much the case consumed, skips unknown chunks
            // and keeps partially read ones aligned.
            reader.BaseStream.Position = chunkEnd;


            // The same even-length padding rule applies to top-level chunks.
            if (chunkSize % 2 == 1 && reader.BaseStream.Position < reader.BaseStream.Length)
            {
                reader.ReadByte();
            }
        }


        // Icons that fail to decode are dropped, so frames can end up shorter than iconDataList.
        for (int i = 0; i < iconDataList.Count; i++)
        {
            var frame = ParseIconData(iconDataList[i]);
            if (frame != null)
            {

                // Uses the per-icon rate when the rate chunk covers this index, and the anih
                // default otherwise.
                frame.Duration = rates != null && i < rates.Length ? rates[i] : defaultRate;
                frames.Add(frame);
            }
        }

        if (frames.Count == 0)
        {
            LogFile.Write("[Cursor] No valid frames found in ANI file");
            return null;
        }

        cursor.Frames = frames.ToArray();


        // Without a seq chunk the frames play in stored order, so 3 frames give the sequence 0, 1,
        // 2.
        if (sequence != null && sequence.Length > 0)
        {
            cursor.Sequence = sequence;
        }
        else
        {

            cursor.Sequence = new int[frames.Count];
            for (int i = 0; i < frames.Count; i++)
            {
                cursor.Sequence[i] = i;
            }
        }


        // The loop length is summed over sequence steps, so a repeated frame counts each time. For
        // example, steps 0,1,1,0 with durations 0.1 and 0.2 give 0.6 s. Steps naming no frame add
        // nothing.
        cursor.TotalDuration = 0;
        foreach (var idx in cursor.Sequence)
        {
            if (idx >= 0 && idx < cursor.Frames.Length)
            {
                cursor.TotalDuration += cursor.Frames[idx].Duration;
            }
        }

        // The cursor's default hotspot mirrors the first decoded frame.
        if (cursor.Frames.Length > 0)
        {
            cursor.DefaultHotspotX = cursor.Frames[0].HotspotX;
            cursor.DefaultHotspotY = cursor.Frames[0].HotspotY;
        }

        LogFile.Write($"[Cursor] Loaded ANI with {cursor.Frames.Length} frames, {cursor.Sequence.Length} steps, total duration: {cursor.TotalDuration:F2}s");
        return cursor;
    }


    /// <summary>
    /// Decodes only the first image entry of an ICO/CUR container: a 6-byte header plus 16-byte
    /// entries, hence the 22-byte minimum. Returns null for an empty directory, an image offset
    /// past the data, or PNG image data. Otherwise it builds a texture from the DIB colour bits and
    /// the AND mask.
    /// </summary>
    private CursorFrame? ParseIconData(byte[] data)
    {
        if (data.Length < 22) return null;

        using var stream = new MemoryStream(data);
        using var reader = new BinaryReader(stream);


        ushort reserved = reader.ReadUInt16();
        // Type 2 marks a cursor, whose entry stores a hotspot in the two 16-bit fields read below.
        // Other types get a hotspot of 0.
        ushort type = reader.ReadUInt16();
        ushort count = reader.ReadUInt16();

        if (count == 0) return null;



        byte width = reader.ReadByte();
        byte height = reader.ReadByte();
        byte colorCount = reader.ReadByte();
        byte dummy = reader.ReadByte();
        ushort hotspotX = reader.ReadUInt16();
        ushort hotspotY = reader.ReadUInt16();
        uint imageSize = reader.ReadUInt32();
        uint imageOffset = reader.ReadUInt32();


        // A width or height byte of 0 means 256 pixels.
        int actualWidth = width == 0 ? 256 : width;
        int actualHeight = height == 0 ? 256 : height;


        if (imageOffset >= data.Length)
        {
            return null;
        }


        reader.BaseStream.Position = imageOffset;


        // The first eight bytes are peeked and the position is restored, so the DIB header read
        // starts at the image offset. A PNG signature begins with 0x89 followed by "PNG".
        if (reader.BaseStream.Position + 8 <= data.Length)
        {
            byte[] pngCheck = reader.ReadBytes(8);
            reader.BaseStream.Position -= 8;

            if (pngCheck[0] == 0x89 && pngCheck[1] == 0x50 && pngCheck[2] == 0x4E && pngCheck[3] == 0x47)
            {

                LogFile.Write("[Cursor] PNG cursor format not yet supported");
                return null;
            }
        }


        uint headerSize = reader.ReadUInt32();
        int headerWidth = reader.ReadInt32();
        int headerHeight = reader.ReadInt32();
        ushort planes = reader.ReadUInt16();
        ushort bitCount = reader.ReadUInt16();
        uint compression = reader.ReadUInt32();


        // Twenty header bytes have been read; the rest of the header, whose total size the header
        // states, is skipped to reach the palette or the pixels.
        reader.BaseStream.Position += headerSize - 20;



        int bitmapWidth = headerWidth;
        // The DIB height covers the colour image and the AND mask stacked together, so it is
        // halved: a height of 64 gives a 32-pixel image.
        int bitmapHeight = Math.Abs(headerHeight) / 2;


        // Out-of-range header sizes fall back to the directory entry's dimensions.
        if (bitmapWidth <= 0 || bitmapHeight <= 0 || bitmapWidth > 256 || bitmapHeight > 256)
        {

            bitmapWidth = actualWidth;
            bitmapHeight = actualHeight;
        }


        Color[]? palette = null;
        if (bitCount <= 8)
        {
            // The palette has colorCount entries, or 2^bitCount when colorCount is 0 (16 for 4
            // bits). Entries are stored as blue, green, red and a fourth byte, which is ignored,
            // so every palette colour is opaque.
            int colorsUsed = colorCount > 0 ? colorCount : (1 << bitCount);
            palette = new Color[colorsUsed];
            for (int i = 0; i < colorsUsed; i++)
            {
                byte b = reader.ReadByte();
                byte g = reader.ReadByte();
                byte r = reader.ReadByte();
                byte a = reader.ReadByte();
                palette[i] = new Color(r, g, b, (byte)255);
            }
        }


        Color[] pixels = new Color[bitmapWidth * bitmapHeight];


        // DIB rows are padded to a multiple of four bytes: width 20 at 24 bits needs 60 bytes, and
        // width 30 at 4 bits needs 15 bytes, padded to 16.
        int bytesPerRow = ((bitmapWidth * bitCount + 31) / 32) * 4;

        // ReadBytes can return fewer bytes on short data; the per-pixel bounds checks then leave
        // the missing pixels transparent.
        byte[] xorData = reader.ReadBytes(bytesPerRow * bitmapHeight);


        for (int row = 0; row < bitmapHeight; row++)
        {
            // DIB rows are stored bottom-up, so output row 0 reads the last stored row.
            int srcRow = (bitmapHeight - 1 - row) * bytesPerRow;

            for (int col = 0; col < bitmapWidth; col++)
            {
                int pixelIndex = row * bitmapWidth + col;

                // The pixel stays transparent for other bit depths or for data past the end of the
                // buffer.
                Color pixel = Color.Transparent;

                switch (bitCount)
                {
                    case 32:

                        {
                            int byteOffset = srcRow + col * 4;
                            if (byteOffset + 3 < xorData.Length)
                            {
                                byte blue = xorData[byteOffset + 0];
                                byte green = xorData[byteOffset + 1];
                                byte red = xorData[byteOffset + 2];
                                byte alpha = xorData[byteOffset + 3];
                                pixel = new Color(red, green, blue, alpha);
                            }
                        }
                        break;

                    case 24:

                        {
                            int byteOffset = srcRow + col * 3;
                            if (byteOffset + 2 < xorData.Length)
                            {
                                byte blue = xorData[byteOffset + 0];
                                byte green = xorData[byteOffset + 1];
                                byte red = xorData[byteOffset + 2];
                                pixel = new Color(red, green, blue, (byte)255);
                            }
                        }
                        break;

                    case 8:

                        {
                            int byteOffset = srcRow + col;
                            if (byteOffset < xorData.Length && palette != null)
                            {
                                int paletteIndex = xorData[byteOffset];
                                if (paletteIndex < palette.Length)
                                {
                                    pixel = palette[paletteIndex];
                                }
                            }
                        }
                        break;

                    case 4:

                        {
                            int byteOffset = srcRow + col / 2;
                            if (byteOffset < xorData.Length && palette != null)
                            {
                                // Even columns use the high nibble and odd columns the low one.
                                int nibble = (col % 2 == 0)
                                    ? (xorData[byteOffset] >> 4) & 0x0F
                                    : xorData[byteOffset] & 0x0F;
                                if (nibble < palette.Length)
                                {
                                    pixel = palette[nibble];
                                }
                            }
                        }
                        break;

                    case 1:

                        {
                            int byteOffset = srcRow + col / 8;
                            if (byteOffset < xorData.Length && palette != null)
                            {
                                // The leftmost pixel is the most significant bit, so column 0
                                // tests bit 7 and column 9 tests bit 6 of the second byte.
                                int bit = 7 - (col % 8);
                                int paletteIndex = (xorData[byteOffset] >> bit) & 1;
                                if (paletteIndex < palette.Length)
                                {
                                    pixel = palette[paletteIndex];
                                }
                            }
                        }
                        break;
                }

                pixels[pixelIndex] = pixel;
            }
        }


        // The AND mask is 1 bit per pixel with the same four-byte row padding: width 32 gives 4
        // bytes per row, and width 48 gives 8.
        int maskRowBytes = ((bitmapWidth + 31) / 32) * 4;
        byte[] maskData = new byte[maskRowBytes * bitmapHeight];
        // Read returns the number of bytes actually available; unread mask bytes stay zero, which
        // means opaque.
        int bytesRead = reader.Read(maskData, 0, maskData.Length);



        // 32-bit images carry their own alpha, so the mask is applied only to lower bit depths,
        // where a set bit clears the pixel to transparent.
        if (bytesRead > 0 && bitCount < 32)
        {
            for (int row = 0; row < bitmapHeight; row++)
            {
                int srcRow = (bitmapHeight - 1 - row) * maskRowBytes;

                for (int col = 0; col < bitmapWidth; col++)
                {
                    int byteOffset = srcRow + col / 8;
                    if (byteOffset >= maskData.Length) continue;

                    int bit = 7 - (col % 8);

                    if (((maskData[byteOffset] >> bit) & 1) == 1)
                    {
                        int pixelIndex = row * bitmapWidth + col;
                        pixels[pixelIndex] = Color.Transparent;
                    }
                }
            }
        }


        // The texture belongs to the returned frame and is released by AnimatedCursor.Dispose.
        var texture = new Texture2D(_graphicsDevice, bitmapWidth, bitmapHeight);
        texture.SetData(pixels);

        // ParseAniFile overwrites this Duration, while .cur loading keeps 0.1.
        return new CursorFrame
        {
            Texture = texture,
            HotspotX = type == 2 ? hotspotX : 0,
            HotspotY = type == 2 ? hotspotY : 0,
            Duration = 0.1f
        };
    }


    public AnimatedCursor? LoadCur(string filePath)
    {
        var data = GameContentManager.ReadFile(filePath);
        if (data == null)
        {
            LogFile.Write($"[Cursor] File not found: {filePath}");
            return null;
        }
        return LoadCurFromBytes(data, filePath);
    }


    /// <summary>
    /// Wraps one decoded frame in a single-step cursor with zero total duration. GetCurrentFrame
    /// returns a sole frame without advancing the clock.
    /// </summary>
    public AnimatedCursor? LoadCurFromBytes(byte[] data, string sourceName = "")
    {
        try
        {
            var frame = ParseIconData(data);
            if (frame == null)
            {
                return null;
            }

            var cursor = new AnimatedCursor
            {
                Frames = new CursorFrame[] { frame },
                Sequence = new int[] { 0 },
                TotalDuration = 0,
                DefaultHotspotX = frame.HotspotX,
                DefaultHotspotY = frame.HotspotY
            };

            return cursor;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Cursor] Error loading {sourceName}: {ex.Message}");
            return null;
        }
    }


    /// <summary>
    /// Holds the decoded frames, step order and timing. The playback clock lives in the instance,
    /// so every caller of GetCurrentFrame advances the same clock.
    /// </summary>
    public class AnimatedCursor : IDisposable
    {

        public CursorFrame[] Frames { get; set; } = Array.Empty<CursorFrame>();


        public int[] Sequence { get; set; } = Array.Empty<int>();


        public float TotalDuration { get; set; }


        public int DefaultHotspotX { get; set; }
        public int DefaultHotspotY { get; set; }

        private float _currentTime;
        private int _currentSequenceIndex;


        /// <summary>
        /// Adds deltaTime to the clock, then walks the sequence summing step durations until the
        /// clock falls inside a step. Example: durations of 0.1 each, sequence 0, 2, 1 and a clock
        /// of 0.25 s give step ends 0.1, 0.2 and 0.3, so frame 1 is returned. The clock wraps by
        /// TotalDuration only after the frame is chosen.
        /// </summary>
        public CursorFrame? GetCurrentFrame(float deltaTime)
        {
            if (Frames.Length == 0) return null;
            if (Frames.Length == 1) return Frames[0];


            _currentTime += deltaTime;


            float frameStartTime = 0;
            int currentFrameIndex = 0;

            for (int i = 0; i < Sequence.Length; i++)
            {
                int frameIdx = Sequence[i];
                if (frameIdx >= 0 && frameIdx < Frames.Length)
                {
                    float frameDuration = Frames[frameIdx].Duration;

                    if (_currentTime < frameStartTime + frameDuration)
                    {
                        currentFrameIndex = frameIdx;
                        break;
                    }

                    frameStartTime += frameDuration;
                }


                // Reached only when this step didn't match, so if the clock passes every step, the
                // last step's frame is kept.
                currentFrameIndex = Sequence[i];
            }


            // Modulo keeps the clock within one loop: 0.65 s in a 0.6 s loop becomes 0.05 s.
            if (_currentTime >= TotalDuration && TotalDuration > 0)
            {
                _currentTime %= TotalDuration;
            }

            // A last step that names no valid frame falls back to frame 0.
            return currentFrameIndex >= 0 && currentFrameIndex < Frames.Length
                ? Frames[currentFrameIndex]
                : Frames[0];
        }

        public void Reset()
        {
            _currentTime = 0;
            _currentSequenceIndex = 0;
        }

        /// <summary>
        /// Frames is emptied after its textures are disposed, so a second call disposes nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var frame in Frames)
            {
                frame.Texture?.Dispose();
            }
            Frames = Array.Empty<CursorFrame>();
        }
    }


    public class CursorFrame
    {

        public Texture2D Texture { get; set; } = null!;


        public int HotspotX { get; set; }
        public int HotspotY { get; set; }


        /// <summary>
        /// Seconds this frame is shown for each sequence step that names it.
        /// </summary>
        public float Duration { get; set; }
    }
}
