/*
 * Animates glowing wisps that run along a weapon blade and keeps a short-lived trail of blade
 * positions for slash effects. Each EnergyWisp moves its head forward in Update, starts again from
 * behind the blade base with new random shape values once it passes the tip, and turns its
 * progress into distorted world-space points in GetWorldPoints. WeaponEffectHelper maps an item id
 * to a weapon category, a quality to a color, and a category to a slash type. EntityWeaponTrail
 * stores tip and base samples in a fixed ring buffer, ages and drops them, and starts a slash the
 * first time the tip moves far enough. The expected order is StartTrail, then AddPoint and Update
 * each frame, then GetPoints to read samples from newest to oldest.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Spine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RenraDex.Game.Rendering;

/// <summary>
/// 质量参数（可调）
/// </summary>
public class QualitySettings
{
    public int WispCount { get; }
    public float Intensity { get; }
    public float WispWidth { get; }
    public float SparkleMultiplier { get; }
    public Color Color { get; }

    /// <summary>
    /// All values are fixed here and cannot be changed afterwards.
    /// </summary>
    public QualitySettings(int wispCount, float intensity, float wispWidth, float sparkleMultiplier, Color color)
    {
        WispCount = wispCount;
        Intensity = intensity;
        WispWidth = wispWidth;
        SparkleMultiplier = sparkleMultiplier;
        Color = color;
    }
}

/// <summary>
/// 能量游丝（单个）
/// </summary>
public class EnergyWisp
{
	/// <summary>
	/// This array is reused on every call, so GetWorldPoints returns the same array each time and
	/// overwrites it. A caller that keeps the points across frames, such as in a snapshot, must
	/// copy them.
	/// </summary>
	private Vector3[] _pointsBuffer = Array.Empty<Vector3>();

	public float Phase { get; set; }
	public float Frequency { get; set; }
	public float Amplitude { get; set; }
	public float Speed { get; set; }
	public float TrailLength { get; set; }

	/// <summary>
	/// All wisps share one Random instance, so their new values after a reset come from a single
	/// sequence.
	/// </summary>
	private static Random _random = new Random();
	public float SideOffset { get; set; }  // 侧面偏移量: -1~1, 决定刀刃上的位置

	private int _segmentCount;
	public int SegmentCount
	{
		get => _segmentCount;
		set
		{
			_segmentCount = value;
			// The buffer is reallocated only when the length changes. Setting the same count again
			// keeps the existing array.
			if (_pointsBuffer == null || _pointsBuffer.Length != value)
			{
				_pointsBuffer = new Vector3[value];
			}
		}
	}
	/// <summary>
	/// This is measured in blade lengths: 0 is the base and 1 is the tip. It goes below 0 after a
	/// reset and reaches just over 1.3 before the next reset.
	/// </summary>
	public float HeadProgress { get; set; }

	private float _time;

	public void Update(float deltaTime, float globalTime)
	{
		// GetWorldPoints reads _time to move its noise. Call Update before building points, or the
		// distortion lags one frame behind.
		_time = globalTime;

		// 只推进头部，轨迹跟随
		HeadProgress += Speed * deltaTime;

		// 游丝消失后，从刀根部重新出发
		// 增加超出量 (0.3f)，确保游丝完全离开刀身后再重新从根部出发，避免闪烁
		float disappearThreshold = 0.3f;
		// The reset happens only after the head passes 1.3. Segments past the tip are clamped to
		// 1.3, so the trail has gathered at the clamp point before it jumps back.
		if (HeadProgress > 1.0f + disappearThreshold)
		{
			// Starting at -TrailLength puts every segment below 0. The whole trail sits collapsed
			// at the base and then grows out of it.
			HeadProgress = -TrailLength;
			// 随机化下一周期的参数
			Phase = (float)_random.NextDouble() * MathF.PI * 2f;
			// 防止游丝跑得过快，限制最大速度 0.8f
			Speed = 0.3f + (float)_random.NextDouble() * 0.5f;
			// The new values fall in these ranges: Phase 0 to 2π, Speed 0.3 to 0.8, Amplitude 0.3
			// to 0.7, SideOffset -1 to 1.
			Amplitude = 0.3f + (float)_random.NextDouble() * 0.4f;
			SideOffset = (float)(_random.NextDouble() - 0.5) * 2f;
		}
	}

	/// <summary>
	/// 获取游丝当前的世界坐标点数组 (根据 SegmentCount 动态生成)
	/// 游丝的进度 HeadProgress 映射到刀根到刀尖之间的位置
	/// </summary>
	public Vector3[] GetWorldPoints(WeaponGeometry geometry, Matrix world)
	{
		// If SegmentCount has not changed, the buffer from the last call is used again.
		if (_pointsBuffer.Length != _segmentCount)
		{
			_pointsBuffer = new Vector3[_segmentCount];
		}

		var points = _pointsBuffer;

		// 侧面偏移: 根据 SideOffset 计算偏移量
		// SideOffset 在 -1~1 之间, 映射到侧面偏移距离
		float outwardScale = SideOffset * 0.03f; // 最大偏移为刀长3%

		// 基础位置: 从刀根到刀尖
		// 参数 t 从 根 -> 尖 (0 ~ 1)
		Vector3 basePos = geometry.BladeBase + geometry.PerpAxis * outwardScale * geometry.BladeLength;
		// Both blade ends are moved along PerpAxis by SideOffset × 0.03 × BladeLength, so each
		// wisp follows its own line parallel to the blade axis. For example, SideOffset 0.5 with
		// BladeLength 2 shifts both ends by 0.03 × PerpAxis.
		Vector3 tipPos = geometry.BladeTip + geometry.PerpAxis * outwardScale * geometry.BladeLength;

		// Segment 0 is the tail, TrailLength behind the head, and the last segment is the head.
		// For example, HeadProgress 0.5, TrailLength 0.4 and 5 segments give progress 0.1, 0.2,
		// 0.3, 0.4 and 0.5.
		for (int i = 0; i < SegmentCount; i++)
		{
			// 当前段的进度比例 (0=尾部, 1=头部)
			float localT = (float)i / (SegmentCount - 1);
			
			// 当前段在刀身上的进度
			float bladeProgress = HeadProgress - (1.0f - localT) * TrailLength;
			
			// 还未进入刀根的段
			if (bladeProgress < 0)
			{
				// 未进入刀身, 堆叠在基础位置消失
				points[i] = Vector3.Transform(basePos, world);
				// Segments that have not entered the blade are all placed at the shifted base
				// point. They pile up there with no width until the trail reaches them.
				continue;
			}
			
			// 超出刀尖的部分最多延伸到 1.3
			float clampedT = MathF.Min(bladeProgress, 1.3f);

			// 获取该比例在刀身轴线上的基础坐标
			Vector3 lerpedBase = Vector3.Lerp(basePos, tipPos, clampedT);

			// 增加扭曲细节，让游丝更生动
			float baseTime = _time * 4.0f + Phase;
			// The noise uses the unclamped progress, so segments past 1.3 sit at the same spot but
			// still move with time and phase.
			float noise1 = MathF.Sin(bladeProgress * 3 + baseTime) * 0.15f;
			float noise2 = MathF.Sin(bladeProgress * 7 + baseTime * 1.3f + Phase) * 0.08f;
			float noise3 = MathF.Cos(bladeProgress * 5 + baseTime * 0.7f) * 0.1f;

			// 扭曲幅度受长度缩放影响
			float distortionScale = (0.3f + clampedT * 0.7f) * Amplitude * geometry.BladeLength;
			float sideDisplacement = (noise1 + noise2) * distortionScale;
			// The clampedT^1.5 × 0.15 term always pushes outward, and it grows toward the tip. At
			// the tip it adds 0.15 × distortionScale on top of the noise, so the wisp bends away
			// from the blade edge.
			float outwardDisplacement = (noise3 + MathF.Pow(clampedT, 1.5f) * 0.15f) * distortionScale;

			// 最终计算在世界坐标系
			Vector3 finalPos = lerpedBase 
				+ geometry.PerpAxis * sideDisplacement 
				+ geometry.OutwardAxis * outwardDisplacement;

			// 使用 world 变换转换
			points[i] = Vector3.Transform(finalPos, world);
		}

		return points;
	}

	/// <summary>
	/// 获取指定段在刀身上的进度
	/// （GetWorldPoints 内部同样需要用到的计算方法）
	/// </summary>
	public float GetSegmentBladeProgress(int segmentIndex)
	{
		// This uses the same formula as GetWorldPoints, so a caller can read each segment's
		// progress, for example to fade segments that are below 0 or past the tip.
		float localT = (float)segmentIndex / (SegmentCount - 1);
		return HeadProgress - (1.0f - localT) * TrailLength;
	}
}

/// <summary>
/// Holds one frame of wisp output: the shared color, intensity and width, plus lists of points and
/// progress values. Both lists start empty and ModelScale starts at 1.
/// </summary>
public class WispSnapshot
{
    public float Time { get; set; }
    public Color Color { get; set; }
    public float Intensity { get; set; }
    public float WispWidth { get; set; }
    public List<Vector3[]> WispPoints { get; set; } = new();
    public List<float[]> WispProgress { get; set; } = new();
    public float ModelScale { get; set; } = 1f;
}

public static class WeaponEffectHelper
{
    /// <summary>
    /// 根据物品 TypeId 判断武器类别
    /// </summary>
    public static WeaponCategory GetWeaponCategory(uint itemId)
    {
        // 根据 itemId / 1000 判断类别 (420/421→刀, 561→法杖, 等)
        uint typeCategory = itemId / 1000;
        // The category comes from integer division by 1000. For example, item 420123 gives 420,
        // which is Blade, and 605000 gives 605, which falls in the 601 to 624 Staff range. Any
        // value not listed returns None.
        return typeCategory switch
        {
            410 => WeaponCategory.Sword,                 // 剑
            420 or 421 => WeaponCategory.Blade,          // 刀
            430 => WeaponCategory.Hook,                  // 钩刀
            440 => WeaponCategory.Whip,                  // 九节鞭
            450 => WeaponCategory.Axe,                   // 斧
            460 => WeaponCategory.Hammer,                // 锤
            480 => WeaponCategory.Club,                  // 妖棒
            481 => WeaponCategory.Scepter,               // 节杖
            490 => WeaponCategory.Dagger,                // 匕首
            500 => WeaponCategory.Bow,                   // 弓
            510 => WeaponCategory.Glaive,                // 大戟
            511 => WeaponCategory.Scythe,                // 镰刃
            530 => WeaponCategory.Poleaxe,               // 战斧
            540 => WeaponCategory.LongHammer,            // 重锤
            560 => WeaponCategory.Spear,                 // 枪
            561 => WeaponCategory.Wand,                  // 法杖
            580 => WeaponCategory.Halberd,               // 戟
            >= 601 and <= 624 => WeaponCategory.Staff,   // 棍
            900 => WeaponCategory.Shield,                // 盾
            _ => WeaponCategory.None
        };
    }

    /// <summary>
    /// 根据物品品质获取颜色
    /// </summary>
    public static Color GetQualityColor(Core.Models.Items.ItemQuality quality)
    {
        // Common has no arm of its own, so it gets the default color (90,100,120). The trail
        // constructor relies on this for its starting color.
        return quality switch
        {
            Core.Models.Items.ItemQuality.Legend => new Color(200, 160, 40),      // 传奇 - 金色
            Core.Models.Items.ItemQuality.Immortal => new Color(140, 60, 180),    // 不朽 - 紫晶色
            Core.Models.Items.ItemQuality.Epic => new Color(60, 180, 100),        // 史诗 - 翠绿
            Core.Models.Items.ItemQuality.Super => new Color(60, 140, 200),       // 至尊 - 深蓝
            Core.Models.Items.ItemQuality.Normal => new Color(140, 140, 150),     // 普通 - 银灰
            Core.Models.Items.ItemQuality.Refined => new Color(120, 120, 130),    // 精良 - 浅灰
            Core.Models.Items.ItemQuality.Unique => new Color(100, 100, 110),     // 独特 - 暗灰
            _ => new Color(90, 100, 120)
        };
    }

    /// <summary>
    /// 根据武器类别获取对应的斩击效果类型
    /// </summary>
    public static SlashEffectType GetSlashType(WeaponCategory category)
    {
        // Each category maps to exactly one slash type. None, and any unlisted value, maps to
        // SlashEffectType.None, which stops AddPoint from starting a slash.
        return category switch
        {
            WeaponCategory.Sword => SlashEffectType.SwordSlash,
            WeaponCategory.Blade => SlashEffectType.BladeSlash,
            WeaponCategory.Hook => SlashEffectType.HookSlash,
            WeaponCategory.Whip => SlashEffectType.WhipLash,
            WeaponCategory.Axe => SlashEffectType.AxeChop,
            WeaponCategory.Hammer => SlashEffectType.HammerSmash,
            WeaponCategory.Club => SlashEffectType.ClubHit,
            WeaponCategory.Scepter => SlashEffectType.ScepterStrike,
            WeaponCategory.Dagger => SlashEffectType.DaggerStab,
            WeaponCategory.Bow => SlashEffectType.BowShot,
            WeaponCategory.Glaive => SlashEffectType.GlaiveSlash,
            WeaponCategory.Scythe => SlashEffectType.ScytheSlash,
            WeaponCategory.Poleaxe => SlashEffectType.PoleaxeSwing,
            WeaponCategory.LongHammer => SlashEffectType.LongHammerSmash,
            WeaponCategory.Spear => SlashEffectType.SpearThrust,
            WeaponCategory.Wand => SlashEffectType.WandWave,
            WeaponCategory.Halberd => SlashEffectType.HalberdSlash,
            WeaponCategory.Staff => SlashEffectType.StaffSwing,
            WeaponCategory.Shield => SlashEffectType.ShieldBash,
            _ => SlashEffectType.None
        };
    }
}

#region 武器轨迹系统数据结构

/// <summary>
/// 武器轨迹点
/// </summary>
public struct WeaponTrailPoint
{
    public Vector3 TipPosition;      // 轨迹点位置（刀尖）
    public Vector3 BasePosition;     // 轨迹点位置（刀根）
    public float Age;                // 存在时间
    public float MaxAge;             // 最大存在时间
    
    /// <summary>
    /// Opacity falls linearly from 1 to 0 over MaxAge and never goes below 0. For example, Age
    /// 0.075 with MaxAge 0.15 gives 0.5.
    /// </summary>
    public float Alpha => Math.Max(0, 1f - (Age / MaxAge));
}

/// <summary>
/// 实体武器轨迹管理器
/// </summary>
public class EntityWeaponTrail
{
    /// <summary>
    /// _head is the next slot to write. The newest sample is at _head-1 and the oldest is at
    /// _head-_count, both wrapped modulo MaxTrailPoints.
    /// </summary>
    private readonly WeaponTrailPoint[] _trailPoints;  // 环形缓冲区
    private int _head;                                  // 当前写入位置
    private int _count;                                 // 当前有效点数
    private bool _isActive;                            // 轨迹是否激活（攻击动作中）
    private float _timeSinceLastPoint;                 // 上一次点添加后的时间
    
    // 性能参数
    public const int MaxTrailPoints = 16;             // 最大轨迹点数量（优化性能）
    /// <summary>
    /// The timer is set back to 0 rather than reduced by the interval. At 60 fps (deltaTime about
    /// 0.016), this adds roughly one point per frame.
    /// </summary>
    public const float PointInterval = 0.016f;        // 点添加间隔（约每秒60次）
    /// <summary>
    /// With about one point per frame, samples die after about 9 or 10 frames, so the 16-slot
    /// buffer is seldom full.
    /// </summary>
    public const float TrailLifetime = 0.15f;         // 轨迹点存活时间
    
    // 方案B: 斩击效果
    private float _slashProgress;              // 当前斩击进度 (0=刚开始, 1=完成)
    private bool _slashTriggered;              // 本次攻击是否已触发斩击
    private Vector3 _slashStartTip;            // 斩击起点(刀尖)
    private Vector3 _slashStartBase;           // 斩击起点(刀根)
    private Vector3 _slashEndTip;              // 斩击终点(刀尖)
    private Vector3 _slashEndBase;            // 斩击终点(刀根)

    public bool IsActive => _isActive;
    public int Count => _count;
    
    // 武器属性
    public uint WeaponItemId { get; private set; }
    public WeaponCategory WeaponType { get; private set; }
    public Core.Models.Items.ItemQuality WeaponQuality { get; private set; }
    public SlashEffectType SlashType { get; private set; }
    public Color QualityColor { get; private set; }

    public float SlashProgress => _slashProgress;
    /// <summary>
    /// This is true from the moment a slash is triggered until Update takes its progress to 1.
    /// </summary>
    public bool HasActiveSlash => _slashTriggered && _slashProgress < 1.0f;
    public Vector3 SlashStartTip => _slashStartTip;
    public Vector3 SlashStartBase => _slashStartBase;
    public Vector3 SlashEndTip => _slashEndTip;
    public Vector3 SlashEndBase => _slashEndBase;

    public EntityWeaponTrail()
    {
        _trailPoints = new WeaponTrailPoint[MaxTrailPoints];
        _head = 0;
        _count = 0;
        _isActive = false;
        _timeSinceLastPoint = 0f;
        WeaponItemId = 0;
        WeaponType = WeaponCategory.None;
        WeaponQuality = Core.Models.Items.ItemQuality.Common;
        SlashType = SlashEffectType.None;
        QualityColor = WeaponEffectHelper.GetQualityColor(WeaponQuality);
        // Progress starts at 1, which reads as finished, so HasActiveSlash is false until a slash
        // is triggered.
        _slashProgress = 1.0f;
        _slashTriggered = false;
    }

    /// <summary>
    /// 设置武器信息
    /// </summary>
    public void SetWeaponInfo(uint itemId)
    {
        // Passing the same id again does nothing. Because WeaponItemId starts at 0, passing 0
        // first keeps the defaults, including the Common color.
        if (itemId == WeaponItemId) return;

        WeaponItemId = itemId;
        WeaponType = WeaponEffectHelper.GetWeaponCategory(itemId);
        WeaponQuality = Core.Models.Items.GameItem.GetQuality(itemId);
        SlashType = WeaponEffectHelper.GetSlashType(WeaponType);
        QualityColor = WeaponEffectHelper.GetQualityColor(WeaponQuality);
        Core.LogFile.Write($"[WeaponTrail] SetWeaponInfo: itemId={itemId}, type={WeaponType}, quality={WeaponQuality}, slashType={SlashType}");
    }

    /// <summary>
    /// 激活轨迹
    /// </summary>
    public void StartTrail()
    {
        _isActive = true;
        _head = 0;
        _count = 0;
        _timeSinceLastPoint = 0f;
        // Resetting the trigger allows exactly one slash for each StartTrail call.
        _slashTriggered = false;
        _slashProgress = 1.0f;
    }

    /// <summary>
    /// 停用轨迹
    /// </summary>
    public void StopTrail()
    {
        // Only the flag changes. The stored points remain and keep ageing in Update until they
        // expire.
        _isActive = false;
    }

    /// <summary>
    /// 清除所有轨迹点
    /// </summary>
    public void Clear()
    {
        // Slash fields are not reset here, so a slash already running keeps advancing in Update.
        _isActive = false;
        _count = 0;
        _head = 0;
    }

    /// <summary>
    /// 添加新的轨迹点（仅在激活状态下调用）
    /// </summary>
    public void AddPoint(Vector3 tipPosition, Vector3 basePosition, float deltaTime)
    {
        // This method does not read _isActive. The caller decides when samples are taken.
        _timeSinceLastPoint += deltaTime;
        if (_timeSinceLastPoint < PointInterval) return;

        _timeSinceLastPoint = 0f;

        var newPoint = new WeaponTrailPoint
        {
            TipPosition = tipPosition,
            BasePosition = basePosition,
            Age = 0f,
            MaxAge = TrailLifetime
        };

        // 方案B: 检测是否开始新斩击 (有刀尖移动)
        if (_count >= 2 && !_slashTriggered && SlashType != SlashEffectType.None)
        {
            // With _head as the next write slot, this index is the oldest sample still stored, so
            // the movement is measured across the whole retained trail.
            int prevIdx = (_head - _count + MaxTrailPoints) % MaxTrailPoints;
            var prevPoint = _trailPoints[prevIdx];
            
            // 计算刀尖移动距离
            float tipMovement = Vector3.Distance(tipPosition, prevPoint.TipPosition);
            // The tip must move more than 0.05 world units from that sample. The start and end
            // points are copied at this moment and do not follow later samples.
            if (tipMovement > 0.05f)
            {
                _slashTriggered = true;
                _slashProgress = 0f;
                _slashStartTip = prevPoint.TipPosition;
                _slashStartBase = prevPoint.BasePosition;
                _slashEndTip = tipPosition;
                _slashEndBase = basePosition;
                Core.LogFile.Write($"[WeaponTrail] Slash triggered! type={SlashType}, movement={tipMovement:F3}, " +
                    $"start=({_slashStartTip.X:F2},{_slashStartTip.Y:F2},{_slashStartTip.Z:F2}), " +
                    $"end=({_slashEndTip.X:F2},{_slashEndTip.Y:F2},{_slashEndTip.Z:F2})");
            }
        }

        _trailPoints[_head] = newPoint;
        // When the buffer is full, _count stays at 16 and the next write replaces the oldest
        // sample.
        _head = (_head + 1) % MaxTrailPoints;
        if (_count < MaxTrailPoints)
            _count++;
    }

    /// <summary>
    /// 更新轨迹点生命周期
    /// </summary>
    public void Update(float deltaTime)
    {
        // 更新所有点的存在时间
        for (int i = 0; i < _count; i++)
        {
            // This walks from newest to oldest, matching GetPoints. Only slots counted in _count
            // age.
            int idx = (_head - 1 - i + MaxTrailPoints) % MaxTrailPoints;
            _trailPoints[idx].Age += deltaTime;
        }

        // 清除生命周期结束的点（从队尾）
        while (_count > 0)
        {
            int tailIdx = (_head - _count + MaxTrailPoints) % MaxTrailPoints;
            // Every sample has the same MaxAge and the tail is the oldest, so expired samples are
            // always at the tail. The loop stops at the first one still alive.
            if (_trailPoints[tailIdx].Age >= _trailPoints[tailIdx].MaxAge)
            {
                _count--;
                continue;
            }
            break;
        }

        // 方案B: 更新斩击进度
        if (_slashTriggered && _slashProgress < 1.0f)
        {
            // At 2.5 per second a slash finishes in 0.4 s, and it is held at 1 afterwards.
            _slashProgress += deltaTime * 2.5f; // 斩击速度 (约0.4秒完成)
            if (_slashProgress >= 1.0f)
            {
                _slashProgress = 1.0f;
            }
        }
    }

    /// <summary>
    /// 获取所有有效轨迹点（从新到旧）
    /// </summary>
    public IEnumerable<WeaponTrailPoint> GetPoints()
    {
        for (int i = 0; i < _count; i++)
        {
            // The order is newest first, so index 0 is the latest tip and base sample. The values
            // are copies of the structs, and changing them does not affect the buffer.
            int idx = (_head - 1 - i + MaxTrailPoints) % MaxTrailPoints;
            yield return _trailPoints[idx];
        }
    }
}

#endregion
