/*
 * Shares GPU material textures between users and disposes each one when its last user lets go.
 * SharedMaterialTexturePool counts leases per device and identity: TryAcquire reuses a published
 * entry, Publish adds an upload or, when an entry already exists, disposes the new upload and
 * binds to the existing resource, and disposing a binding's Owner releases one lease.
 * ModelMaterialTextureBatch removes duplicates within one batch, handing out an owner only for
 * resources it created itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public sealed class MaterialTextureOwner<T> : IDisposable
    where T : class, IDisposable
{
    private T _resource;

    public MaterialTextureOwner(T resource)
    {
        _resource = resource;
    }

    /// <summary>
    /// Detach hands the resource over without disposing it; after Detach or Dispose the field is
    /// null, so any later call disposes nothing.
    /// </summary>
    internal T Detach() => Interlocked.Exchange(ref _resource, null);

    public void Dispose() => Interlocked.Exchange(ref _resource, null)?.Dispose();
}

public sealed class ModelMaterialTextureBatch<T>
    where T : class, IDisposable
{
    private readonly Dictionary<string, T> _resources =
        new(StringComparer.Ordinal);

    public void Seed(string key, T resource)
    {
        // Seeded resources get no owner: Acquire returns them with a null Owner, so disposing them
        // stays with whoever seeded them.
        _resources.TryAdd(key, resource);
    }

    public MaterialTextureBinding<T> Acquire(string key, Func<T> create)
    {
        if (_resources.TryGetValue(key, out var existing))
            return new(existing, null);
        var resource = create();
        _resources.Add(key, resource);
        return new(resource, new MaterialTextureOwner<T>(resource));
    }
}

public readonly record struct MaterialTextureBinding<T>(T Resource, IDisposable Owner)
    where T : class, IDisposable;

public sealed class SharedMaterialTexturePool<T> : IDisposable
    where T : class, IDisposable
{
    private sealed class Entry
    {
        public required T Resource;
        public int Leases;
    }

    /// <summary>
    /// The exchange on _pool makes Dispose idempotent: only the first call releases a lease, later
    /// calls see null.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private SharedMaterialTexturePool<T> _pool;
        private readonly (GraphicsDevice Device, string Identity) _key;
        private readonly Entry _entry;

        public Lease(
            SharedMaterialTexturePool<T> pool,
            (GraphicsDevice Device, string Identity) key,
            Entry entry)
        {
            _pool = pool;
            _key = key;
            _entry = entry;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _pool, null)?.Release(_key, _entry);
        }
    }

    private readonly object _gate = new();
    private readonly Dictionary<(GraphicsDevice Device, string Identity), Entry> _entries =
        new();
    private bool _disposed;

    public bool TryAcquire(
        GraphicsDevice device,
        string identity,
        out MaterialTextureBinding<T> binding)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var key = (device, identity);
            if (_entries.TryGetValue(key, out var entry))
            {
                entry.Leases++;
                binding = new(entry.Resource, new Lease(this, key, entry));
                return true;
            }
            binding = default;
            return false;
        }
    }

    public MaterialTextureBinding<T> Publish(
        GraphicsDevice device,
        string identity,
        T uploaded)
    {
        T discard = null;
        MaterialTextureBinding<T> binding;
        lock (_gate)
        {
            // On a disposed pool no entry will take the upload, so it is disposed here before
            // throwing.
            if (_disposed)
            {
                uploaded.Dispose();
                throw new ObjectDisposedException(nameof(SharedMaterialTexturePool<T>));
            }
            var key = (device, identity);
            if (!_entries.TryGetValue(key, out var entry))
            {
                entry = new() { Resource = uploaded };
                _entries.Add(key, entry);
            }
            else if (!ReferenceEquals(entry.Resource, uploaded))
                discard = uploaded;
            entry.Leases++;
            binding = new(entry.Resource, new Lease(this, key, entry));
        }
        discard?.Dispose();
        return binding;
    }

    private void Release(
        (GraphicsDevice Device, string Identity) key,
        Entry entry)
    {
        T discard = null;
        lock (_gate)
        {
            // At zero leases the entry is removed under the lock and its resource is disposed
            // after the lock is released.
            if (--entry.Leases == 0)
            {
                _entries.Remove(key);
                discard = entry.Resource;
            }
        }
        discard?.Dispose();
    }

    /// <summary>
    /// Only marks the pool disposed: live entries stay until their leases end, while TryAcquire and
    /// Publish throw from then on.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
    }
}
