/*
 * Keeps the render state for one character: the identity copied from a player snapshot, equipment
 * IDs and dye colors, loaded models and textures, anchor and bounding data, animation timing, and
 * bookkeeping for background loads. UpdateFromPlayer compares each incoming player with the cached
 * values. A change in equipment, colors or transform group, or a missing body model, starts a new
 * load generation and begins background model and texture tasks. A hair-only change restarts just
 * the hair loads. LoadEquipment pushes class, sex, body and item IDs into the equipment system and
 * then loads the body model, and foot tracking flips whenever the animation time wraps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.C3;
using RenraDex.Game.Rendering;
using RenraDex.Game.Content;

namespace RenraDex.Game.Rendering
{
    public partial class ManagedCharacter : IDisposable
    {
        private readonly uint _uid;
        private readonly ModelResourceManager _resourceManager;
        private CharacterClass _class;
        private bool _isMale;
        private uint _body;
        private uint _mesh;
        /// <summary>
        /// Mesh seen on the previous UpdateFromPlayer call; it is read only to compare transform
        /// groups (mesh / 10000000), and it starts at 0, so the first call compares against group
        /// 0.
        /// </summary>
        private uint _previousMesh;
        private string _resolvedMonsterFolder;
        private uint _armorId;
        private uint _headGearId;
        private uint _rightWeaponId;
        private uint _leftWeaponId;
        private uint _garmentId;
        private ushort _colorArmor;
        private ushort _colorShield;
        private ushort _colorHelmet;
        private LoadedModel _bodyModel;
        private Texture2D _bodyTexture;
        private LoadedModel _nudeBodyModel;
        private LoadedModel _headModel;
        private Texture2D _headTexture;
        private LoadedModel _rightWeaponModel;
        private Texture2D _rightWeaponTexture;
        private LoadedModel _leftWeaponModel;
        private Texture2D _leftWeaponTexture;
        private ushort _hairId;
        private LoadedModel _hairModel;
        private Texture2D _hairTexture;
        internal bool _isAttacking;

        internal bool _hasBowEquipped;
        private SkeletonAnimator _animator;
        private AnimationType _currentAnimation = AnimationType.Idle;
        private float _animationTime = 0f;
        private float _lastAnimTime = 0f;
        private int _currentActionCode = 100;

        private CharacterAnimationSystem _animationSystem;
        private CharacterEquipmentSystem _equipmentSystem;
        /// <summary>
        /// Starts true and is flipped by CheckAnimationCycleComplete each time the animation time
        /// wraps.
        /// </summary>
        private bool _isLeftFoot = true;

        internal CharacterVisualRotation Facing { get; set; } = new CharacterVisualRotation();

        private Vector3 _rightHandAnchor = Vector3.Zero;
        private Vector3 _leftHandAnchor = Vector3.Zero;
        private int _rightHandAnchorMeshIndex;
        private int _leftHandAnchorMeshIndex;
        private bool _hasComputedHandAnchors;
        private bool _hasRightHandAnchor;
        private bool _hasLeftHandAnchor;

        private int _headAnchorMeshIndex;
        private Vector3 _headAnchor = Vector3.Zero;
        private bool _hasHeadAnchor;
        private int _headBoneIndex = -1;

        private bool _hasHeadBBox;
        private Vector3 _headBBoxMin = Vector3.Zero;
        private Vector3 _headBBoxMax = Vector3.Zero;
        private List<Vector3> _headBBoxVertices = new();

        private Vector3 _hairMeshCentroid;
        private Vector3 _hairBone0Position;
        private Vector3 _hairBBoxCenter;
        private bool _hasHairMeshCentroid;
        private bool _hasHairBone0;
        private bool _hasHairBBox;
        private bool _loggedHairAttachment;

        private Vector3 _hairAttachmentPoint;
        private bool _hasHairAttachmentPoint;
        private float _hairHoleDiameter;

        private float _headTopDiameter;
        private bool _hasHeadTopDiameter;

        private bool _hasBigFemaleBaseRotation;
        private Quaternion _bigFemaleBaseRotation = Quaternion.Identity;
        private bool _loggedBigFemaleSkinningDiagnostics;

        // Async load state
        private CharacterLoadState _loadState;
        /// <summary>
        /// Incremented on every full reload in UpdateFromPlayer and written to the kickoff log.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Set to 0 for a full reload; set to 3 when only the hair changes on a character that was
        /// already Ready.
        /// </summary>
        private int _finalizeStage;
        private Task<PreparedModelData> _pendingBodyModelTask;
        /// <summary>
        /// Cleared to 0 at the start of each kickoff and set only when the body model is requested
        /// by ID, so a ghost load leaves it at 0.
        /// </summary>
        private int _pendingBodyModelId;
        private Task<PreparedModelData> _pendingHairModelTask;
        private Task<PreparedTextureData> _pendingBodyTextureTask;
        /// <summary>
        /// Holds bodyMesh * 1000000, and only for reduced body meshes from 1 to 999; otherwise it
        /// stays 0.
        /// </summary>
        private int _pendingBodyTextureId;
        private RenraDex.Core.Models.Entities.Player _pendingPlayer;
        private bool _ghostAnimationActive;
        /// <summary>
        /// While this is 0, UpdateFromPlayer copies body, mesh and sex from each player; once it is
        /// nonzero those three fields are no longer overwritten.
        /// </summary>
        private uint _originalBody;
        private uint _originalMesh;

        private Vector3? _renderedBowOrigin;
        private int _renderedBowItemId;
        private LoadedModel _renderedBowModel;

        private LegacyAnimationPlan _legacyAnimationPlan;
        private Task<LegacyAnimationResult> _legacyAnimationTask;
        private LoadedModel _legacyAnimationBody;
        private AnimationType _legacyRequestedAnimation;
        private bool _legacyAnimationPublished;
        private Action _legacyInitialPoseReady;

        private string _pendingHairPath;
        private string _pendingHairTexturePath;
        private string _pendingHairDefaultTexturePath;
        private Task<PreparedTextureData> _pendingHairTextureTask;
        private int _hairFinalizeStage;
        private int _hairManagerGeneration;

        // Cached animations for the current body type, stored by AnimationType.
        private readonly Dictionary<int, LoadedAnimation> _animationCache = new();

        private readonly HashSet<EquipmentSlot> _loggedMissingEquipment = new();
        private Vector3 _lastWorldPosition = Vector3.Zero;
        private HashSet<EquipmentSlot> _loggedAttachmentTransform = new();
        private HashSet<EquipmentSlot> _loggedWeaponInitMatrix = new();
        private HashSet<string> _loggedWeaponDiag = new();
        private int _legacyAnimationGeneration = -1;
        private int _legacyAnimationManagerGeneration = -1;
        private int _legacyRequestedAction = -1;
        private float _legacyRequestedProgress = -1f;
        private float _legacyRequestedSpeed = 1f;

        /// <summary>
        /// Stores only the UID and the manager; the equipment system is created lazily in
        /// LoadEquipment, so equipment queries return null until then.
        /// </summary>
        public ManagedCharacter(uint uid, ModelResourceManager resourceManager)
        {
            _uid = uid;
            _resourceManager = resourceManager;
        }

        /// <summary>
        /// Looks up the head bone for the current body ID and falls back to bone 6 for bodies not
        /// in the table.
        /// </summary>
        public int GetDefaultHairBoneIndex()
            => BodyTypeHeadBone.TryGetValue((int)_body, out var boneIndex) ? boneIndex : 6;

        public EquippedItem GetEquippedItem(EquipmentSlot slot) => _equipmentSystem?.GetEquippedItem(slot);
        public uint UID => _uid;
        /// <summary>
        /// Stays false while the initial legacy animation is pending, even when the body model is
        /// already loaded.
        /// </summary>
        public bool HasModel => _bodyModel != null && !IsInitialLegacyAnimationPending;
        public bool IsAsyncLoading => _loadState == CharacterLoadState.Loading;
        public LoadedModel BodyModel => _bodyModel;
        public Matrix[] SkinMatrices => _animator?.SkinMatrices;

        /// <summary>
        /// World position from the last visible frame.
        /// </summary>
        public Vector3 LastWorldPosition
        {
            get => _lastWorldPosition;
            set => _lastWorldPosition = value;
        }

        public int CurrentLodLevel { get; set; }

        /// <summary>
        /// Detects when the character's animation cycle completes and toggles
        /// the foot state.
        /// </summary>
        public void CheckAnimationCycleComplete()
        {
            // With no animator or no current animation, this returns early and leaves both the
            // foot flag and the last sampled time unchanged.
            var current = _animator?.CurrentAnimation;
            if (current == null) return;

            // Example: a sample at 0.9 followed by one at 0.1 counts as a wrap and switches the
            // foot; 0.1 followed by 0.4 does not.
            float currentTime = _animator.AnimationTime;
            // Animation loops when time wraps around
            if (currentTime < _lastAnimTime)
                _isLeftFoot = !_isLeftFoot;
            _lastAnimTime = currentTime;
        }

        /// <summary>
        /// Reset foot tracking for a new animation state (called on state transition).
        /// </summary>
        public void ResetFootTracking()
        {
            // Only the stored time is cleared and the foot flag is kept; with 0 as the reference,
            // the first sample after a transition cannot read as a wrap unless the time is
            // negative.
            _lastAnimTime = 0f;
        }

        /// <summary>
        /// Current foot state flag: true = left foot step, false = right foot step.
        /// </summary>
        public bool IsLeftFootStep => _isLeftFoot;

        /// <summary>
        /// Visual yaw of the character.
        /// </summary>
        public float VisualYaw => Facing.Yaw;

        public void ForceDirection(RenraDex.Core.Models.Entities.ConquerAngle direction)
            => Facing.ForceDirection(direction);

        /// <summary>
        /// Update the visual rotation from mouse/target position.
        /// </summary>
        public void UpdateVisualRotation(float visualX, float visualY, float deltaTime, RenraDex.Core.Models.Entities.ConquerAngle fallbackDirection)
            => Facing.Update(visualX, visualY, deltaTime, fallbackDirection);

        public void UpdateFromPlayer(RenraDex.Core.Models.Entities.Player player)
        {
            // Sex comes from the body ID, with IDs below 2000 treated as male: 1003 is male and
            // 2001 is female.
            if (_originalBody == 0)
            {
                _isMale = player.Body < 2000;
                _body = player.Body;
                _mesh = player.Mesh;
            }
            _class = MapCharacterClass(player.Class);

            LogFile.Write($"[DIAG] UpdateFromPlayer: UID={_uid} Name={((RenraDex.Core.Models.Entities.Entity)player).Name} Body={_body} Mesh={_mesh} IsMale={_isMale} Armor={player.Armor} Head={player.HeadGear} RWeapon={player.RightWeapon} LWeapon={player.LeftWeapon} Garment={player.Garment} Class={player.Class}");

            bool equipmentChanged = _armorId != player.Armor
                || _headGearId != player.HeadGear
                || _rightWeaponId != player.RightWeapon
                || _leftWeaponId != player.LeftWeapon
                || _garmentId != player.Garment;
            bool colorsChanged = _colorArmor != player.ColorArmor
                || _colorShield != player.ColorShield
                || _colorHelmet != player.ColorHelmet;
            // True only when no body model exists and no load is already running, so repeated
            // updates during a load do not restart it.
            bool needsInitialLoad = _bodyModel == null && _loadState != CharacterLoadState.Loading;
            // Example: mesh 980000003 gives group 98 and mesh 3 gives group 0, so moving between
            // them counts as a transform change.
            uint previousTransform = _previousMesh / 10000000;
            uint currentTransform = player.Mesh / 10000000;
            bool transformChanged = previousTransform != currentTransform;
            // Updated before any branch runs, so the next call always compares against this
            // player's mesh whichever path is taken.
            _previousMesh = player.Mesh;
            // Also true when a hair ID is set but no hair model exists yet, so a hair load that
            // has not produced a model is requested again on the next update.
            bool hairChanged = _hairId != player.Hair || (_hairModel == null && player.Hair > 0);

            // A full reload also stores the hair ID and restarts the hair loads through
            // KickOffAsyncLoads; the return keeps the hair-only branch from starting them a second
            // time.
            if (equipmentChanged || colorsChanged || needsInitialLoad || transformChanged)
            {
                _armorId = player.Armor;
                _headGearId = player.HeadGear;
                _rightWeaponId = player.RightWeapon;
                _leftWeaponId = player.LeftWeapon;
                _garmentId = player.Garment;
                _colorArmor = player.ColorArmor;
                _colorShield = player.ColorShield;
                _colorHelmet = player.ColorHelmet;
                _hairId = player.Hair;
                _loadGeneration++;
                _loadState = CharacterLoadState.Loading;
                _finalizeStage = 0;
                _pendingPlayer = player;
                KickOffAsyncLoads();
                return;
            }

            if (hairChanged)
            {
                _hairId = player.Hair;
                KickOffHairLoads();
                // The stage is rewound only from Ready; if a load is already running, its stage is
                // left untouched.
                if (_loadState == CharacterLoadState.Ready)
                {
                    _loadState = CharacterLoadState.Loading;
                    _finalizeStage = 3;
                }
            }
        }

        /// <summary>
        /// Clears the texture task and both pending IDs first, so values from an earlier generation
        /// cannot survive a ghost load or a mesh that resolves to 0.
        /// </summary>
        private void KickOffAsyncLoads()
        {
            _pendingBodyTextureTask = null;
            _pendingBodyTextureId = 0;
            _pendingBodyModelId = 0;
            KickOffHairLoads();

            // Reads the cached _mesh, not the player's mesh. Groups 98 and 99 load a fixed ghost
            // model by path (for example 990000000 loads ghost/099/100.c3) and request no body
            // texture.
            int transformGroup = (int)(_mesh / 10000000);
            if (transformGroup == 98 || transformGroup == 99)
            {
                string ghostPath = $"ghost/{transformGroup:D3}/100.c3";
                LogFile.Write($"[C3] KickOffAsyncLoads: Ghost transform {transformGroup} → {ghostPath}");
                _pendingBodyModelTask = _resourceManager.LoadModelByPathAsync(ghostPath);
                return;
            }

            // Example: 12003005 is reduced to 2003005 and then to 3005. Exactly 10000000 skips the
            // first step, becomes 0 after the second, and so falls back to the equipment system's
            // body mesh, or to 0 when no equipment system exists yet.
            int bodyMesh = (int)_mesh;
            if (bodyMesh > 10000000)
                bodyMesh %= 10000000;
            if (bodyMesh >= 10000)
                bodyMesh %= 10000;
            if (bodyMesh <= 0)
                bodyMesh = _equipmentSystem?.GetBodyMeshId() ?? 0;

            if (bodyMesh > 0)
            {
                _pendingBodyModelId = bodyMesh;
                _pendingBodyModelTask = _resourceManager.LoadModelByIdAsync(bodyMesh);
            }
            else
            {
                // With no body mesh, the model task is cleared rather than left pointing at an
                // older request.
                _pendingBodyModelTask = null;
            }

            // Only small mesh IDs get a body texture by ID; for example mesh 3 requests texture
            // 3000000.
            if (bodyMesh > 0 && bodyMesh < 1000)
            {
                _pendingBodyTextureId = bodyMesh * 1000000;
                _pendingBodyTextureTask = _resourceManager.LoadCharacterTextureByIdAsync(_pendingBodyTextureId, null);
            }

            LogFile.WriteVerbose($"[C3] KickOffAsyncLoads: UID={_uid}, BodyMesh={bodyMesh}, Hair={_hairId}, Gen={_loadGeneration}");
        }

        /// <summary>
        /// Returns null when there is no hair, when the mesh is in the 1 to 999 range, when no
        /// config manager exists, or when all four lookups miss.
        /// </summary>
        private string ResolveHairMeshPath()
        {
            if (_hairId == 0)
                return null;
            if (_mesh > 0 && _mesh < 1000)
                return null;

            // Four body IDs map to fixed prefixes; any other body falls back to prefix 4 for male
            // and 2 for female.
            int bodyPrefix = _body switch
            {
                2001 => 1,
                2002 => 2,
                1003 => 3,
                1004 => 4,
                _ => _isMale ? 4 : 2,
            };

            // Example: body 1003 with hair 410 tries 3119410 first. It then tries style 4 + 10 =
            // 14, giving 3116014. Next it tries group Clamp(4, 3, 9) = 4, giving 3119442, and
            // finally 3119342.
            int hairMeshId = bodyPrefix * 1000000 + 119000 + _hairId;
            var configManager = _resourceManager.ConfigManager;
            if (configManager is null)
                return null;

            string path = configManager.ObjConfig.GetMeshPath(hairMeshId);
            if (path == null)
            {
                int styleId = _hairId / 100 + _hairId % 100;
                path = configManager.ObjConfig.GetMeshPath(bodyPrefix * 1000000 + 116000 + styleId);
            }
            if (path == null)
            {
                int hairGroup = Math.Clamp(_hairId / 100, 3, 9);
                path = configManager.ObjConfig.GetMeshPath(bodyPrefix * 1000000 + 119000 + hairGroup * 100 + 42);
            }
            if (path == null)
                path = configManager.ObjConfig.GetMeshPath(bodyPrefix * 1000000 + 119000 + 342);

            // A leading c3/ prefix, in any letter case, is removed from the configured path.
            if (path != null && path.StartsWith("c3/", StringComparison.OrdinalIgnoreCase))
                path = path.Substring(3);

            return path;
        }

        /// <summary>
        /// Rounds the class ID down to its tens: 15 maps to 10 (Trojan), 135 maps to 130 (Taoist),
        /// and unlisted groups such as 0 or 30 map to Warrior.
        /// </summary>
        private CharacterClass MapCharacterClass(RenraDex.Core.Models.Entities.CharacterClass clientClass)
        {
            int classGroup = (int)clientClass / 10 * 10;
            return classGroup switch
            {
                10 => CharacterClass.Trojan,
                20 => CharacterClass.Warrior,
                40 => CharacterClass.Archer,
                50 => CharacterClass.Ninja,
                60 => CharacterClass.Monk,
                70 => CharacterClass.Pirate,
                100 or 130 or 140 => CharacterClass.Taoist,
                _ => CharacterClass.Warrior,
            };
        }

        /// <summary>
        /// Creates the equipment system once and updates class, sex and body before any slot is
        /// equipped. Each slot is equipped when its ID is nonzero and unequipped otherwise, so
        /// removed items are cleared. The right weapon and garment always pass color 0. The body
        /// model load runs only after all five slots are set.
        /// </summary>
        private void LoadEquipment()
        {
            if (_equipmentSystem == null)
                _equipmentSystem = new CharacterEquipmentSystem(_resourceManager);

            _equipmentSystem.CharacterClass = _class;
            _equipmentSystem.IsMale = _isMale;
            _equipmentSystem.Body = (int)_body;

            LogFile.Write($"[C3] LoadEquipment: UID={_uid}, Armor={_armorId}, Head={_headGearId}, RightWeapon={_rightWeaponId}, LeftWeapon={_leftWeaponId}, Garment={_garmentId}, ColorArmor={_colorArmor}, ColorShield={_colorShield}, ColorHelmet={_colorHelmet}");

            if (_armorId > 0)
                _equipmentSystem.EquipItem(EquipmentSlot.Body, (int)_armorId, _colorArmor);
            else
                _equipmentSystem.UnequipItem(EquipmentSlot.Body);

            if (_headGearId > 0)
                _equipmentSystem.EquipItem(EquipmentSlot.Head, (int)_headGearId, _colorHelmet);
            else
                _equipmentSystem.UnequipItem(EquipmentSlot.Head);

            if (_rightWeaponId > 0)
                _equipmentSystem.EquipItem(EquipmentSlot.RightHand, (int)_rightWeaponId, 0);
            else
                _equipmentSystem.UnequipItem(EquipmentSlot.RightHand);

            if (_leftWeaponId > 0)
                _equipmentSystem.EquipItem(EquipmentSlot.LeftHand, (int)_leftWeaponId, _colorShield); // Shields use color, weapons don't
            else
                _equipmentSystem.UnequipItem(EquipmentSlot.LeftHand);

            if (_garmentId > 0)
                _equipmentSystem.EquipItem(EquipmentSlot.Garment, (int)_garmentId, 0);
            else
                _equipmentSystem.UnequipItem(EquipmentSlot.Garment);

            LoadBodyModel();
        }
    }
}
