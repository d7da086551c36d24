// Stand-in for the Spine runtime (namespace Spine), which no package registry serves.
// It holds only the members RenraDex.Game.Rendering.SpineAnimationSystem calls: it reads the
// atlas page list and the skeleton JSON's bone, slot and animation names, keeps track state,
// and draws nothing. The game compiles these files into itself (<Compile Include> in its csproj).
using System.Text.Json;
using Microsoft.Xna.Framework.Graphics;

namespace Spine;

/// <summary>Loads and frees the texture of one atlas page.</summary>
public interface TextureLoader
{
    void Load(AtlasPage page, string path);
    void Unload(object texture);
}

/// <summary>Loads page images from files with Texture2D.FromFile.</summary>
public class XnaTextureLoader : TextureLoader
{
    private readonly GraphicsDevice _device;
    public XnaTextureLoader(GraphicsDevice device) => _device = device;
    public void Load(AtlasPage page, string path)
    {
        var texture = Texture2D.FromFile(_device, path);
        page.rendererObject = texture;
        page.width = texture.Width;
        page.height = texture.Height;
    }
    public void Unload(object texture) => (texture as IDisposable)?.Dispose();
}

/// <summary>One page image of an atlas.</summary>
public class AtlasPage
{
    public string name = string.Empty;
    public object? rendererObject;
    public int width, height;
}

/// <summary>Atlas text: a page starts with the line after a blank line (or the first line) that names an image.</summary>
public class Atlas : IDisposable
{
    private readonly TextureLoader _loader;
    public List<AtlasPage> Pages { get; } = new();

    public Atlas(string path, TextureLoader loader)
    {
        _loader = loader;
        using var reader = new StreamReader(path);
        Read(reader, Path.GetDirectoryName(path) ?? string.Empty);
    }

    public Atlas(TextReader reader, string dir, TextureLoader loader)
    {
        _loader = loader;
        Read(reader, dir);
    }

    private void Read(TextReader reader, string dir)
    {
        bool expectPage = true;
        for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) { expectPage = true; continue; }
            if (!expectPage) continue;
            expectPage = false;
            var page = new AtlasPage { name = trimmed };
            _loader.Load(page, dir.Length == 0 ? trimmed : Path.Combine(dir, trimmed));
            Pages.Add(page);
        }
    }

    public void Dispose()
    {
        foreach (var page in Pages)
            if (page.rendererObject != null) _loader.Unload(page.rendererObject);
        Pages.Clear();
    }
}

/// <summary>List that also exposes its backing array, as the runtime's does.</summary>
public class ExposedList<T> : IEnumerable<T>
{
    private readonly List<T> _items = new();
    public int Count => _items.Count;
    public T[] Items => _items.ToArray();
    public void Add(T item) => _items.Add(item);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BoneData { public string Name { get; init; } = string.Empty; }
public class SlotData { public string Name { get; init; } = string.Empty; }
public class Animation { public string Name { get; init; } = string.Empty; public float Duration { get; init; } }

/// <summary>Names read from a skeleton JSON file.</summary>
public class SkeletonData
{
    public ExposedList<BoneData> Bones { get; } = new();
    public ExposedList<SlotData> Slots { get; } = new();
    public ExposedList<Animation> Animations { get; } = new();
    public Animation? FindAnimation(string name) => Animations.FirstOrDefault(a => a.Name == name);
}

/// <summary>Reads bone, slot and animation names (and each animation's last key time) from skeleton JSON.</summary>
public class SkeletonJson
{
    public SkeletonJson(Atlas atlas) { }

    public SkeletonData ReadSkeletonData(string path)
    {
        using var reader = new StreamReader(path);
        return ReadSkeletonData(reader);
    }

    public SkeletonData ReadSkeletonData(TextReader reader)
    {
        using var doc = JsonDocument.Parse(reader.ReadToEnd());
        var data = new SkeletonData();
        var root = doc.RootElement;
        if (root.TryGetProperty("bones", out var bones))
            foreach (var b in bones.EnumerateArray()) data.Bones.Add(new BoneData { Name = b.GetProperty("name").GetString() ?? "" });
        if (root.TryGetProperty("slots", out var slots))
            foreach (var s in slots.EnumerateArray()) data.Slots.Add(new SlotData { Name = s.GetProperty("name").GetString() ?? "" });
        if (root.TryGetProperty("animations", out var anims))
            foreach (var a in anims.EnumerateObject())
                data.Animations.Add(new Animation { Name = a.Name, Duration = LastTime(a.Value) });
        return data;
    }

    private static float LastTime(JsonElement e)
    {
        float max = 0;
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
            {
                if (p.Name == "time" && p.Value.ValueKind == JsonValueKind.Number) max = Math.Max(max, p.Value.GetSingle());
                else max = Math.Max(max, LastTime(p.Value));
            }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) max = Math.Max(max, LastTime(item));
        return max;
    }
}

/// <summary>Mix settings shared by the animation states of one skeleton.</summary>
public class AnimationStateData
{
    public SkeletonData SkeletonData { get; }
    public float DefaultMix { get; set; }
    public AnimationStateData(SkeletonData data) => SkeletonData = data;
}

/// <summary>Position and scale of one skeleton instance.</summary>
public class Skeleton
{
    public SkeletonData Data { get; }
    public float X { get; set; }
    public float Y { get; set; }
    public float ScaleX { get; set; } = 1f;
    public float ScaleY { get; set; } = 1f;
    public Skeleton(SkeletonData data) => Data = data;
    public void SetToSetupPose() { }
    public void UpdateWorldTransform() { }
}

/// <summary>One queued or playing animation on a track.</summary>
public class TrackEntry
{
    public Animation Animation { get; init; } = null!;
    public bool Loop { get; init; }
    public float Delay { get; set; }
    public float TrackTime { get; set; }
    public TrackEntry? Next { get; set; }
}

/// <summary>Per-track playback: SetAnimation replaces a track, AddAnimation queues after it.</summary>
public class AnimationState
{
    private readonly AnimationStateData _data;
    private readonly Dictionary<int, TrackEntry> _tracks = new();
    public AnimationState(AnimationStateData data) => _data = data;

    public TrackEntry? GetCurrent(int track) => _tracks.GetValueOrDefault(track);

    private Animation Find(string name) => _data.SkeletonData.FindAnimation(name)
        ?? throw new ArgumentException("Animation not found: " + name, nameof(name));

    public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        => _tracks[trackIndex] = new TrackEntry { Animation = Find(animationName), Loop = loop };

    public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
    {
        var entry = new TrackEntry { Animation = Find(animationName), Loop = loop, Delay = delay };
        if (!_tracks.TryGetValue(trackIndex, out var last)) return _tracks[trackIndex] = entry;
        while (last.Next != null) last = last.Next;
        last.Next = entry;
        return entry;
    }

    public void Update(float delta)
    {
        foreach (var track in _tracks.Keys.ToArray())
        {
            var entry = _tracks[track];
            entry.TrackTime += delta;
            // A queued entry starts once the current one has run its delay (or, with none, its length).
            var next = entry.Next;
            float start = next == null ? 0 : next.Delay > 0 ? next.Delay : entry.Animation.Duration;
            if (next != null && entry.TrackTime >= start) _tracks[track] = next;
        }
    }

    public void Apply(Skeleton skeleton) { }
}

/// <summary>Stand-in renderer: keeps the effect and begin/end state, draws nothing.</summary>
public class SkeletonRenderer
{
    public Effect Effect { get; set; }
    public bool PremultipliedAlpha { get; set; }
    public SkeletonRenderer(GraphicsDevice device) => Effect = new BasicEffect(device) { TextureEnabled = true, VertexColorEnabled = true };
    public void Begin() { }
    public void Draw(Skeleton skeleton) { }
    public void End() { }
}
