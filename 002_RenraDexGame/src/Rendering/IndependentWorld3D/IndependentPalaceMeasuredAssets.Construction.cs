/*
 * Builds the measured palace asset set and starts its loading. Every collection is created empty
 * before a worker task reads the scene manifest, so the accessors hold valid objects from the
 * start. The worker returns the parsed scene, its instance list, the optional surface definition
 * and the manifest's hash. In blocking mode the constructor alternates waiting on that task with
 * PumpLoad until the scene is ready, is streaming, or has nothing pending.
 */
using System.Security.Cryptography;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

internal sealed partial class IndependentPalaceMeasuredAssets
{
	/// <summary>
	/// Starts reading the scene manifest on a worker; PumpLoad then uploads banks, prototypes,
	/// earth, surface maps and the environment in order. Without <paramref name="incremental"/> a
	/// non-streaming scene is pumped to readiness before the constructor returns.
	/// </summary>
	internal IndependentPalaceMeasuredAssets(GraphicsDevice device, IBoundedContentProvider provider,
		bool incremental, bool ownsProvider, bool spatialStreaming)
	{
		_device = device ?? throw new ArgumentNullException(nameof(device));
		_provider = provider ?? throw new ArgumentNullException(nameof(provider));
		_ownsProvider = ownsProvider;
		_spatialRequested = spatialStreaming;
		_cancellation = new CancellationTokenSource();
		_models = [];
		_textures = new IndependentPalaceTexturePool();
		_sharedImages = new IndependentPalaceSharedImages();
		_prototypes = new(StringComparer.Ordinal);
		Parts = [];
		Placements = [];
		_streamModels = new(StringComparer.Ordinal);
		_streamResident = new(StringComparer.Ordinal);
		_streamInFlight = new(StringComparer.Ordinal);
		WaterLayout = IndependentPalaceWaterLayout.Empty;
		Surfaces = new IndependentPalaceSurfaceLibrary();
		Environment = new IndependentPalaceMeasuredEnvironment();
		var token = _cancellation.Token;
		_preparation = Task.Run<object>(() => ReadManifest(provider, token));
		// Incremental callers get control back at once and must call PumpLoad themselves to
		// advance loading.
		if (incremental) return;
		// A streaming scene ends this loop as soon as streaming starts, so it is not fully loaded
		// on return.
		while (!IsReady && !IsStreaming && HasPendingWork)
		{
			// Waiting first lets PumpLoad see the finished manifest. A worker failure is rethrown
			// here, and a cancelled token ends the wait with an exception.
			_preparation?.Wait(token);
			PumpLoad();
		}
	}

	private static ManifestPreparation ReadManifest(IBoundedContentProvider provider, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		// The manifest is capped at 4 MiB and read without a hash check, unlike the instance file,
		// which must match the sha256 the manifest names.
		byte[] bytes = IndependentPalaceImportedAssetManifest.Read(provider, "scene.json", 4 * 1024 * 1024,
			cancellation: token);
		var scene = ParseScene(bytes);
		token.ThrowIfCancellationRequested();
		// A scene without instances gets an empty definition rather than null.
		var instances = scene.Instances is null ? new InstanceDefinition([], [])
			: ParseInstances(IndependentPalaceImportedAssetManifest.Verified(provider, scene.Instances.Path,
				scene.Instances.Sha256, 4 * 1024 * 1024, token));
		var surfaces = scene.Surfaces is null ? null
			: IndependentPalaceSurfaceLibrary.ReadDefinition(provider, scene.Surfaces, token);
		// The manifest identity is the SHA-256 of its raw bytes, written as 64 lowercase hex
		// characters.
		return new ManifestPreparation(scene, instances, surfaces,
			Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
	}
}
