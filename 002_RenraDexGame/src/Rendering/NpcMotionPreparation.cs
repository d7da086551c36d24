using RenraDex.Core.Models.C3;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Retained generation-checked motion joins for one C3 NPC configuration.
///
/// The game may submit and retain an NPC's three ordinary model loads during the
/// visible-entity reconciliation phase. The motion model observed at that time is
/// still the confirmed catalog model, so this exact snapshot primes all three motion joins.
/// The catalog barrier is transient and releases before GameScene owns visual publication.
/// </summary>
internal sealed class NpcMotionPreparation
{
    private readonly string[] _paths;
    private readonly Task<PreparedModelData>?[] _tasks = new Task<PreparedModelData>?[3];
    private readonly LoadedModel?[] _models = new LoadedModel?[3];
    private readonly bool[] _finished = new bool[3];

    internal int Generation { get; }
    internal NpcTypeDefinition Config { get; }

    internal NpcMotionPreparation(int generation, NpcTypeDefinition config, string[] paths)
    {
        Generation = generation;
        Config = config;
        // Copies the array so later changes by the caller do not affect this preparation.
        _paths = paths.ToArray();
    }

    internal bool TryAdvance(ModelResourceManager manager)
    {
        // A preparation made under an older generation never advances.
        if (Generation != manager.NpcMotionGeneration) return false;

        for (var slot = 0; slot < _paths.Length; slot++)
        {
            if (_finished[slot]) continue;
            if (string.IsNullOrEmpty(_paths[slot]))
            {
                // Absent optional slots never fall back to the neutral slot.
                _finished[slot] = true;
                continue;
            }

            // Passes the earlier task back in, presumably so the manager can reuse the load
            // already in progress.
            _tasks[slot] = manager.RequestNpcMotion(_paths[slot], _tasks[slot]);
        }

        for (var slot = 0; slot < _paths.Length; slot++)
        {
            if (_finished[slot]) continue;
            if (_tasks[slot] is not { } task ||
                !manager.TryFinalizeNpcMotion(_paths[slot], task, out var model))
            {
                // Stops at the first slot not yet finalized, so slots complete in order.
                return false;
            }

            _models[slot] = model;
            _finished[slot] = true;
            _tasks[slot] = null;
            // Returns after finalizing one slot, so at most one model is finalized per call.
            return _finished.All(done => done);
        }

        return true;
    }

    internal (LoadedAnimation? Animation, LoadedModel? MeshRoot) GetMotion(int slot)
    {
        var model = _models[slot];
        // The model is returned as the mesh root only when it has meshes; the first animation is
        // used, or null if there is none.
        return (model?.Animations.FirstOrDefault(), model?.Meshes.Count > 0 ? model : null);
    }
}
