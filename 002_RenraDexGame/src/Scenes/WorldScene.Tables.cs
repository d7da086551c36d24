/*
 * Holds WorldScene's static tables and small helpers: companion mesh id sets, scripted probe stage
 * lists, perf test cases, and switches read from environment variables once, when the type is
 * initialized. The probe tables are ordered lists of named steps with durations or capture times.
 * The perf case list is built from those switches, so its contents depend on the process
 * environment at startup. A few instance members read world, settings and model-manager state. The
 * nested reader records the content root and provider at capture time, so later calls can detect
 * that either changed during preparation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Models;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Audio;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.Hair;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        private static readonly string[] ClothOptionsImages =
        {
            "01_Automatic_420x720",
            "02_PreBaked_420x720",
            "03_PreBaked_340x480",
            "04_Automatic_340x480",
        };

        /// <summary>
        /// Seven stages, each pairing a name with a float duration; the durations add up to
        /// 8+7+4+5+2+3+2 = 31.
        /// </summary>
        private static readonly (string Name, float Duration)[] MotionStages =
        {
            ("Walk", 8f), ("Run", 7f), ("AttackLateSteps", 4f), ("Resume", 5f),
            ("Stop", 2f), ("JumpThenRun", 3f), ("TeleportReset", 2f),
        };

        /// <summary>
        /// A sorted ascending copy of LiveCompanionProfile.MeshIds, so the iteration order does not
        /// depend on the order of the source collection.
        /// </summary>
        private static readonly int[] CompanionPerfMeshIds =
            LiveCompanionProfile.MeshIds.Order().ToArray();

        /// <summary>
        /// Read once at type initialization, so later changes to HairGpuPolicy.Enabled do not
        /// change this value.
        /// </summary>
        private static readonly bool CompanionPerfHairRequested =
            HairGpuPolicy.Enabled;

        /// <summary>
        /// Only the exact string "1" turns this on; values such as "true" or "01" leave it off.
        /// </summary>
        private static readonly bool CompanionCacheComparison =
            Environment.GetEnvironmentVariable("COMPANIONS_CACHE_GPU_COMPARISON_PROBE") == "1";

        /// <summary>
        /// Turning on the cache comparison also turns this on, so setting only
        /// COMPANIONS_CACHE_GPU_COMPARISON_PROBE is enough.
        /// </summary>
        private static readonly bool CompanionGpuComparison =
            CompanionCacheComparison ||
            Environment.GetEnvironmentVariable("COMPANIONS_GPU_COMPARISON_PROBE") == "1";

        /// <summary>
        /// Builds one baseline case (count 0, zoom 1), then two cases for each count in 1, 4, 12,
        /// 24 and each zoom in 1 and .7, giving 1 + 4*2*2 = 17 cases. Count is the outer loop, so
        /// cases 2–3 are count 1 at zoom 1 and cases 4–5 are count 1 at zoom .7. In comparison mode
        /// each pair differs only in Gpu (false, then true). Otherwise each pair differs in the
        /// third flag, and Gpu follows ModernSkin8Policy.Enabled.
        /// </summary>
        private static readonly CompanionPerfCase[] CompanionPerfCases =
            new[] { new CompanionPerfCase(0, 1f, true, ModernSkin8Policy.Enabled) }
                .Concat(new[] { 1, 4, 12, 24 }.SelectMany(count => new[] { 1f, .7f }.SelectMany(zoom =>
                    CompanionGpuComparison
                        ? new CompanionPerfCase[]
                        {
                            new(count, zoom, false, false),
                            new(count, zoom, false, true),
                        }
                        : new[]
                        {
                            new CompanionPerfCase(count, zoom, true, ModernSkin8Policy.Enabled),
                            new CompanionPerfCase(count, zoom, false, ModernSkin8Policy.Enabled),
                        })))
                .ToArray();

        private readonly record struct CompanionPerfCase(
            int Count,
            float Zoom,
            bool Original,
            bool Gpu);

        private static readonly Vector2 CurtainLeftEyeOffset = new Vector2(381, 122);
        private static readonly Vector2 CurtainRightEyeOffset = new Vector2(421, 121);

        /// <summary>
        /// If loading fails, the error callback only writes the exception message to the log file.
        /// </summary>
        private static readonly LoadingTipCatalog _loadingTipCatalog = new(
            ReadLoadingTipsContent,
            error => LogFile.Write($"[WorldScene] Failed to load loading_tips.txt: {error.Message}"));

        private static readonly SceneItemComparer _sceneItemComparer = new();

        /// <summary>
        /// Case-insensitive, so "qualarex" and "QUALAREX" both match.
        /// </summary>
        private static readonly HashSet<string> CompanionNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Qualarex", "Lie", "Ying", "Zhen"
        };

        /// <summary>
        /// Holds the same four ids as CompanionMeshIds below.
        /// </summary>
        private static readonly int[] KnownCompanionMeshes = { 50010, 50020, 50030, 50040 };

        private static readonly HashSet<uint> _alwaysDayMaps = new HashSet<uint>
        {
            1010, 1035
        };

        /// <summary>
        /// Evaluated lazily each time it is enumerated, so it reflects the mesh paths loaded at
        /// that moment.
        /// </summary>
        private IEnumerable<ushort> StaffMeshIds
        {
            get
            {
                // A null manager, resource manager, config manager or object config yields an
                // empty sequence here instead of throwing.
                var meshPaths = _characterModelManager?.ResourceManager?.ConfigManager?.ObjConfig?.MeshPaths.Keys
                    ?? Enumerable.Empty<int>();
                // Keeps seven-digit ids whose thousands group is 119 and whose last three digits
                // are nonzero, then returns those last three digits. For example, 1119005 gives
                // 1119005/1000 = 1119, and 1119 % 1000 = 119, so it yields 5. 2119000 is dropped
                // because its last three digits are zero. 1119005 and 2119005 both yield 5, so
                // duplicates can appear.
                return meshPaths
                    .Where(id => id >= 1000000 && id < 10000000 && (id / 1000) % 1000 == 119 && id % 1000 != 0)
                    .Select(id => (ushort)(id % 1000));
            }
        }

        /// <summary>
        /// With no local player, the result is the current map id with coordinates 0, 0.
        /// </summary>
        private (int MapId, int X, int Y) CurrentPvpContext =>
            ((int)_worldState.CurrentMapID, _worldState.LocalPlayer?.X ?? 0, _worldState.LocalPlayer?.Y ?? 0);

        private bool HasReadyCompanion(int id) => _characterModelManager.IsFullCompanionReady(id);

        private void AgreeToVoiceChat()
        {
            // The consent flag is set before Save so that the stored settings include it; voice
            // chat is enabled only when a manager exists.
            PerformanceSettings.VoiceChatConsent = 1;
            PerformanceSettings.Save();
            _voiceChatManager?.Enable();
        }

        private void DeclineVoiceChat()
        {
            // Saves settings without touching VoiceChatConsent, so its stored value stays as it
            // was.
            PerformanceSettings.Save();
        }

        /// <summary>
        /// Returns null when the model manager is absent.
        /// </summary>
        private string CreateMonsterInfo(int meshId) =>
            _characterModelManager?.GetNpcNameByLookface(meshId);

        private void ToggleGmCommandWindow() => _gmCommandWindow?.Toggle();

        private static readonly string[] _noManaLines = new[]
        {
            "Uh, I can't..", "Not enough focus...", "My mana's spent...",
            "I need to recover first...", "No energy left...",
        };

        /// <summary>
        /// Succeeds only when item is an object that has the named property, the property is a JSON
        /// number, it reads as a double, and that double is finite. For example, {"x":"3"} fails
        /// for "x" because the value is a string.
        /// </summary>
        internal static bool TryFiniteNumber(
            JsonElement item,
            string name,
            out double value)
        {
            // Assigned first because an out parameter must be set even when the chain stops before
            // TryGetDouble runs.
            value = 0;
            return item.ValueKind == JsonValueKind.Object &&
                item.TryGetProperty(name, out var property) &&
                property.ValueKind == JsonValueKind.Number &&
                property.TryGetDouble(out value) &&
                double.IsFinite(value);
        }

        /// <summary>
        /// Defaults give a new zone an empty name, an empty polygon and an empty weather array
        /// instead of nulls.
        /// </summary>
        private sealed class WeatherZone
        {
            public string Name { get; set; } = "";
            public bool IsAdditive { get; set; }
            public List<(int x, int y)> Polygon { get; set; } = new();
            public WeatherType[] Weathers { get; set; } = Array.Empty<WeatherType>();
        }

        private sealed record PreparedInventoryUi(
            InventoryChrome.PreparedIcons Icons,
            UiContentReader Reader);

        internal sealed partial class UiContentReader
        {
            /// <summary>
            /// 32 * 1024 * 1024 = 33,554,432 bytes.
            /// </summary>
            private const int MaximumBytes = 32 * 1024 * 1024;
            private readonly string _root;
            private readonly RenraDex.Game.Content.HybridContentProvider _provider;

            private UiContentReader(
                string root,
                RenraDex.Game.Content.HybridContentProvider provider)
            {
                _root = root;
                _provider = provider;
            }

            /// <summary>
            /// The root is normalized first so that later comparisons see the same form. If the
            /// content manager is not initialized, the reader has a null provider, which makes
            /// Validate return at once. Otherwise, inside the provider lifetime, the root is
            /// compared case-insensitively with the current normalized ContentRoot; a mismatch
            /// throws OperationCanceledException, and a match binds the current HybridProvider.
            /// </summary>
            internal static UiContentReader Capture(string root)
            {
                root = Normalize(root);
                if (!RenraDex.Game.Content.GameContentManager.IsInitialized)
                    return new UiContentReader(root, null); 
                return RenraDex.Game.Content.GameContentManager
                    .ReadWithProviderLifetime(() =>
                {
                    if (!string.Equals(
                        root,
                        Normalize(RenraDex.Game.Content.GameContentManager.ContentRoot),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new OperationCanceledException(
                            "UI content root changed during preparation.");
                    }
                    return new UiContentReader(
                        root,
                        RenraDex.Game.Content.GameContentManager.HybridProvider);
                });
            }

            /// <summary>
            /// A reader captured before initialization has no provider and skips the check;
            /// otherwise the check runs through WithProvider, and the returned true only satisfies
            /// its value-returning delegate.
            /// </summary>
            internal void Validate()
            {
                if (_provider == null)
                    return;
                WithProvider(() =>
                {
                    ValidateProvider();
                    return true;
                });
            }

            private void ValidateProvider()
            {
                // Compares by reference, so a replacement provider counts as a change even if it
                // is equivalent; a changed root does too.
                if (!ReferenceEquals(_provider,
                        RenraDex.Game.Content.GameContentManager.HybridProvider) ||
                    !string.Equals(
                        _root,
                        Normalize(RenraDex.Game.Content.GameContentManager.ContentRoot),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new OperationCanceledException(
                        "UI content provider changed during preparation.");
                }
            }

            /// <summary>
            /// A null from ReadBytes is passed on as null. The text encoding comes from a byte
            /// order mark when one is present, otherwise StreamReader's UTF-8 default applies.
            /// </summary>
            internal string ReadText(
                string relativePath,
                System.Threading.CancellationToken token)
            {
                var bytes = ReadBytes(relativePath, token);
                if (bytes == null)
                    return null;
                using var stream = new MemoryStream(bytes, writable: false);
                using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
                return reader.ReadToEnd();
            }
        }
        private static readonly Microsoft.Xna.Framework.Color MonsterHoverColor =
            new Microsoft.Xna.Framework.Color(255, 190, 65);

        // Companion preview constants ---------------------------------------
        private static readonly int[] CompanionCaptureDirs = { 0, 1, 2, 3, 4, 5, 6, 7 };

        private static readonly int[] CompanionMeshIds =
        {
            50010,
            50020,
            50030,
            50040,
        };

        /// <summary>
        /// Rotates (-500, 500, -500) by -45 degrees about Y. With cos = .7071 and sin = -.7071, x
        /// becomes -500*.7071 + -500*-.7071 = 0 and z becomes about -707.1, while y stays 500,
        /// giving roughly (0, 500, -707.1).
        /// </summary>
        private static readonly Vector3 CachedRotatedOffset = Vector3.Transform(
            new Vector3(-500f, 500f, -500f),
            Matrix.CreateRotationY(MathHelper.ToRadians(-45)));

        /// <summary>
        /// Static with a single permit, so at most one holder at a time across all WorldScene
        /// instances.
        /// </summary>
        private static readonly SemaphoreSlim InventoryUiReaders = new(1, 1);

        private static readonly bool QualarexActionsProbeRequested =
            string.Equals(Environment.GetEnvironmentVariable("QUALAREX_ACTIONS_PROBE"), "1", StringComparison.Ordinal);

        /// <summary>
        /// In every phase, each shot's first number is smaller than the phase's own number. For
        /// example, 05's shots at .25, 1.45 and 4.00 all fall below 4.40, and 06's last shot at
        /// 4.85 falls below 5.05.
        /// </summary>
        private static readonly ActionProbePhase[] QualarexActionPhases =
        {
            new("01_Idle", "None", .90, new[] { new ActionProbeShot(.60, "idle", "Idle") }),
            new("02_Attack", "Attack", .80, new[] { new ActionProbeShot(.45, "first_swing", "Attack") }),
            new("03_AttackRepeat", "Attack", 2.80, new[]
            {
                new ActionProbeShot(.35, "restarted_swing", "Attack"),
                new ActionProbeShot(2.55, "recovered", "Idle"),
            }),
            new("04_Hurt", "Hurt", 1.90, new[]
            {
                new ActionProbeShot(.60, "impact", "Hurt"),
                new ActionProbeShot(1.70, "recovered", "Idle"),
            }),
            new("05_JumpAndCast", "JumpAndCast", 4.40, new[]
            {
                new ActionProbeShot(.25, "airborne", "Jump"),
                new ActionProbeShot(1.45, "cast_after_landing", "Attack"),
                new ActionProbeShot(4.00, "recovered", "Idle"),
            }),
            new("06_Death", "Death", 5.05, new[]
            {
                new ActionProbeShot(.35, "staff_held", "Death"),
                new ActionProbeShot(1.30, "staff_released", "Death"),
                new ActionProbeShot(4.85, "terminal", "Death"),
            }),
            new("07_DeathHold", "None", 1.20, new[] { new ActionProbeShot(.80, "terminal_hold", "Death") }),
            new("08_Revive", "Revive", 1.40, new[] { new ActionProbeShot(.90, "alive_again", "Idle") }),
        };

        /// <summary>
        /// The same eight directions, 0–7, as CompanionCaptureDirs; combined with the three
        /// animations below, this gives 8*3 = 24 direction and animation pairs.
        /// </summary>
        private static readonly int[] QualarexCaptureDirections = { 0, 1, 2, 3, 4, 5, 6, 7 };

        private static readonly QualarexPreviewAnimation[] QualarexCaptureAnimations =
        {
            QualarexPreviewAnimation.Idle, QualarexPreviewAnimation.Walk, QualarexPreviewAnimation.Run,
        };

        private readonly record struct ClothProbePhase(
            string Name,
            CompanionClothMode Setting,
            string Motion,
            double Seconds,
            bool ResetInstances);

        /// <summary>
        /// Ten phases of 3.0 each, 30 in total. Phases 01–06 alternate PreBaked and Automatic for
        /// Idle, Walk and Run, and all have ResetInstances true. Phases 07–10 have it false, and
        /// the last one returns to PreBaked.
        /// </summary>
        private static readonly ClothProbePhase[] QualarexClothPhases =
        {
            new("01_Idle_Baked", CompanionClothMode.PreBaked, "Idle", 3.0, ResetInstances: true),
            new("02_Idle_Automatic", CompanionClothMode.Automatic, "Idle", 3.0, ResetInstances: true),
            new("03_Walk_Baked", CompanionClothMode.PreBaked, "Walk", 3.0, ResetInstances: true),
            new("04_Walk_Automatic", CompanionClothMode.Automatic, "Walk", 3.0, ResetInstances: true),
            new("05_Run_Baked", CompanionClothMode.PreBaked, "Run", 3.0, ResetInstances: true),
            new("06_Run_Automatic", CompanionClothMode.Automatic, "Run", 3.0, ResetInstances: true),
            new("07_TurnsAndStop_Automatic", CompanionClothMode.Automatic, "TurnsAndStop", 3.0, ResetInstances: false),
            new("08_WindImpulse_Automatic", CompanionClothMode.Automatic, "WindImpulse", 3.0, ResetInstances: false),
            new("09_TeleportAndReturn_Automatic", CompanionClothMode.Automatic, "TeleportAndReturn", 3.0, ResetInstances: false),
            new("10_ReturnToBaked", CompanionClothMode.PreBaked, "Idle", 3.0, ResetInstances: false),
        };

        /// <summary>
        /// Face0–Face7 (8 entries), then Run, Turn and AttackConflict for Owner1 through Owner4 (12
        /// entries, e.g. Owner2-Turn), then two more, 22 entries in total.
        /// </summary>
        private static readonly string[] CorrectionProbeStages =
            Enumerable.Range(0, 8).Select(i => $"Face{i}")
                .Concat(Enumerable.Range(1, 4).SelectMany(i =>
                    new[] { "Run", "Turn", "AttackConflict" }.Select(a => $"Owner{i}-{a}")))
                .Concat(new[] { "PreBaked-Run", "Owner1-Idle" }).ToArray();

        /// <summary>
        /// Four owners times nine actions gives 36 entries, plus four more for 40. Owner1-Run comes
        /// from the generated part and again from the tail, so that name appears twice.
        /// </summary>
        private static readonly string[] FinalProbeStages =
            Enumerable.Range(1, 4).SelectMany(owner =>
                new[] { "Idle", "Walk", "Run", "Attack", "Hurt", "Jump", "JumpReturn", "Death", "Revive" }
                    .Select(action => $"Owner{owner}-{action}"))
                .Concat(new[] { "PreBaked-Walk", "Owner1-Run", "MeshChange", "Despawn" }).ToArray();

        /// <summary>
        /// Eleven stages in a fixed order, from Idle through Despawn.
        /// </summary>
        private static readonly string[] MaleProbeStages =
        {
            "Idle", "Walk", "Run", "Attack", "Hurt",
            "Jump", "JumpReturn", "Death", "Revive", "MeshChange", "Despawn",
        };
    }
}
