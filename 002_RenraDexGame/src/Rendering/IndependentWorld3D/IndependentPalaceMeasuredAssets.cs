/*
 * Loads a measured 3D scene and keeps it resident: manifests are parsed and checked, then each
 * asset is decoded on a worker task and uploaded to the GPU in slices of about 2 ms per PumpLoad
 * call. A single _preparation task slot and four upload slots (_upload, _earthUpload,
 * _surfaceUpload, _environmentUpload) decide what PumpLoad does next, and ScheduleNext or
 * ScheduleStreaming refills the task slot after each step. In full mode, banks, prototypes, earth,
 * surface maps and environment load in that order, and then placements are built. In streaming
 * mode, the common assets load first; after that, spatial entries are loaded and evicted according
 * to the view set by SetStreamingView, and Parts and Placements are rebuilt. Texture, geometry and
 * vertex budgets are enforced at each step, and any failure disposes the whole object.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

internal sealed partial class IndependentPalaceMeasuredAssets : IDisposable
{
	/// <summary>
	/// Total texture residency limit of 2 GiB (2^31 bytes). CheckTextureBudget compares
	/// TextureBytes plus each pending upload against it.
	/// </summary>
	internal const long MaximumTextureBytes = 2147483648;
	/// <summary>
	/// Limit for GeometryBytes, the sum of uploaded model geometry. AddModel and AddStreamingModel
	/// check it as each model arrives.
	/// </summary>
	internal const long MaximumGeometryBytes = 2147483648;
	/// <summary>
	/// Vertex limit. ParseScene checks it against the declared vertex counts; AddModel and
	/// AddStreamingModel check it again against the actual LOD0 vertex counts of uploaded banks.
	/// </summary>
	internal const long MaximumStaticVertices = 32000000;
	/// <summary>
	/// Every uploaded asset currently owned, banks and prototypes alike. Dispose releases them,
	/// eviction removes them, and AssetCount reports their number.
	/// </summary>
	private readonly List<IndependentPalaceImportedAsset> _models;
	private readonly IndependentPalaceTexturePool _textures;
	private readonly IndependentPalaceSharedImages _sharedImages;
	private readonly GraphicsDevice _device;
	private readonly IBoundedContentProvider _provider;
	private readonly bool _ownsProvider;
	private readonly CancellationTokenSource _cancellation;
	private SceneDefinition? _scene;
	private InstanceDefinition? _instances;
	/// <summary>
	/// The single background task slot. Its result type (manifest, prepared model, surface map,
	/// earth texture or environment) selects the branch PumpLoad takes, and nothing new is
	/// scheduled while it is set.
	/// </summary>
	private Task<object>? _preparation;
	/// <summary>
	/// The one model upload in progress. While it is set, PumpLoad leaves a completed preparation
	/// unread, so the next model can decode while this one uploads.
	/// </summary>
	private IndependentPalaceImportedAsset.Upload? _upload;
	private IEnumerator<bool>? _earthUpload;
	private IEnumerator<bool>? _surfaceUpload;
	private IEnumerator<bool>? _environmentUpload;
	/// <summary>
	/// Maps a prototype id to its uploaded model. Placement building looks models up here, and
	/// IsVerifiedPrototype checks against it.
	/// </summary>
	private readonly Dictionary<string, IndependentPalaceImportedAsset> _prototypes;
	/// <summary>
	/// Sum of LOD0 vertex counts of the uploaded banks; prototypes add nothing here.
	/// </summary>
	private long _actualVertices;
	/// <summary>
	/// _nextBank and _nextPrototype count models already received, while _scheduledModels counts
	/// preparations issued. Results arrive in scheduling order, so the received counters identify
	/// which manifest entry the next model belongs to.
	/// </summary>
	private int _nextBank;
	private int _nextPrototype;
	private int _nextPlacement;
	private int _nextSurface;
	private int _scheduledModels;
	private bool _earthScheduled;
	private bool _environmentScheduled;
	private bool _disposed;
	public readonly List<BankPart> Parts;
	public readonly List<Placement> Placements;
	private readonly bool _spatialRequested;
	private IndependentPalaceSpatialResidency? _spatial;
	/// <summary>
	/// Holds the last view given before the scene was parsed, so that InitializeStreaming can apply
	/// it once _spatial exists.
	/// </summary>
	private (BoundingBox Required, BoundingBox Prefetch, BoundingBox Retain)? _streamView;
	private readonly Dictionary<string, IndependentPalaceImportedAsset> _streamModels;
	private readonly HashSet<string> _streamResident;
	private readonly HashSet<string> _streamInFlight;
	/// <summary>
	/// The entry whose preparation task is running. It moves to _streamUploading when its Prepared
	/// result starts uploading, so validation and AddStreamingModel know which entry the data
	/// belongs to.
	/// </summary>
	private IndependentPalaceSpatialResidency.Entry? _streamPreparing;
	private IndependentPalaceSpatialResidency.Entry? _streamUploading;
	/// <summary>
	/// Set once the earth texture, every surface map and the environment have finished in streaming
	/// mode; spatial entries are scheduled only after that.
	/// </summary>
	private bool _streamCommonReady;
	internal IndependentPalaceWaterLayout WaterLayout { get; private set; }
	/// <summary>
	/// Rebuilds the water layout from every part flagged as water. The result depends on which
	/// banks are currently in Parts.
	/// </summary>
	private void RefreshWaterLayout() => WaterLayout = IndependentPalaceWaterLayout.Create(
		Parts.Where(static p => p.Water).Select(static p => (p.BankPath, p.Part.Mesh.Bounds)));
	public Texture2D? Earth { get; private set; }
	public IndependentPalaceSurfaceLibrary Surfaces { get; }
	public IndependentPalaceMeasuredEnvironment Environment { get; }
	public string? SceneSha256 { get; private set; }

	/// <summary>
	/// Returns true only when the manifest is loaded, the model is the very instance registered
	/// under the id, and that id's manifest hash matches the given hash ignoring case. An id with
	/// no manifest entry gives false.
	/// </summary>
	internal bool IsVerifiedPrototype(IndependentPalaceImportedAsset model, string id, string sha256)
	{
		if (_instances is null || !_prototypes.TryGetValue(id, out var expected) || !ReferenceEquals(model, expected))
			return false;
		for (var index = 0; index < _instances.Prototypes.Count; index++)
		{
			var manifest = _instances.Prototypes[index];
			if (manifest.Id == id)
				return string.Equals(manifest.Sha256, sha256, StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}
	public long GeometryBytes { get; private set; }
	/// <summary>
	/// Sums the pooled textures, eight bytes for each model, the earth texture, the surface library
	/// and the environment. This is the resident figure passed to CheckTextureBudget.
	/// </summary>
	public long TextureBytes => _textures.Bytes + _models.Count * 8L +
		(Earth is null ? 0 : IndependentPalaceTexturePool.Size(Earth)) + Surfaces.Bytes + Environment.Bytes;
	public int SharedTextures => _textures.Count;
	public int AssetCount => _models.Count;
	public int BankCount { get; private set; }
	public bool IsReady { get; private set; }
	/// <summary>
	/// The count covers banks plus prototypes. For example, 3 banks and 5 prototypes with 4
	/// uploaded reads "4/8 assets".
	/// </summary>
	public string LoadStatus => !IsReady
		? _scene is null ? "Loading 3D world: reading scene"
			: $"Loading 3D world: {_models.Count}/{_scene.Banks.Count + _instances!.Prototypes.Count} assets"
		: "3D world ready";

	internal sealed record Reference(string Path, string Sha256);
	/// <summary>
	/// Bounds, Terrain and Water are filled only for schema 2 (spatial) scenes; schema 1 derives
	/// terrain and water in AddModel.
	/// </summary>
	internal sealed record BankReference(string Path, string Sha256, long Vertices,
		BoundingBox? Bounds = null, bool Terrain = false, bool Water = false);
	internal sealed record SceneDefinition(IReadOnlyList<BankReference> Banks, Reference? Instances,
		Reference Earth, Reference? Surfaces = null, Reference? Environment = null, bool Streaming = false);
	/// <summary>
	/// FitBounds and Bounds are either both present or both absent, as ParseInstances enforces.
	/// </summary>
	internal sealed record Prototype(string Id, string Path, string Sha256,
		BoundingBox? FitBounds = null, BoundingBox? Bounds = null);
	/// <summary>
	/// Height is the target vertical extent after fitting. Rotation is in degrees about the Y axis,
	/// as Fit converts it with ToRadians.
	/// </summary>
	internal sealed record PlacementDefinition(string Model, Vector3 Position, float Height, float Rotation);
	internal sealed record InstanceDefinition(IReadOnlyList<Prototype> Prototypes, IReadOnlyList<PlacementDefinition> Placements);
	/// <summary>
	/// Normal holds the inverse-transpose of World, and Sphere is the model bounds transformed into
	/// world space.
	/// </summary>
	internal sealed record Placement(IndependentPalaceImportedAsset Model,
		Matrix World, Matrix Normal, BoundingSphere Sphere, float Height);
	internal sealed record BankPart(IndependentPalaceImportedAsset.Part Part, bool Terrain,
		bool Water, string BankPath);

	/// <summary>
	/// Result of the manifest task: the parsed scene, the instances, the optional surface
	/// definition and the scene hash.
	/// </summary>
	private sealed record ManifestPreparation(SceneDefinition Scene, InstanceDefinition Instances,
		IndependentPalaceSurfaceLibrary.Definition? Surfaces, string Hash);

	/// <summary>
	/// Each call advances one step: it consumes a finished preparation, or advances one upload slot
	/// for up to 2 ms, or services streaming, or builds a batch of placements. Callers must call it
	/// repeatedly until IsReady; in streaming mode they keep calling it after that.
	/// </summary>
	public void PumpLoad()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		// In full mode nothing remains once ready. In streaming mode, loading and eviction
		// continue for as long as the view changes.
		if (IsReady && !IsStreaming)
			return;
		try
		{
			var clock = Stopwatch.StartNew();
			if (_preparation is not null && _upload is null)
			{
				if (!_preparation.IsCompleted) return;
				// GetResult rethrows any fault or cancellation from the worker, which reaches the
				// catch below and disposes everything.
				var completed = _preparation.GetAwaiter().GetResult();
				_preparation = null;
				if (completed is ManifestPreparation manifest)
				{
					_scene = manifest.Scene;
					_instances = manifest.Instances;
					SceneSha256 = manifest.Hash;
					if (manifest.Surfaces is not null)
						Surfaces.Initialize(manifest.Surfaces);
					// The streaming state needs the scene and instances, so it is built here
					// before the first asset is scheduled.
					InitializeStreaming();
					ScheduleNext();
					return;
				}
				if (completed is IndependentPalaceImportedAsset.Prepared parts)
				{
					// Prepared data is checked against the manifest before any GPU memory is
					// committed.
					if (IsStreaming) ValidateStreamingPrepared(parts);
					else if (_scene!.Streaming) ValidateFullSpatialPrepared(parts);
					// Estimates new texture memory for this model. Each distinct texture object
					// counts once, and textures without a key always count. Keyed textures count
					// only if the pool lacks the key and it has not been seen earlier in this
					// model. For example, Color and Normal sharing an unpooled key are counted
					// once.
					var seenTextures = new HashSet<IndependentPalacePreparedTexture>();
					var pendingKeys = new HashSet<string>(StringComparer.Ordinal);
					var additionalTextureBytes = 0L;
					foreach (var material in parts.Materials)
					{
						foreach (var texture in new[] { material.Color, material.Normal, material.MetalRough })
						{
							if (!seenTextures.Add(texture))
								continue;
							if (texture.Key is null
								|| (!_textures.TryGet(texture.Key, out _) && pendingKeys.Add(texture.Key)))
							{
								additionalTextureBytes += texture.Description.Bytes;
							}
						}
					}
					CheckTextureBudget(TextureBytes, additionalTextureBytes);
					// Once the upload exists, ScheduleNext receives the parts so that their
					// texture keys count as resident for the next preparation, which can then run
					// during this upload.
					_upload = new(_device, parts, _textures);
					// Hands the entry identity from the preparing slot to the uploading slot.
					if (IsStreaming) { _streamUploading = _streamPreparing; _streamPreparing = null; }
					ScheduleNext(parts);
					return;
				}
				if (completed is IndependentPalaceSurfaceLibrary.PreparedMap surfaceMap)
				{
					CheckTextureBudget(TextureBytes, surfaceMap.Texture.Description.Bytes);
					_surfaceUpload = Surfaces.UploadMap(_device, surfaceMap).GetEnumerator();
					return;
				}
				if (completed is IndependentPalacePreparedTexture earth)
				{
					var info = earth.Description;
					CheckTextureBudget(TextureBytes, info.Bytes);
					// The earth texture is created with mipmaps at the prepared size and format,
					// then filled by the enumerator across later calls.
					Earth = new(_device, info.Width, info.Height, true, info.Format);
					_earthUpload = earth.Upload(Earth).GetEnumerator();
					return;
				}
				if (completed is IndependentPalaceMeasuredEnvironment.Prepared environment)
				{
					// Reserves a fixed byte count for the environment rather than reading a size
					// from the prepared data.
					CheckTextureBudget(TextureBytes, 349528);
					_environmentUpload = Environment.Upload(_device, environment).GetEnumerator();
					return;
				}
			}

			if (_upload is not null)
			{
				// Advances the upload until it reports completion or 2 ms pass; `continue` jumps
				// to the time check. On completion, the asset is taken out before the upload
				// helper is disposed.
				do
				{
					if (!_upload.Advance()) continue;
					var asset = _upload.Take();
					_upload.Dispose();
					_upload = null;
					AddModel(asset);
					ScheduleNext();
					return;
				}
				while (clock.Elapsed.TotalMilliseconds < 2);
				return;
			}

			// The earth upload runs in 2 ms slices. When the enumerator ends it is disposed, and
			// the next preparation is scheduled in the same call.
			if (_earthUpload is not null)
			{
				do
				{
					if (!_earthUpload.MoveNext())
					{
						_earthUpload.Dispose();
						_earthUpload = null;
						break;
					}
				}
				while (clock.Elapsed.TotalMilliseconds < 2);
				if (_earthUpload is not null)
					return;
				ScheduleNext();
				return;
			}

			if (_surfaceUpload is not null)
			{
				do
				{
					// The surface upload runs in 2 ms slices. Incrementing _nextSurface on
					// completion makes the scheduler move to the next map.
					if (_surfaceUpload.MoveNext()) continue;
					_surfaceUpload.Dispose();
					_surfaceUpload = null;
					_nextSurface++;
					ScheduleNext();
					return;
				}
				while (clock.Elapsed.TotalMilliseconds < 2);
				return;
			}

			if (_environmentUpload is not null)
			{
				do
				{
					if (_environmentUpload.MoveNext()) continue;
					_environmentUpload.Dispose();
					_environmentUpload = null;
					ScheduleNext();
					return;
				}
				while (clock.Elapsed.TotalMilliseconds < 2);
				return;
			}

			if (IsStreaming)
			{
				ServiceStreaming();
				return;
			}

			// Full mode reaches this point only when no slot is busy. Placements are built 64 per
			// call, so 150 placements take three calls (64, 64, 22).
			var stop = Math.Min(_nextPlacement + 64, _instances!.Placements.Count);
			while (_nextPlacement < stop)
			{
				var source = _instances.Placements[_nextPlacement++];
				// Every placement id was checked against the prototypes in ParseInstances, and
				// every prototype was uploaded before this point.
				var model = _prototypes[source.Model];
				var world = Fit(model.FitBounds, source);
				var sphere = BoundingSphere.CreateFromBoundingBox(model.Bounds).Transform(world);
				Placements.Add(new(model, world,
					Matrix.Transpose(Matrix.Invert(world)), sphere, source.Height));
			}
			if (_nextPlacement < _instances.Placements.Count)
				return;
			// A final budget check precedes dropping the shared images, since no further
			// preparation will use them.
			CheckTextureBudget(TextureBytes, 0);
			_sharedImages.Dispose();
			IsReady = true;
		}
		catch
		{
			// Any failure tears the object down before rethrowing, so later calls throw
			// ObjectDisposedException.
			Dispose();
			throw;
		}
	}

	/// <summary>
	/// Full-mode order: banks, then prototypes, then a wait for the last upload, then the water
	/// check and earth, then each surface map, then the environment. Streaming mode delegates to
	/// ScheduleStreaming.
	/// </summary>
	private void ScheduleNext(IndependentPalaceImportedAsset.Prepared? uploading = null)
	{
		if (IsStreaming)
		{
			ScheduleStreaming(uploading);
			return;
		}
		if (_preparation is not null)
			return;
		var token = _cancellation.Token;
		var provider = _provider;
		string path;
		string hash;
		if (_scheduledModels < _scene!.Banks.Count)
		{
			var bank = _scene.Banks[_scheduledModels++];
			path = bank.Path;
			hash = bank.Sha256;
		}
		else if (_scheduledModels < _scene.Banks.Count + _instances!.Prototypes.Count)
		{
			var prototype = _instances.Prototypes[_scheduledModels++ - _scene.Banks.Count];
			path = prototype.Path;
			hash = prototype.Sha256;
		}
		else if (uploading is not null)
		{
			return;
		}
		else if (_earthScheduled)
		{
			if (_nextSurface < Surfaces.MapCount)
			{
				var source = Surfaces.Source!;
				var index = _nextSurface;
				_preparation = Task.Run<object>(() =>
					IndependentPalaceSurfaceLibrary.PrepareMap(provider, source, index, token));
				return;
			}
			if (!_environmentScheduled && _scene.Environment is not null)
			{
				_environmentScheduled = true;
				var source = _scene.Environment;
				_preparation = Task.Run<object>(() =>
					IndependentPalaceMeasuredEnvironment.Prepare(provider, source, token));
			}
			return;
		}
		else
		{
			// A schema 1 scene must end up with exactly one part classified as water; spatial
			// scenes had their water banks checked in ParseScene.
			if (!_scene.Streaming
				&& Parts.Count(static p => p.Water) != 1)
				throw new InvalidDataException("Measured scene requires exactly one wide, below-ground water surface.");
			RefreshWaterLayout();
			if (WaterLayout.Count == 0)
				throw new InvalidDataException("Measured scene requires an uploaded water surface.");
			_earthScheduled = true;
			var source = _scene.Earth;
			_preparation = Task.Run<object>(() =>
			{
				token.ThrowIfCancellationRequested();
				// The earth image is read through a hash-verified read capped at 16 MiB and
				// decoded on the worker.
				using var stream = new MemoryStream(IndependentPalaceImportedAssetManifest.Verified(
					provider, source.Path, source.Sha256,
					16 * 1024 * 1024, default), false);
				return IndependentPalacePreparedTexture.Rgba(null, stream, true, token,
					2048, false, 0);
			});
			return;
		}
		// Tells Prepare which texture keys already exist: the pool snapshot plus any keys the
		// current upload is about to add.
		var resident = new Dictionary<string, IndependentPalacePreparedTexture.Info>(_textures
			.Snapshot(), StringComparer.Ordinal);
		if (uploading is not null)
			foreach (var material in uploading.Materials)
				foreach (var texture in new[] { material.Color, material.Normal, material.MetalRough })
					if (texture.Key is not null) resident.TryAdd(texture.Key, texture.Description);
		_preparation = Task.Run<object>(() => IndependentPalaceImportedAsset.Prepare(
			path, hash, provider, resident, token, _sharedImages));
	}

	/// <summary>
	/// Assigns each arriving model to the next bank, or to the next prototype once all banks are
	/// in, following scheduling order. The geometry total is checked after adding.
	/// </summary>
	private void AddModel(IndependentPalaceImportedAsset model)
	{
		if (IsStreaming)
		{
			AddStreamingModel(model);
			return;
		}
		_models.Add(model);
		GeometryBytes += model.GeometryBytes;
		if (GeometryBytes > MaximumGeometryBytes)
			throw new InvalidDataException("Measured scene exceeds shared geometry residency.");
		if (_nextBank < _scene!.Banks.Count)
		{
			var bank = _scene.Banks[_nextBank++];
			BankCount++;
			_actualVertices += model.Lods[0].Parts.Sum(p => (long)p.Mesh.Vertices.VertexCount);
			if (_actualVertices > MaximumStaticVertices)
				throw new InvalidDataException("Measured scene exceeds the aggregate vertex budget.");
			// Schema 2 takes terrain and water flags from the manifest. Schema 1 infers terrain
			// from the path prefix.
			var terrainBank = _scene.Streaming
				? bank.Terrain
				: bank.Path.StartsWith("pilot-terrain-", StringComparison.Ordinal);
			foreach (var part in model.Lods[0].Parts)
			{
				var bounds = part.Mesh.Bounds;
				// Schema 1 counts a part as water when it lies wholly below Y = 0 and spans more
				// than 200 units in both X and Z. For example, bounds (-300,-5,-300) to
				// (300,-1,300) qualify.
				var water = _scene.Streaming
					? bank.Water
					: bounds.Max.Y < 0 && bounds.Max.X - bounds.Min.X > 200 && bounds.Max.Z - bounds.Min.Z > 200;
				Parts.Add(new(part, terrainBank, water, bank.Path));
			}
		}
		else
		{
			_prototypes.Add(_instances!.Prototypes[_nextPrototype++].Id, model);
		}
	}

	/// <summary>
	/// Parses and validates the scene manifest. Anything that does not match an accepted convention
	/// raises InvalidDataException.
	/// </summary>
	internal static SceneDefinition ParseScene(byte[] bytes)
	{
		if (bytes.Length > 4 * 1024 * 1024)
			throw new InvalidDataException("Measured scene metadata exceeds 4 MiB.");
		return Parse(bytes, root =>
		{
			var schema = root.GetProperty("schema").GetInt32();
			// Schema 2 marks a spatial (streamed) scene, which also requires the streaming block
			// below. Schema 1 is also limited to 256 KiB.
			var spatial = schema == 2;
			if (schema is not (1 or 2))
			{
				throw new InvalidDataException("Unsupported measured scene authoring convention.");
			}
			if (root.GetProperty("worldTransform").GetString() != "Identity"
				|| !spatial && bytes.Length > 256 * 1024)
				throw new InvalidDataException("Unsupported measured scene authoring convention.");
			if (spatial)
			{
				var spatialConvention = root.GetProperty("streaming");
				if (spatialConvention.GetProperty("version").GetInt32() != 1
					|| spatialConvention.GetProperty("cellSize").GetInt32() != 64)
					throw new InvalidDataException("Unsupported measured spatial convention.");
			}
			var assets = root.GetProperty("assets");
			var assetCount = assets.GetArrayLength();
			// Bank count must be at least one and at most 128, or 8192 for spatial scenes.
			if (assetCount < 1 || assetCount > (spatial ? 8192 : 128))
				throw new InvalidDataException("Measured scene bank count exceeds its budget.");
			var banks = new List<BankReference>();
			var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var total = 0L;
			foreach (var entry in assets.EnumerateArray())
			{
				var bank = ReadReference(entry, ".glb");
				// Accepts a bank path that is a single segment, or matches one of the date-stamped
				// folder patterns below, or (for spatial scenes only) is streaming/banks/<name>
				// with at most 160 ASCII letters, digits, '-', '.' or '_'. The quoted prefix in
				// each TryParseExact format means the folder must be that literal followed by a
				// valid yyyyMMdd date.
				var parts = bank.Path.Split('/');
				var detailsBank = parts.Length == 3
					&& parts[1] == "rocks"
					&& parts[2].StartsWith("rock-details-", StringComparison.Ordinal)
					&& DateTime.TryParseExact(parts[0], "'surface-details-'yyyyMMdd",
						CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
				var grassBank = parts.Length == 4
					&& parts[1] == "botanical"
					&& parts[2] == "assets"
					&& parts[3].StartsWith("botanical-short-grass-",
						StringComparison.Ordinal)
					&& DateTime.TryParseExact(parts[0], "'realism-sector-'yyyyMMdd",
						CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
				var vegetationBank = parts.Length == 4
					&& parts[1] == "vegetation"
					&& parts[2] == "assets"
					&& (parts[3].StartsWith("living-meadow-", StringComparison.Ordinal)
						|| parts[3] == "living-flower-islands.glb")
					&& DateTime.TryParseExact(parts[0], "'living-ground-'yyyyMMdd",
						CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
					|| parts.Length == 3
					&& parts[1] == "ground-scatter"
					&& parts[2] == "civic-ground-scatter.glb"
					&& DateTime.TryParseExact(parts[0], "'living-ground-'yyyyMMdd",
						CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
				var fullmapFinishBank = parts.Length == 3
					&& parts[1] == "assets"
					&& parts[2].StartsWith("fullmap-", StringComparison.Ordinal)
					&& DateTime.TryParseExact(parts[0], "'fullmap-finish-'yyyyMMdd",
						CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
				var spatialBank = spatial
					&& parts.Length == 3
					&& parts[0] == "streaming"
					&& parts[1] == "banks"
					&& parts[2].Length <= 160
					&& parts[2].All(static c => char.IsAsciiLetterOrDigit(c)
						|| c is '-' or '.' or '_');
				// `&&` binds tighter than `||`, so paths.Add runs only for accepted paths. A
				// duplicate path, compared ignoring case, is also rejected.
				if (parts.Length != 1
					&& !detailsBank && !grassBank && !vegetationBank
					&& !fullmapFinishBank && !spatialBank
					|| !paths.Add(bank.Path))
					throw new InvalidDataException("Measured banks require distinct package-local GLB paths in an approved authoring namespace.");
				// Each bank must declare 1 to MaximumStaticVertices vertices, and the running
				// total must stay within the limit. Banks of 20M and 15M fail on the second.
				var vertices = entry.GetProperty("vertices").GetInt64();
				if (vertices < 1 || vertices > MaximumStaticVertices
					|| (total += vertices) > MaximumStaticVertices)
					throw new InvalidDataException("Measured scene exceeds the aggregate vertex budget.");
				banks.Add(new(bank.Path, bank.Sha256, vertices,
					spatial ? ReadBounds(entry.GetProperty("bounds")) : null,
					spatial && entry.GetProperty("terrain").GetBoolean(),
					spatial && entry.GetProperty("water").GetBoolean()));
			}
			if (spatial)
			{
				// Spatial scenes need one or two water banks, none of them also terrain. Building
				// a throwaway water layout validates their bounds.
				var waterBanks = banks.Count(static b => b.Water);
				if (waterBanks is < 1 or > 2
					|| banks.Any(static b => b.Water && b.Terrain))
					throw new InvalidDataException("Spatial scene requires one or two explicit non-terrain water banks.");
				IndependentPalaceWaterLayout.Create(banks.Where(static b => b.Water)
					.Select(static b => (b.Path, b.Bounds!.Value)));
			}
			Reference? instances = null;
			if (root.TryGetProperty("instances", out var instanceEntry))
			{
				instances = ReadReference(instanceEntry, ".json");
				if (instances.Path.Contains('/'))
					throw new InvalidDataException("Instance manifest must be a package-local filename.");
			}
			var earth = ReadReference(root.GetProperty("earth"), ".png");
			if (earth.Path != "materials/earth-basecolor.png")
				throw new InvalidDataException("Unexpected measured earth material path.");
			Reference? surfaces = null;
			if (root.TryGetProperty("surfaces", out var surfaceEntry))
			{
				surfaces = ReadReference(surfaceEntry, ".json");
				if (surfaces.Path != "surfaces/manifest.json")
					throw new InvalidDataException("Unexpected measured surface manifest path.");
			}
			Reference? environment = null;
			if (root.TryGetProperty("environment", out var environmentEntry))
			{
				environment = ReadReference(environmentEntry, ".fcenv");
				var environmentParts = environment.Path.Split('/');
				if (environmentParts.Length != 3
					|| environmentParts[1] != "lighting"
					|| environmentParts[2] != "daylight-environment.fcenv"
					|| !DateTime.TryParseExact(environmentParts[0],
						"'realism-sector-'yyyyMMdd", CultureInfo.InvariantCulture,
						DateTimeStyles.None, out _))
					throw new InvalidDataException("Unexpected measured daylight environment path.");
			}
			return new SceneDefinition(banks, instances, earth, surfaces, environment,
				spatial);
		});
	}

	/// <summary>
	/// Limits the instance manifest to 48 models and 5000 placements. Ids must be unique and 1 to
	/// 128 characters long, and each path must be models/&lt;id&gt;/lod0.glb.
	/// </summary>
	internal static InstanceDefinition ParseInstances(byte[] bytes) => Parse(bytes, root =>
	{
		var models = root.GetProperty("models");
		var placements = root.GetProperty("placements");
		if (models.GetArrayLength() > 48 || placements.GetArrayLength() > 5000)
			throw new InvalidDataException("Measured instances exceed the package budget.");
		var prototypes = new List<Prototype>();
		var ids = new HashSet<string>(StringComparer.Ordinal);
		var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var entry in models.EnumerateArray())
		{
			var id = entry.GetProperty("id").GetString() ?? "";
			if (id.Length is < 1 or > 128 || !ids.Add(id))
				throw new InvalidDataException("Invalid or duplicate measured prototype identifier.");
			var reference = ReadReference(entry, ".glb");
			var parts = reference.Path.Split('/');
			if (parts.Length != 3 || parts[0] != "models" || parts[1] != id
				|| parts[2] != "lod0.glb" || !files.Add(reference.Path))
				throw new InvalidDataException("Measured prototypes require models/id/lod0.glb package paths.");
			var fitBounds = entry.TryGetProperty("fitBounds", out var fitEntry)
				? ReadBounds(fitEntry) : (BoundingBox?)null;
			var bounds = entry.TryGetProperty("bounds", out var boundsEntry)
				? ReadBounds(boundsEntry) : (BoundingBox?)null;
			if (fitBounds.HasValue != bounds.HasValue)
				throw new InvalidDataException("Prototype spatial metadata must provide both bounds.");
			prototypes.Add(new(id, reference.Path, reference.Sha256, fitBounds, bounds));
		}
		var records = new List<PlacementDefinition>();
		foreach (var entry in placements.EnumerateArray())
		{
			var model = entry.GetProperty("model").GetString() ?? "";
			// Placements may only name prototypes declared above, since the ids set is complete
			// before this loop.
			if (!ids.Contains(model))
				throw new InvalidDataException("Measured placement references an unknown prototype.");
			var position = entry.GetProperty("position");
			if (position.GetArrayLength() != 3)
				throw new InvalidDataException("Measured placement requires three coordinates.");
			var p = new Vector3(position[0].GetSingle(), position[1].GetSingle(),
				position[2].GetSingle());
			var height = entry.GetProperty("height").GetSingle();
			var rotation = entry.GetProperty("rotation").GetSingle();
			// Coordinates must be finite and within ±10000. Height must be in (0, 40], and
			// rotation finite and within ±36000 degrees.
			if (!Finite(p) || !float.IsFinite(height) || height is <= 0 or > 40
				|| !float.IsFinite(rotation) || Math.Abs(p.X) > 10000
				|| Math.Abs(p.Y) > 10000 || Math.Abs(p.Z) > 10000 || Math.Abs(rotation) > 36000)
				throw new InvalidDataException("Measured placement has invalid scale or coordinates.");
			records.Add(new(model, p, height, rotation));
		}
		return new InstanceDefinition(prototypes, records);
	});

	/// <summary>
	/// Builds a world matrix that puts the bottom-centre of the bounds at the origin, scales the
	/// box height to placement.Height, rotates about Y, then moves it to Position. XNA row-vector
	/// matrices apply these left to right. For example, bounds Y from 2 to 6 with height 10 give a
	/// scale of 2.5.
	/// </summary>
	internal static Matrix Fit(BoundingBox bounds, PlacementDefinition placement)
	{
		var sourceHeight = bounds.Max.Y - bounds.Min.Y;
		if (!Finite(bounds.Min) || !Finite(bounds.Max)
			|| !float.IsFinite(sourceHeight) || sourceHeight <= 0.000001f
			|| !float.IsFinite(placement.Height) || placement.Height <= 0)
			throw new InvalidDataException("Measured prototype cannot be fitted to a physical height.");
		var center = (bounds.Min + bounds.Max) * 0.5f;
		var scale = placement.Height / sourceHeight;
		if (!float.IsFinite(scale) || scale <= 0)
			throw new InvalidDataException("Measured prototype fit is not finite.");
		return Matrix.CreateTranslation(-center.X, -bounds.Min.Y, -center.Z)
			* Matrix.CreateScale(scale)
			* Matrix.CreateRotationY(MathHelper.ToRadians(placement.Rotation))
			* Matrix.CreateTranslation(placement.Position);
	}

	/// <summary>
	/// The path must pass relative-path validation and end with the extension (ordinal comparison).
	/// The hash must be exactly 64 hex digits in either case.
	/// </summary>
	private static Reference ReadReference(JsonElement entry, string extension)
	{
		var path = entry.GetProperty("path").GetString() ?? "";
		var sha256 = entry.GetProperty("sha256").GetString() ?? "";
		BoundedContentPath.ValidateRelative(path, false);
		if (!path.EndsWith(extension, StringComparison.Ordinal) || sha256.Length != 64
			|| !sha256.All(Uri.IsHexDigit))
			throw new InvalidDataException("Invalid measured package identity: " + path);
		return new(path, sha256);
	}
	private static BoundingBox ReadBounds(JsonElement entry)
	{
		var minimum = entry.GetProperty("min");
		var maximum = entry.GetProperty("max");
		if (minimum.GetArrayLength() != 3 || maximum.GetArrayLength() != 3)
			throw new InvalidDataException("Spatial bounds require three coordinates.");
		// The box is read as given, and ValidateBox then applies the residency rules to it.
		var box = new BoundingBox(new(
			minimum[0].GetSingle(),minimum[1].GetSingle(),minimum[2].GetSingle()), new(
			maximum[0].GetSingle(),maximum[1].GetSingle(),maximum[2].GetSingle()));
		IndependentPalaceSpatialResidency.ValidateBox(box);
		return box;
	}
	/// <summary>
	/// Parses with a depth limit of 24. JSON errors, missing properties, wrong value kinds and
	/// out-of-range numbers all become one InvalidDataException; InvalidDataException thrown by the
	/// callback passes through unchanged.
	/// </summary>
	private static T Parse<T>(byte[] bytes, Func<JsonElement, T> parse)
	{
		try
		{
			using var document = JsonDocument.Parse(bytes,
				new JsonDocumentOptions { MaxDepth = 24 });
			return parse(document.RootElement);
		}
		catch (Exception exception) when (exception is JsonException
			or InvalidOperationException or KeyNotFoundException
			or FormatException or OverflowException)
		{
			throw new InvalidDataException("Malformed measured scene manifest.", exception);
		}
	}
	internal static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
	/// <summary>
	/// The check avoids overflow by comparing additional with the room left instead of summing. For
	/// example, resident 2,000,000,000 leaves 147,483,648 bytes, so adding 200,000,000 fails.
	/// </summary>
	internal static void CheckTextureBudget(long resident, long additional)
	{
		if (resident < 0 || additional < 0 || resident > MaximumTextureBytes
			|| additional > MaximumTextureBytes - resident)
			throw new InvalidDataException("Measured scene exceeds total shared texture residency.");
	}
	/// <summary>
	/// Safe to call repeatedly. If a worker task is still running, the shared images, owned
	/// provider and cancellation source are disposed in a continuation once it ends, because the
	/// task still holds them. GPU resources are released at once.
	/// </summary>
	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		IsReady = false;
		_cancellation.Cancel();
		var pending = _preparation;
		_preparation = null;
		var provider = _ownsProvider ? _provider as IDisposable : null;
		var cancellation = _cancellation;
		var sharedImages = _sharedImages;
		if (pending is null || pending.IsCompleted)
		{
			// Reading Exception marks any fault as observed.
			_ = pending?.Exception;
			sharedImages.Dispose();
			provider?.Dispose();
			cancellation.Dispose();
		}
		else
		{
			_ = pending.ContinueWith(completed =>
			{
				_ = completed.Exception;
				sharedImages.Dispose();
				provider?.Dispose();
				cancellation.Dispose();
			}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
		}
		_upload?.Dispose();
		_upload = null;
		_earthUpload?.Dispose();
		_earthUpload = null;
		_surfaceUpload?.Dispose();
		_surfaceUpload = null;
		_environmentUpload?.Dispose();
		_environmentUpload = null;
		Environment.Dispose();
		foreach (var model in _models)
			model.Dispose();
		_models.Clear();
		_prototypes.Clear();
		Parts.Clear();
		Placements.Clear();
		WaterLayout = IndependentPalaceWaterLayout.Empty;
		Earth?.Dispose();
		Earth = null;
		Surfaces.Dispose();
		_textures.Dispose();
		GeometryBytes = 0;
		BankCount = 0;
		_streamModels.Clear();
		_streamResident.Clear();
		_streamInFlight.Clear();
		_streamPreparing = null;
		_streamUploading = null;
	}

	/// <summary>
	/// Before the scene is parsed, a streaming request is assumed to mean streaming; afterwards,
	/// the scene's own flag decides.
	/// </summary>
	public bool IsStreaming => _spatialRequested
		&& (_scene is null || _scene.Streaming);
	public BoundingBox WorldBounds => _spatial?.WorldBounds ?? default;
	public long EncodedImageBytes => _sharedImages.Bytes;
	/// <summary>
	/// Reports true while a slot is busy or, in full mode, until ready. In streaming mode it stays
	/// true until the common assets are in, a view exists, nothing needs evicting and no entry is
	/// waiting to load.
	/// </summary>
	public bool HasPendingWork => !_disposed && (_scene is null || _preparation is not null
		|| _upload is not null || _earthUpload is not null || _surfaceUpload is not null
		|| _environmentUpload is not null || (!IsStreaming ? !IsReady
			: !_streamCommonReady || _spatial is null || !_spatial.HasView || NeedsStreamingEviction()
				|| _spatial.Next(_streamResident, _streamInFlight) is not null));
	/// <summary>
	/// Requires required ⊆ prefetch ⊆ retain. Before the scene exists the view is only cached;
	/// afterwards, Parts and readiness are refreshed when the residency reports a change.
	/// </summary>
	public void SetStreamingView(BoundingBox required, BoundingBox prefetch, BoundingBox retain)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!_spatialRequested)
			return;
		IndependentPalaceSpatialResidency.ValidateBox(required);
		IndependentPalaceSpatialResidency.ValidateBox(prefetch);
		IndependentPalaceSpatialResidency.ValidateBox(retain);
		if (!IndependentPalaceSpatialResidency.Contains(prefetch, required)
			|| !IndependentPalaceSpatialResidency.Contains(retain, prefetch))
			throw new InvalidDataException("Streaming footprints must be nested.");
		_streamView = (required, prefetch, retain);
		if (_spatial?.SetView(required, prefetch, retain) == true)
		{
			RefreshStreamingPlacements();
			RefreshStreamingReadiness();
		}
	}
	/// <summary>
	/// Runs once the manifests are parsed; the cached view is replayed so an early SetStreamingView
	/// call is not lost.
	/// </summary>
	private void InitializeStreaming()
	{
		if (!IsStreaming)
			return;
		_spatial = new(_scene!, _instances!);
		if (_streamView is { } cached)
			_spatial.SetView(cached.Required, cached.Prefetch, cached.Retain);
	}
	private void RefreshStreamingReadiness() => IsReady = _spatial!.Ready(
		_streamResident, _streamCommonReady);
	/// <summary>
	/// True when any resident entry lies outside the retain footprint.
	/// </summary>
	private bool NeedsStreamingEviction() => _spatial is
		{ HasView: true } residency && _streamResident.Any(key => !residency.Retain.Contains(key));
	private void ServiceStreaming()
	{
		RefreshStreamingReadiness();
		ScheduleStreaming(null);
		if (_preparation is null && _upload is null)
			_sharedImages.ClearIdle();
	}
	/// <summary>
	/// Order: earth, each surface map, environment, then spatial work. Eviction takes precedence
	/// over loading, so memory is freed before new entries are admitted. An upload in progress does
	/// not block scheduling the next preparation.
	/// </summary>
	private void ScheduleStreaming(IndependentPalaceImportedAsset.Prepared? uploading)
	{
		if (_preparation is not null || _earthUpload is not null || _surfaceUpload is not null
			|| _environmentUpload is not null)
			return;
		var provider = _provider;
		var token = _cancellation.Token;
		if (!_earthScheduled)
		{
			_earthScheduled = true;
			var source = _scene!.Earth;
			_preparation = Task.Run<object>(() =>
			{
				token.ThrowIfCancellationRequested();
				using var stream = new MemoryStream(IndependentPalaceImportedAssetManifest.Verified(
					provider, source.Path, source.Sha256,
					16 * 1024 * 1024, default), false);
				return IndependentPalacePreparedTexture.Rgba(null, stream, true, token,
					2048, false, 0);
			});
			return;
		}
		if (_nextSurface < Surfaces.MapCount)
		{
			var source = Surfaces.Source!;
			var index = _nextSurface;
			_preparation = Task.Run<object>(() =>
				IndependentPalaceSurfaceLibrary.PrepareMap(provider, source, index, token));
			return;
		}
		if (!_environmentScheduled && _scene!.Environment is { } environment)
		{
			_environmentScheduled = true;
			_preparation = Task.Run<object>(() =>
				IndependentPalaceMeasuredEnvironment.Prepare(provider, environment, token));
			return;
		}
		_streamCommonReady = true;
		if (NeedsStreamingEviction())
		{
			if (!IndependentPalaceSpatialResidency.CanEvict(_preparation is not null,
				_upload is not null))
				return;
			EvictStreaming();
			RefreshStreamingReadiness();
			return;
		}
		var next = _spatial!.Next(_streamResident, _streamInFlight);
		RefreshStreamingReadiness();
		if (next is null)
		{
			if (_upload is null)
				_sharedImages.ClearIdle();
			return;
		}
		_streamPreparing = next;
		// Marking the key in flight keeps Next from choosing the same entry again while it loads.
		_streamInFlight.Add(next.Key);
		var resident = new Dictionary<string, IndependentPalacePreparedTexture.Info>(_textures
			.Snapshot(), StringComparer.Ordinal);
		if (uploading is not null)
			foreach (var material in uploading.Materials)
				foreach (var texture in new[] { material.Color, material.Normal, material.MetalRough })
					if (texture.Key is not null)
						resident.TryAdd(texture.Key, texture.Description);
		_preparation = Task.Run<object>(() => IndependentPalaceImportedAsset.Prepare(
			next.Path, next.Sha256, provider, resident, token, _sharedImages));
	}
	/// <summary>
	/// Checks the prepared data against its spatial entry: bounds always, the vertex count and
	/// water layout for banks, and the fit bounds for prototypes.
	/// </summary>
	private void ValidateStreamingPrepared(IndependentPalaceImportedAsset.Prepared prepared)
	{
		var entry = _streamPreparing ?? throw new InvalidOperationException(
			"Spatial preparation lost its identity.");
		IndependentPalaceSpatialResidency.ValidateBounds(entry.Bounds, prepared.Bounds, entry.Path);
		if (entry.Bank)
		{
			if (prepared.Lods[0].Sum(p => (long)p.Vertices.Length) != entry.Vertices)
				throw new InvalidDataException("Spatial bank vertex count differs from its manifest: "
					+ entry.Path);
			if (entry.Water)
				IndependentPalaceWaterLayout.Create([(entry.Path, prepared.Bounds)]);
		}
		else
		{
			IndependentPalaceSpatialResidency.ValidateFit(
				_instances!.Prototypes[entry.PrototypeIndex].FitBounds!.Value,
				prepared.FitBounds, prepared.Bounds, entry.Path);
		}
	}
	/// <summary>
	/// For a spatial scene loaded in full, _nextBank or _nextPrototype still points at this model,
	/// because the previous upload has already been added.
	/// </summary>
	private void ValidateFullSpatialPrepared(IndependentPalaceImportedAsset.Prepared prepared)
	{
		if (_nextBank < _scene!.Banks.Count)
		{
			var bank = _scene.Banks[_nextBank];
			IndependentPalaceSpatialResidency.ValidateBounds(bank.Bounds!.Value, prepared.Bounds, bank.Path);
			if (bank.Water)
				IndependentPalaceWaterLayout.Create([(bank.Path, prepared.Bounds)]);
			if (prepared.Lods[0].Sum(static p => (long)p.Vertices.Length) != bank.Vertices)
				throw new InvalidDataException("Spatial bank vertex count differs from its manifest: "
					+ bank.Path);
		}
		else
		{
			var prototype = _instances!.Prototypes[_nextPrototype];
			if (prototype.Bounds is not { } bounds || prototype.FitBounds is not { } fitBounds)
				throw new InvalidDataException("Spatial prototypes require admission bounds.");
			IndependentPalaceSpatialResidency.ValidateBounds(bounds,
				prepared.Bounds, prototype.Path);
			IndependentPalaceSpatialResidency.ValidateFit(fitBounds,
				prepared.FitBounds, prepared.Bounds, prototype.Path);
		}
	}
	/// <summary>
	/// Both budgets are checked by subtraction so the sums cannot overflow. If registration fails,
	/// the model is disposed unless _models already owns it, which Dispose will handle.
	/// </summary>
	private void AddStreamingModel(IndependentPalaceImportedAsset model)
	{
		var entry = _streamUploading ?? throw new InvalidOperationException(
			"Spatial upload lost its identity.");
		var vertices = entry.Bank ? model.Lods[0].Parts.Sum(p => (long)p.Mesh.Vertices.VertexCount) : 0;
		try
		{
			if (model.GeometryBytes > MaximumGeometryBytes - GeometryBytes
				|| vertices > MaximumStaticVertices - _actualVertices)
				throw new InvalidDataException("Spatial region exceeds measured geometry residency.");
			_streamModels.Add(entry.Key, model);
			_models.Add(model);
			_streamResident.Add(entry.Key);
			GeometryBytes += model.GeometryBytes;
			_actualVertices += vertices;
			if (entry.Bank)
				BankCount++;
			else
				_prototypes.Add(_instances!.Prototypes[entry.PrototypeIndex].Id, model);
		}
		catch
		{
			if (!_models.Contains(model))
				model.Dispose();
			throw;
		}
		// The in-flight mark is cleared only after successful registration. Parts, placements and
		// readiness are then rebuilt around the new model.
		_streamInFlight.Remove(entry.Key);
		_streamUploading = null;
		RefreshStreamingDrawables();
		RefreshStreamingReadiness();
	}
	/// <summary>
	/// Removes and disposes at most one resident entry outside the retain footprint per call, so
	/// three stale entries take three calls.
	/// </summary>
	private void EvictStreaming()
	{
		if (_spatial is not { HasView: true } residency
			|| !IndependentPalaceSpatialResidency.CanEvict(_preparation is not null,
				_upload is not null))
			return;
		var removed = false;
		foreach (var entry in _spatial.Entries)
		{
			if (residency.Retain.Contains(entry.Key)
				|| !_streamModels.Remove(entry.Key, out var model))
				continue;
			GeometryBytes -= model.GeometryBytes;
			_models.Remove(model);
			_streamResident.Remove(entry.Key);
			if (entry.Bank)
			{
				BankCount--;
				_actualVertices -= model.Lods[0].Parts.Sum(p => (long)p.Mesh.Vertices.VertexCount);
			}
			else
			{
				_prototypes.Remove(_instances!.Prototypes[entry.PrototypeIndex].Id);
			}
			model.Dispose();
			removed = true;
			break;
		}
		if (!removed)
			return;
		RefreshStreamingDrawables();
		_sharedImages.ClearIdle();
	}
	/// <summary>
	/// Rebuilds Parts from the resident banks in entry order, then the water layout and placements
	/// that depend on them.
	/// </summary>
	private void RefreshStreamingDrawables()
	{
		Parts.Clear();
		foreach (var entry in _spatial!.Entries)
			if (entry.Bank && _streamModels.TryGetValue(entry.Key, out var model))
				foreach (var part in model.Lods[0].Parts)
					Parts.Add(new(part, entry.Terrain, entry.Water, entry.Path));
		RefreshWaterLayout();
		RefreshStreamingPlacements();
	}
	/// <summary>
	/// Adds a placement only for instances the residency includes whose model is resident, using
	/// the same fit as full mode.
	/// </summary>
	private void RefreshStreamingPlacements()
	{
		Placements.Clear();
		foreach (var instance in _spatial!.Instances)
		{
			if (!_spatial.Includes(instance)
				|| !_streamModels.TryGetValue(instance.Key, out var model))
				continue;
			var source = _instances!.Placements[instance.Index];
			var world = Fit(model.FitBounds, source);
			Placements.Add(new(model, world, Matrix.Transpose(Matrix.Invert(world)),
				BoundingSphere.CreateFromBoundingBox(model.Bounds).Transform(world), source.Height));
		}
	}
}
