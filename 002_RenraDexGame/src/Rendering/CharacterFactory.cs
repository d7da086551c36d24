/*
 * CharacterFactory builds a CharacterRenderer by wiring a new equipment system, an animation
 * system wrapped in a CharacterAnimator, and a body model loaded by mesh id with its texture id
 * offset by 300. CreateFromEntity turns raw server numbers into gender and class, builds through
 * CreateCharacter, then equips every positive item id. Each frame, Update advances the animator,
 * and Draw renders the body (skinned when the animator exposes a skeleton animator) and then each
 * equipped item that has a model. Each item is placed by its slot's bone transform composed with
 * the character world matrix.
 */
namespace RenraDex.Game.Rendering;

/// <summary>
/// Renders a character body and the equipment attached to its skeleton.
/// </summary>
public class CharacterRenderer
{
    private readonly SkinnedModelRenderer _modelRenderer;
    private readonly CharacterEquipmentSystem _equipmentSystem;
    private readonly CharacterAnimator _animator;
    
    /// <summary>
    /// Stays null until SetBodyModel runs, and while it is null Draw renders nothing at all,
    /// equipment included.
    /// </summary>
    private LoadedModel? _bodyModel;
    private Microsoft.Xna.Framework.Graphics.Texture2D? _bodyTexture;
    
    public CharacterEquipmentSystem Equipment => _equipmentSystem;
    public CharacterAnimator Animator => _animator;
    
    public CharacterRenderer(
        SkinnedModelRenderer modelRenderer,
        CharacterEquipmentSystem equipmentSystem,
        CharacterAnimator animator)
    {
        _modelRenderer = modelRenderer;
        _equipmentSystem = equipmentSystem;
        _animator = animator;
    }
    
    public void SetBodyModel(LoadedModel model, Microsoft.Xna.Framework.Graphics.Texture2D? texture = null)
    {
        _bodyModel = model;
        _bodyTexture = texture;
        
        // Setup bone attachments for equipment
        if (model.HasSkeleton && model.Skeleton != null)
        {
            // Registers the skeleton's bones against the equipment system's own Body, which lets
            // GetAttachmentBoneIndex resolve slots later; this step is skipped for a model without
            // a skeleton.
            _equipmentSystem.SetupBoneAttachments(model.Skeleton, _equipmentSystem.Body);
        }
    }
    
    public void Update(Microsoft.Xna.Framework.GameTime gameTime)
    {
        _animator.Update(gameTime);
    }
    
    public void Draw()
    {
        // Returning here also skips the equipment loop, so items are never drawn without a body.
        if (_bodyModel == null) return;
        
        var worldMatrix = _animator.GetWorldTransform();
        var skeletonAnimator = _animator.SkeletonAnimator;
        
        // Draw body
        if (skeletonAnimator != null)
        {
            // The skinned path poses the body with the skeleton animator; without one, the body is
            // drawn as a static model.
            _modelRenderer.DrawSkinnedModel(
                _bodyModel, worldMatrix, skeletonAnimator, _bodyTexture);
        }
        else
        {
            _modelRenderer.DrawModel(
                _bodyModel, worldMatrix, _bodyTexture);
        }
        
        // Draw equipment with bone attachments
        foreach (var (slot, item) in _equipmentSystem.GetAllEquipment())
        {
            // Items whose Model is null stay equipped but are not drawn.
            if (item.Model == null) continue;
            
            // Get attachment transform from skeleton bone
            var attachmentMatrix = GetAttachmentTransform(slot, skeletonAnimator);
            // Under XNA's row-vector convention the bone transform is applied first and the
            // character world transform second; with an identity attachment the item sits at the
            // character's origin.
            var equipWorldMatrix = attachmentMatrix * worldMatrix;
            
            _modelRenderer.DrawModel(
                item.Model, 
                equipWorldMatrix, 
                item.Texture);
        }
    }
    
    private Microsoft.Xna.Framework.Matrix GetAttachmentTransform(EquipmentSlot slot, SkeletonAnimator? animator)
    {
        // With no skeleton animator every item falls back to the character's root transform.
        if (animator == null) return Microsoft.Xna.Framework.Matrix.Identity;
        
        int boneIndex = _equipmentSystem.GetAttachmentBoneIndex(slot);
        // A negative index means the slot has no attachment bone, so the item is again placed at
        // the root.
        if (boneIndex < 0) return Microsoft.Xna.Framework.Matrix.Identity;
        
        return animator.GetBoneTransform(boneIndex);
    }
}

/// <summary>
/// Factory for creating character renderers from equipment look IDs.
/// </summary>
public class CharacterFactory
{
    private readonly ModelResourceManager _resourceManager;
    private readonly SkinnedModelRenderer _modelRenderer;
    
    public CharacterFactory(ModelResourceManager resourceManager, SkinnedModelRenderer modelRenderer)
    {
        _resourceManager = resourceManager;
        _modelRenderer = modelRenderer;
    }
    
    /// <summary>
    /// Create a character from profession and gender.
    /// </summary>
    public CharacterRenderer CreateCharacter(CharacterClass characterClass, bool isMale, int look = 0)
    {
        // Every call creates a fresh equipment system, so characters never share equipped items.
        var equipmentSystem = new CharacterEquipmentSystem(_resourceManager)
        {
            CharacterClass = characterClass,
            IsMale = isMale,
            Look = look
        };
        
        // Integer division picks the class tens digit: class 20 gives type 1002 for a male and
        // 2002 for a female.
        var animSystem = new CharacterAnimationSystem(_resourceManager)
        {
            CharacterType = (CharacterType)(isMale ? 
                1000 + (int)characterClass / 10 : 
                2000 + (int)characterClass / 10)
        };
        
        // The animator is built with null as its second argument.
        var animator = new CharacterAnimator(animSystem, null);
        
        var renderer = new CharacterRenderer(_modelRenderer, equipmentSystem, animator);
        
        // Load body model
        int bodyMeshId = equipmentSystem.GetBodyMeshId();
        var bodyModel = _resourceManager.LoadModelById(bodyMeshId);
        if (bodyModel != null)
        {
            // The texture id is the mesh id plus 300, so mesh 100 uses texture 400. If the body
            // model fails to load, the renderer is still returned but draws nothing.
            int bodyTexId = bodyMeshId + 300;
            var bodyTexture = _resourceManager.LoadTextureById(bodyTexId);
            renderer.SetBodyModel(bodyModel, bodyTexture);
        }
        
        return renderer;
    }
    
    /// <summary>
    /// Create character from server data (Look field and equipment).
    /// </summary>
    public CharacterRenderer CreateFromEntity(
        int look, 
        int profession, 
        int rightWeapon, 
        int leftWeapon, 
        int armor, 
        int helmet)
    {
        // Determine gender from Look
        bool isMale = look < 2000 || (look >= 3000 && look < 4000);
        
        // Determine class from profession
        var characterClass = (CharacterClass)((profession / 10) * 10);
        
        // Looks below 2000 or from 3000 to 3999 are male: 1500 and 3500 are male, 2500 and 4500
        // female. The profession is rounded down to a multiple of ten, so 25 becomes class 20.
        var renderer = CreateCharacter(characterClass, isMale, look);
        
        // Equip items
        if (armor > 0) renderer.Equipment.EquipItem(EquipmentSlot.Body, armor);
        // A value of zero or below leaves its slot empty; armor is equipped first, then the helmet
        // and the right and left weapons.
        if (helmet > 0) renderer.Equipment.EquipItem(EquipmentSlot.Head, helmet);
        if (rightWeapon > 0) renderer.Equipment.EquipItem(EquipmentSlot.RightHand, rightWeapon);
        if (leftWeapon > 0) renderer.Equipment.EquipItem(EquipmentSlot.LeftHand, leftWeapon);
        
        return renderer;
    }
}
