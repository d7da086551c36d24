/*
 * Keeps one animator per companion uid, stored with the mesh id and model it was built for, and
 * advances it by one frame of gameplay state. UpdateWithCloth rebuilds the entry when the mesh or
 * the model instance changes. It drops the entry when the mesh has no profile, and skips the frame
 * when the profile rejects the model for that state.
 */
namespace RenraDex.Game.Rendering;

/// <summary>
/// One-frame companion request. Attack/Hurt edges are also carried as serials.
/// </summary>
public readonly record struct LiveCompanionState(bool Moving, float MoveSpeed,
    bool Dead, bool Jumping, float JumpProgress, bool Attacking, bool Hurt,
    long AttackSerial, long HurtSerial);

/// <summary>
/// Registry of active companion instances.
/// </summary>
public sealed class LiveCompanionInstances
{
    private readonly Dictionary<uint, Entry> _entries = new();

    public int Count => _entries.Count;

    public LiveCompanionAnimator? Get(uint uid) =>
        _entries.TryGetValue(uid, out Entry? row) ? row.Playback : null;
    public int? MeshIdFor(uint uid) =>
        _entries.TryGetValue(uid, out Entry? row) ? row.MeshId : null;

    public bool Update(uint uid, int meshId, LoadedModel model, LiveCompanionState state,
        float seconds) => UpdateWithCloth(uid, meshId, model, state, seconds, false);

    public bool UpdateWithCloth(uint uid, int meshId, LoadedModel model, LiveCompanionState state,
        float seconds, bool simulateCloth)
    {
        LiveCompanionProfile? profile = LiveCompanionProfile.ForMesh(meshId);
        // Compared by reference, so a new model object for the same mesh gets a fresh animator.
        if (_entries.TryGetValue(uid, out Entry? row) && (row.MeshId != meshId ||
            !ReferenceEquals(row.Model, model))) _entries.Remove(uid);
        if (profile == null) { Remove(uid); return false; }
        // Returns false but keeps any existing entry, unlike a mesh with no profile.
        if (!profile.SupportsModelGameplay(model, state))
            return false;
        if (!_entries.TryGetValue(uid, out row))
        {
            _entries[uid] = row = new Entry(meshId, model, profile.CreateAnimator(model));
        }
        // Cloth runs only when requested and the model's bound package is full; otherwise it is
        // switched off on every call.
        bool cloth = simulateCloth && LiveCompanionProfile.PackageFor(model)?.Full == true;
        row.Playback.ConfigureCloth(cloth);
        row.Playback.ApplyGameplayState(state);
        row.Playback.Update(seconds);
        return true;
    }

    public void Remove(uint uid) => _entries.Remove(uid);
    public void Clear() => _entries.Clear();
    private sealed record Entry(int MeshId, LoadedModel Model, LiveCompanionAnimator Playback);
}
