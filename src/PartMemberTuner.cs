/*
 * Finds tunable numeric and boolean members on a game part and reads or writes them as
 * invariant-culture text. Discover reflects over the part, the other components on its GameObject
 * and the components on its children. It keeps public instance fields and read-write properties
 * declared in game assemblies, filters them through a noise list and a per-part allow table,
 * labels them from a language-selected map, sorts them, and then puts synthetic
 * PartPhysicsOverride entries in front. Each resulting Member carries the Target and the FieldInfo
 * or PropertyInfo that Read and Write use later, so discovery has to run before either. Synthetic
 * paths are read through PartPhysicsOverride and refused by Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Per-part variable discovery and uniform text-form read/write.
/// </summary>
public static class PartMemberTuner
{
    /// <summary>
    /// Toggle marks members whose text is "1" or "0", and Display maps only Toggle members to
    /// on/off labels; every other member is Number.
    /// </summary>
    public enum Kind
    {
        Number,
        Toggle
    }

    /// <summary>
    /// One tunable value found by Discover. Reflected members have exactly one of Field or Property
    /// set and are read or written through Target; synthetic PartPhysicsOverride members have
    /// neither and are resolved by Path alone.
    /// </summary>
    public sealed class Member
    {
        /// <summary>
        /// Component type name, a colon and the member name, e.g. "Rocket:m_boostForce". It is
        /// unique within one Discover result because every add goes through the shared seen set.
        /// </summary>
        public string Path;
        public string ComponentName;
        public string MemberName;
        /// <summary>
        /// Fixed at discovery in the language active at that moment; a later language switch does
        /// not relabel members that already exist.
        /// </summary>
        public string Label;
        public Kind Kind;
        /// <summary>
        /// Editing increment: 1 for ints, 0.05 for names containing "mass", 1 otherwise, or the
        /// explicit value passed for a synthetic member (e.g. 15 for own rotation).
        /// </summary>
        public float Step;

        /// <summary>
        /// Component whose member is read and written. For synthetic members it is the part itself,
        /// and PartPhysicsOverride is looked up on it.
        /// </summary>
        public Component Target;
        public FieldInfo Field;
        public PropertyInfo Property;
        public Type ValueType;
        /// <summary>
        /// True for int members; enum members are recognised through ValueType.IsEnum in Read and
        /// Write instead.
        /// </summary>
        public bool IsInt;
        public bool IsBool;
    }

    private const int MaxComponentDepth = 4;

    /// <summary>
    /// Member names dropped from every component, matched by exact case-sensitive name, which is
    /// why both "m_zOffset" and "m_ZOffset" are listed. Names are matched alone, without the
    /// component prefix.
    /// </summary>
    private static readonly HashSet<string> ExcludedFields = new HashSet<string>(StringComparer.Ordinal)
    {
        "m_coordX", "m_coordY", "m_gridRotation", "m_flipped", "m_partType", "m_partTier",
        "m_buildingIndex", "m_customPartIndex", "customPartIndex", "m_partIndex",
        "m_enclosedPart", "m_parentContraption", "m_contraption", "m_grid", "m_zOffset",
        "m_ZOffset", "m_internalIndex", "m_globalIndex", "m_showIndex", "m_connectorIndex",
        "m_saveIndex", "m_instanceId", "m_sortingOrder", "m_layer", "m_seed", "m_id",
        "m_slotIndex", "m_layerIndex", "LayerIndex", "IsOnBaseLayer", "Rotation", "Tier", "Type",
        "StrictConnectedComponent", "Temperature", "EnginePower", "PowerConsumption",
        "CheckCameraLimits", "FuelComponentIndex", "canBeLit", "canLitObjects", "canCollide",
        "hasHit", "valid", "isEnabled",
        "m_pivotX", "m_pivotY", "m_scaleX", "m_scaleY", "m_updateCollider", "vertexCount",
        "usesCurves", "m_material",
        "m_gridXmin", "m_gridXmax", "m_gridYmin", "m_gridYmax", "m_springStiffness",
        "m_damping", "m_radius", "m_speedMin", "m_speedMax", "targetForce", "m_defaultSpeed",
        "m_boostForce", "craftable", "lootCrateReward",
    };

    /// <summary>
    /// Chinese labels keyed by bare member name, so every component with that member gets the same
    /// label. Names missing here fall back to the member name without its "m_" prefix.
    /// </summary>
    private static readonly Dictionary<string, string> LabelMap = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "m_force", "出力" },
        { "m_maximumSpeed", "极速" },
        { "m_maximumRotationSpeed", "转速" },
        { "m_defaultSpeed", "基础转速" },
        { "m_stickiness", "吸附力" },
        { "m_stiffness", "刚度" },
        { "m_damping", "阻尼" },
        { "m_radius", "作用半径" },
        { "m_speedMin", "最低速度" },
        { "m_speedMax", "最高速度" },
        { "m_boostForce", "推进力" },
        { "m_mass", "质量" },
        { "m_breakVelocity", "断裂速度" },
        { "m_enginePower", "引擎功率" },
        { "m_powerConsumption", "耗能" },
        { "m_interactiveRadius", "交互半径" },
        { "m_springStiffness", "悬挂刚度" },
        { "targetForce", "推力" },
        { "startTime", "启动时间" },
        { "offTime", "停止时间" },
        { "onTime", "运行时间" },
        { "delayedStart", "延迟启动" },
        { "hearingDistance", "听觉距离" },
        { "m_speedScale", "速度系数" },
        { "m_forceMultiplier", "升力倍数" },
        { "m_lateralForceMultiplier", "侧向力倍数" },
        { "m_speedThreshold", "速度阈值" },
        { "m_explosionRadius", "爆炸半径" },
        { "m_explosionImpulse", "爆炸冲量" },
        { "m_ShootTime", "发射间隔" },
        { "m_WindingTime", "上弦时间" },
        { "m_SpringYDrive", "Y 轴跟随强度" },
        { "m_SpringYDriveDamper", "Y 轴跟随阻尼" },
        { "m_drag", "空气阻力" },
        { "m_targetDeviationX", "瞄准横向偏移" },
        { "m_targetDistanceY", "瞄准纵向距离" },
        { "m_type", "类型" },
        { "m_boostDuration", "推进时长" },
        { "m_boostEndDuration", "尾焰时长" },
        { "m_ignitionTime", "点火延迟" },
        { "m_loopAudioTimeLimit", "循环音上限" },
        { "m_explodes", "会爆炸" },
        { "m_triggerSpeed", "引爆速度" },
        { "m_numberOfBalloons", "气球数量" },
        { "m_ghostBalloon", "残影气球" },
        { "m_popped", "已爆" },
        { "m_running", "运行中" },
        { "m_static", "固定不动" },
        { "m_enabled", "已启用" },
        { "m_dropped", "已投放" },
        { "m_autoAlign", "自动对齐" },
        { "m_eightWay", "八向连接" },
        { "m_jointType", "关节类型" },
        { "m_jointConnectionType", "连接类型" },
        { "m_jointConnectionDirection", "连接方向" },
        { "m_customJointConnectionDirection", "自定义连接方向" },
        { "m_jointConnectionStrength", "连接强度" },
        { "m_gridXmin", "网格下限 X" },
        { "m_gridXmax", "网格上限 X" },
        { "m_gridYmin", "网格下限 Y" },
        { "m_gridYmax", "网格上限 Y" },
        { "m_pitch", "俯仰角" },
        { "m_isSilent", "静音" },
        { "m_checkRotation", "检查旋转" },
        { "m_forceDirection", "受力方向" },
        { "m_isRotor", "作为旋翼" },
        { "m_inWorldCoordinates", "世界坐标模式" },
        { "m_expressionSetTime", "表情切换间隔" },
        { "m_currentExpression", "当前表情" },
        { "m_followMouse", "跟随鼠标" },
        { "m_maxMove", "最大位移" },
        { "m_steeringMultiplier", "操舵倍数" },
        { "m_liftConstant", "升力系数" },
        { "m_dragConstant", "阻力系数" },
        { "m_minimumDistance", "最小距离" },
        { "m_maxHookDistance", "钩爪最大距离" },
        { "m_springStrength", "弹簧强度" },
        { "m_maxWindingSpeed", "最大收绳速度" },
        { "m_rewindingTime", "回收时间" },
        { "m_borderWidth", "边框宽度" },
        { "lightType", "光源类型" },
        { "beamAngle", "光束角度" },
        { "beamCut", "光束截断" },
        { "canBeLit", "可被照亮" },
        { "liftConstant", "升力常数" },
        { "dragConstant", "阻力常数" },
        { "energyMultiplier", "能量倍数" },
        { "speedFunThreshold", "愉悦速度阈值" },
        { "speedFearThreshold", "恐惧速度阈值" },
        { "fallFearThreshold", "坠落恐惧阈值" },
        { "craftable", "可制造" },
        { "lootCrateReward", "掉落奖励" },
        { "followMouse", "跟随鼠标" },
        { "size", "尺寸" },
        { "usesCurves", "使用曲线" },
        { "colliderSize", "碰撞体尺寸" },
        { "baseLightSize", "基础光照尺寸" },
        { "borderWidth", "边框宽度" },
        { "vertexCount", "顶点数" },
    };

    /// <summary>
    /// English labels, used instead of LabelMap when IsChinese is false; lookup and fallback rules
    /// are the same.
    /// </summary>
    private static readonly Dictionary<string, string> LabelMapEn = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "m_force", "Force" },
        { "m_maximumSpeed", "Max Speed" },
        { "m_maximumRotationSpeed", "Spin Speed" },
        { "m_defaultSpeed", "Base Spin Speed" },
        { "m_stickiness", "Stickiness" },
        { "m_stiffness", "Stiffness" },
        { "m_damping", "Damping" },
        { "m_radius", "Effect Radius" },
        { "m_speedMin", "Min Speed" },
        { "m_speedMax", "Max Speed" },
        { "m_boostForce", "Boost Force" },
        { "m_mass", "Mass" },
        { "m_breakVelocity", "Break Velocity" },
        { "m_enginePower", "Engine Power" },
        { "m_powerConsumption", "Power Use" },
        { "m_interactiveRadius", "Interaction Radius" },
        { "m_springStiffness", "Spring Stiffness" },
        { "targetForce", "Thrust" },
        { "startTime", "Start Time" },
        { "offTime", "Off Time" },
        { "onTime", "On Time" },
        { "delayedStart", "Delayed Start" },
        { "hearingDistance", "Hearing Distance" },
        { "m_speedScale", "Speed Scale" },
        { "m_forceMultiplier", "Lift Multiplier" },
        { "m_lateralForceMultiplier", "Lateral Force Mult." },
        { "m_speedThreshold", "Speed Threshold" },
        { "m_explosionRadius", "Explosion Radius" },
        { "m_explosionImpulse", "Explosion Impulse" },
        { "m_ShootTime", "Shoot Interval" },
        { "m_WindingTime", "Winding Time" },
        { "m_SpringYDrive", "Y Follow Strength" },
        { "m_SpringYDriveDamper", "Y Follow Damping" },
        { "m_drag", "Air Drag" },
        { "m_targetDeviationX", "Aim X Offset" },
        { "m_targetDistanceY", "Aim Y Distance" },
        { "m_type", "Type" },
        { "m_boostDuration", "Boost Duration" },
        { "m_boostEndDuration", "Flame Duration" },
        { "m_ignitionTime", "Ignition Delay" },
        { "m_loopAudioTimeLimit", "Loop Audio Limit" },
        { "m_explodes", "Explodes" },
        { "m_triggerSpeed", "Trigger Speed" },
        { "m_numberOfBalloons", "Balloon Count" },
        { "m_ghostBalloon", "Ghost Balloon" },
        { "m_popped", "Popped" },
        { "m_running", "Running" },
        { "m_static", "Static" },
        { "m_enabled", "Enabled" },
        { "m_dropped", "Dropped" },
        { "m_autoAlign", "Auto Align" },
        { "m_eightWay", "8-Way Connect" },
        { "m_jointType", "Joint Type" },
        { "m_jointConnectionType", "Connect Type" },
        { "m_jointConnectionDirection", "Connect Direction" },
        { "m_customJointConnectionDirection", "Custom Connect Dir." },
        { "m_jointConnectionStrength", "Connect Strength" },
        { "m_gridXmin", "Grid Min X" },
        { "m_gridXmax", "Grid Max X" },
        { "m_gridYmin", "Grid Min Y" },
        { "m_gridYmax", "Grid Max Y" },
        { "m_pitch", "Pitch" },
        { "m_isSilent", "Silent" },
        { "m_checkRotation", "Check Rotation" },
        { "m_forceDirection", "Force Direction" },
        { "m_isRotor", "As Rotor" },
        { "m_inWorldCoordinates", "World Coordinates" },
        { "m_expressionSetTime", "Expression Interval" },
        { "m_currentExpression", "Current Expression" },
        { "m_followMouse", "Follow Mouse" },
        { "m_maxMove", "Max Move" },
        { "m_steeringMultiplier", "Steering Multiplier" },
        { "m_liftConstant", "Lift Constant" },
        { "m_dragConstant", "Drag Constant" },
        { "m_minimumDistance", "Min Distance" },
        { "m_maxHookDistance", "Max Hook Distance" },
        { "m_springStrength", "Spring Strength" },
        { "m_maxWindingSpeed", "Max Wind Speed" },
        { "m_rewindingTime", "Rewind Time" },
        { "m_borderWidth", "Border Width" },
        { "lightType", "Light Type" },
        { "beamAngle", "Beam Angle" },
        { "beamCut", "Beam Cut" },
        { "canBeLit", "Can Be Lit" },
        { "liftConstant", "Lift Constant" },
        { "dragConstant", "Drag Constant" },
        { "energyMultiplier", "Energy Multiplier" },
        { "speedFunThreshold", "Fun Speed Threshold" },
        { "speedFearThreshold", "Fear Speed Threshold" },
        { "fallFearThreshold", "Fall Fear Threshold" },
        { "craftable", "Craftable" },
        { "lootCrateReward", "Crate Reward" },
        { "followMouse", "Follow Mouse" },
        { "size", "Size" },
        { "usesCurves", "Uses Curves" },
        { "colliderSize", "Collider Size" },
        { "baseLightSize", "Base Light Size" },
        { "borderWidth", "Border Width" },
        { "vertexCount", "Vertex Count" },
    };

    /// <summary>
    /// Evaluated on every access, so labels follow the language in force at the moment a member is
    /// built.
    /// </summary>
    private static bool IsChinese => INUnity.Language == SystemLanguage.Chinese;

    /// <summary>
    /// Members that only make sense on certain parts. Keys are the owning component name
    /// plus a colon plus the member name; values are the part type names that may show it.
    /// Members absent from this table are shown on every part.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> PartOnlyMembers = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
    {
        { "StickyWheel:m_stickiness", new HashSet<string> { "StickyWheel" } },
        { "StickyWheel:m_drag", new HashSet<string> { "StickyWheel" } },
        { "Spring:m_stiffness", new HashSet<string> { "Spring" } },
        { "Spring:m_damping", new HashSet<string> { "Spring" } },
        { "OffRoadWheel:m_springStiffness", new HashSet<string> { "OffRoadWheel" } },
        { "MotorWheel:m_maximumSpeed", new HashSet<string> { "MotorWheel" } },
        { "OffRoadWheel:m_maximumSpeed", new HashSet<string> { "OffRoadWheel" } },
        { "StickyWheel:m_maximumSpeed", new HashSet<string> { "StickyWheel" } },
        { "FanPropeller:m_defaultSpeed", new HashSet<string> { "FanPropeller" } },
        { "Fan:targetForce", new HashSet<string> { "Fan" } },
        { "Fan:startTime", new HashSet<string> { "Fan" } },
        { "Fan:offTime", new HashSet<string> { "Fan" } },
        { "Fan:onTime", new HashSet<string> { "Fan" } },
        { "Fan:delayedStart", new HashSet<string> { "Fan" } },
        { "Fan:hearingDistance", new HashSet<string> { "Fan" } },
        { "SuperMagnet:m_radius", new HashSet<string> { "Pig", "KingPig", "GoldenPig" } },
        { "SuperMagnet:m_speedMin", new HashSet<string> { "Pig", "KingPig", "GoldenPig" } },
        { "SuperMagnet:m_speedMax", new HashSet<string> { "Pig", "KingPig", "GoldenPig" } },
        { "Rocket:m_boostForce", new HashSet<string> { "Rocket", "CokeBottle", "SodaBottle", "RedRocket", "Bellows" } },
        { "Rocket:m_maximumSpeed", new HashSet<string> { "Rocket", "CokeBottle", "SodaBottle", "RedRocket", "Bellows" } },
        { "Rocket:m_ignitionTime", new HashSet<string> { "Rocket", "CokeBottle", "SodaBottle", "RedRocket" } },
        { "Rocket:m_boostDuration", new HashSet<string> { "Rocket", "CokeBottle", "SodaBottle", "RedRocket" } },
        { "Rocket:m_boostEndDuration", new HashSet<string> { "Rocket", "CokeBottle", "SodaBottle", "RedRocket" } },
        { "Rocket:m_explosionRadius", new HashSet<string> { "Rocket", "RedRocket" } },
        { "Rocket:m_explosionImpulse", new HashSet<string> { "Rocket", "RedRocket" } },
        { "Rocket:m_explodes", new HashSet<string> { "Rocket", "RedRocket" } },
        { "Rocket:m_loopAudioTimeLimit", new HashSet<string> { "Rocket", "CokeBottle", "SodaBottle", "RedRocket" } },
        { "Bellows:m_boostForce", new HashSet<string> { "Bellows" } },
        { "Umbrella:m_liftConstant", new HashSet<string> { "Umbrella", "PoweredUmbrella" } },
        { "Umbrella:m_dragConstant", new HashSet<string> { "Umbrella", "PoweredUmbrella" } },
        { "Umbrella:liftConstant", new HashSet<string> { "Umbrella", "PoweredUmbrella" } },
        { "Umbrella:dragConstant", new HashSet<string> { "Umbrella", "PoweredUmbrella" } },
        { "GrapplingHook:m_maxHookDistance", new HashSet<string> { "GrapplingHook" } },
        { "GrapplingHook:m_springStrength", new HashSet<string> { "GrapplingHook" } },
        { "GrapplingHook:m_maxWindingSpeed", new HashSet<string> { "GrapplingHook" } },
        { "GrapplingHook:m_rewindingTime", new HashSet<string> { "GrapplingHook" } },
        { "GrapplingHook:m_minimumDistance", new HashSet<string> { "GrapplingHook" } },
        { "TNT:m_triggerSpeed", new HashSet<string> { "TNT" } },
        { "Pig:speedFunThreshold", new HashSet<string> { "Pig", "KingPig", "GoldenPig" } },
        { "Pig:speedFearThreshold", new HashSet<string> { "Pig", "KingPig", "GoldenPig" } },
        { "Pig:fallFearThreshold", new HashSet<string> { "Pig", "KingPig", "GoldenPig" } },
        { "Pig:m_expressionSetTime", new HashSet<string> { "Pig", "KingPig", "GoldenPig" } },
        { "Pig:m_currentExpression", new HashSet<string> { "Pig", "KingPig", "GoldenPig" } },
        { "Balloon:m_numberOfBalloons", new HashSet<string> { "Balloon", "Balloons2", "Balloons3" } },
        { "Balloon:m_ghostBalloon", new HashSet<string> { "Balloon", "Balloons2", "Balloons3" } },
        { "PointLight:lightType", new HashSet<string> { "PointLight", "SpotLight" } },
        { "SpotLight:lightType", new HashSet<string> { "PointLight", "SpotLight" } },
        { "PointLight:beamAngle", new HashSet<string> { "SpotLight" } },
        { "SpotLight:beamAngle", new HashSet<string> { "SpotLight" } },
        { "PointLight:beamCut", new HashSet<string> { "SpotLight" } },
        { "SpotLight:beamCut", new HashSet<string> { "SpotLight" } },
        { "PointLight:baseLightSize", new HashSet<string> { "PointLight", "SpotLight" } },
        { "SpotLight:baseLightSize", new HashSet<string> { "PointLight", "SpotLight" } },
    };

    /// <summary>
    /// Synthetic paths share the reflected "Component:member" format, so they pass through the same
    /// seen set as reflected members; IsSpecialPath recognises exactly these constants. SizePath is
    /// recognised by IsSpecialPath and Read, but AddSpecialMembers does not add it.
    /// </summary>
    public const string SizePath = "PartPhysicsOverride:_size";
    public const string OffsetXPath = "PartPhysicsOverride:_offX";
    public const string OffsetYPath = "PartPhysicsOverride:_offY";
    public const string RotationZPath = "PartPhysicsOverride:_rotZ";
    public const string LayerPath = "PartPhysicsOverride:_layer";
    public const string RemoteLinkPath = "PartPhysicsOverride:_remoteLink";
    public const string DockMergePath = "PartPhysicsOverride:_dockMerge";
    public const string FrameShapePath = "PartPhysicsOverride:_shape";
    public const string StretchXPath = "PartPhysicsOverride:_stretchX";
    public const string StretchYPath = "PartPhysicsOverride:_stretchY";
    public const string WheelScalePath = "PartPhysicsOverride:_wheelScale";

    /// <summary>Synthetic member of every part: the output multiplier.</summary>
    public const string PowerPath = "PartPhysicsOverride:_power";

    /// <summary>Synthetic member of every part: the suction multiplier.</summary>
    public const string SuctionPath = "PartPhysicsOverride:_suction";

    /// <summary>Plausibility cap for written float values.</summary>
    private const float MaxAbsValue = 100000000f;

    /// <summary>
    /// Builds the member list for one part in three passes: the part object under its runtime type
    /// name, the other components on its GameObject, then components on child objects, including
    /// inactive ones. Because the seen set is shared, the first component scanned wins a path: two
    /// children both carrying a Fan component yield one "Fan:..." entry per member, targeting
    /// whichever GetComponentsInChildren returned first. A null part gives an empty list.
    /// </summary>
    public static List<Member> Discover(BasePart part)
    {
        List<Member> list = new List<Member>();
        if (part == null)
        {
            return list;
        }

        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

        // The part goes first so its own members claim their paths before any sibling or child
        // with the same type name.
        DiscoverOn(part, part, part.GetType().Name, part, list, seen);

        Component[] components = part.GetComponents<Component>();
        for (int i = 0; i < components.Length; i++)
        {
            Component component = components[i];
            // The part also appears in GetComponents; it is skipped because the first pass already
            // covered it.
            if (component == null || component == part)
            {
                continue;
            }
            DiscoverOn(part, component, component.GetType().Name, component, list, seen);
        }

        // Passing true includes inactive children. This call also returns components on the part's
        // own GameObject, which the transform check skips as already scanned.
        Component[] children = part.GetComponentsInChildren<Component>(true);
        for (int i = 0; i < children.Length; i++)
        {
            Component component = children[i];
            if (component == null || component == part || component.transform == part.transform)
            {
                continue;
            }
            DiscoverOn(part, component, component.GetType().Name, component, list, seen);
        }

        // Sorting runs before the synthetic members are added, so those stay ahead of the sorted
        // block instead of being mixed into it.
        list.Sort(CompareMembers);
        AddSpecialMembers(part, list, seen);

        return list;
    }

    /// <summary>
    /// Matches the synthetic path constants; Read routes these to PartPhysicsOverride and Write
    /// returns false for them.
    /// </summary>
    public static bool IsSpecialPath(string path)
    {
        return path == SizePath
            || path == OffsetXPath
            || path == OffsetYPath
            || path == RotationZPath
            || path == LayerPath
            || path == PowerPath
            || path == SuctionPath
            || path == StretchXPath
            || path == StretchYPath
            || path == WheelScalePath
            || path == RemoteLinkPath
            || path == DockMergePath
            || path == FrameShapePath;
    }

    /// <summary>
    /// Each AddSpecialMember call inserts at index 0, so the final order is the reverse of the
    /// calls. With every feature available the list starts Shape, Dock Merge, Remote Link, Wheel
    /// Size, Stretch X, Stretch Y, Offset X, Offset Y, Own Rotation, Draw Layer, Output Mult.,
    /// Suction Mult., then the sorted reflected members.
    /// </summary>
    private static void AddSpecialMembers(BasePart part, List<Member> list, HashSet<string> seen)
    {
        if (part == null)
        {
            return;
        }

        AddSpecialMember(list, seen, part, SuctionPath, "_suction", "吸力倍率", "Suction Mult.", 0.1f);
        AddSpecialMember(list, seen, part, PowerPath, "_power", "出力倍率", "Output Mult.", 0.1f);
        AddSpecialMember(list, seen, part, LayerPath, "_layer", "绘制图层", "Draw Layer", 1f);
        AddSpecialMember(list, seen, part, RotationZPath, "_rotZ", "自转角", "Own Rotation", 15f);
        // Offsets are left out when PartPhysicsOverride reports the part as being in remote mode.
        if (!PartPhysicsOverride.IsRemoteMode(part))
        {
            AddSpecialMember(list, seen, part, OffsetYPath, "_offY", "上下偏移", "Offset Y", 0.05f);
            AddSpecialMember(list, seen, part, OffsetXPath, "_offX", "左右偏移", "Offset X", 0.05f);
        }

        // Stretch entries appear only when the part's size is not locked.
        if (!PartPhysicsOverride.IsSizeLocked(part))
        {
            AddSpecialMember(list, seen, part, StretchYPath, "_stretchY", "纵向拉伸", "Stretch Y", 0.1f);
            AddSpecialMember(list, seen, part, StretchXPath, "_stretchX", "横向拉伸", "Stretch X", 0.1f);
        }

        if (PartPhysicsOverride.IsWheelScaleAvailable(part))
        {
            AddSpecialMember(list, seen, part, WheelScalePath, "_wheelScale", "轮子大小", "Wheel Size", 0.1f);
        }

        if (PartPhysicsOverride.IsRemoteLinkAvailable(part))
        {
            AddSpecialMember(list, seen, part, RemoteLinkPath, "_remoteLink", "远程连接", "Remote Link", 1f);
            // AddSpecialMember builds a float Number member, and the one it just inserted sits at
            // index 0, so this retypes that entry as a boolean toggle.
            if (list.Count > 0)
            {
                list[0].Kind = Kind.Toggle;
                list[0].ValueType = typeof(bool);
            }
        }

        if (PartPhysicsOverride.IsDockMergeAvailable(part))
        {
            AddSpecialMember(list, seen, part, DockMergePath, "_dockMerge", "对接合体", "Dock Merge", 1f);
            if (list.Count > 0)
            {
                list[0].Kind = Kind.Toggle;
                list[0].ValueType = typeof(bool);
            }
        }

        if (PartPhysicsOverride.IsFrameShapeAvailable(part))
        {
            AddSpecialMember(list, seen, part, FrameShapePath, "_shape", "形状", "Shape", 1f);
        }
    }

    /// <summary>
    /// Builds a synthetic float member that targets the part, has no Field or Property, and goes at
    /// the front of the list. The seen check makes a repeated call with the same path do nothing.
    /// </summary>
    private static void AddSpecialMember(List<Member> list, HashSet<string> seen, BasePart part, string path, string memberName, string label, string labelEn, float step)
    {
        if (!seen.Add(path))
        {
            return;
        }

        Member member = new Member();
        member.Path = path;
        member.ComponentName = "PartPhysicsOverride";
        member.MemberName = memberName;
        member.Label = IsChinese ? label : labelEn;
        member.Kind = Kind.Number;
        member.Step = step;
        member.ValueType = typeof(float);
        member.Target = part;
        list.Insert(0, member);
    }

    /// <summary>
    /// Orders by component name, then member name. string.CompareTo uses the current culture,
    /// unlike the ordinal comparers used by the lookup tables.
    /// </summary>
    private static int CompareMembers(Member a, Member b)
    {
        int component = a.ComponentName.CompareTo(b.ComponentName);
        return component == 0 ? a.MemberName.CompareTo(b.MemberName) : component;
    }

    /// <summary>
    /// Collects the members of one object. Owners whose type lives outside the game assemblies,
    /// such as engine components, add nothing. For game types it keeps non-readonly public instance
    /// fields and public instance properties with both accessors and no indexer, all of a supported
    /// type. Members declared in an engine base class are skipped, so inherited properties like
    /// Behaviour.enabled never appear.
    /// </summary>
    private static void DiscoverOn(BasePart part, object owner, string componentName, Component target, List<Member> list, HashSet<string> seen)
    {
        Type type = owner.GetType();
        if (!IsGameAssembly(type.Assembly))
        {
            return;
        }

        FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo field = fields[i];
            // Readonly and const fields cannot be written back, so they are left out.
            if (field.IsInitOnly || field.IsLiteral || field.IsStatic || !IsSupported(field.FieldType))
            {
                continue;
            }

            // A field inherited from an engine type is skipped even when the owner itself is a
            // game type.
            if (IsEngineMember(field.DeclaringType))
            {
                continue;
            }

            TryAdd(part, list, seen, componentName, field.Name, target, field, null, field.FieldType);
        }

        PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        for (int i = 0; i < properties.Length; i++)
        {
            PropertyInfo property = properties[i];
            // Properties need both accessors because Write sets them; indexers are excluded
            // because Read passes no index arguments.
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0 || !IsSupported(property.PropertyType))
            {
                continue;
            }

            if (IsEngineMember(property.DeclaringType))
            {
                continue;
            }

            TryAdd(part, list, seen, componentName, property.Name, target, null, property, property.PropertyType);
        }
    }

    /// <summary>
    /// True when the member was declared in a non-game assembly; a null declaring type counts as
    /// game code.
    /// </summary>
    private static bool IsEngineMember(Type declaringType)
    {
        return declaringType != null && !IsGameAssembly(declaringType.Assembly);
    }

    /// <summary>
    /// Identifies game code by assembly name: the two standard Unity script assemblies, or any
    /// assembly whose name starts with "Innovation".
    /// </summary>
    private static bool IsGameAssembly(Assembly assembly)
    {
        string name = assembly.GetName().Name;
        if (name == "Assembly-CSharp" || name == "Assembly-CSharp-firstpass")
        {
            return true;
        }
        return name.StartsWith("Innovation", StringComparison.Ordinal);
    }

    /// <summary>
    /// Applies the filters in order (noise names, then the per-part table, then the duplicate
    /// check) and builds a Member for the first survivor of each path. Kind and Step come from the
    /// value type and name: a bool gives Toggle, anything else Number; an int "m_count" gets Step
    /// 1, a float "m_mass" gets 0.05.
    /// </summary>
    private static void TryAdd(
        BasePart part,
        List<Member> list,
        HashSet<string> seen,
        string componentName,
        string memberName,
        Component target,
        FieldInfo field,
        PropertyInfo property,
        Type valueType)
    {
        if (IsNoise(memberName))
        {
            return;
        }

        if (!IsAllowedForMember(part, componentName + ":" + memberName))
        {
            return;
        }

        string path = componentName + ":" + memberName;
        // Claims the path. A later component with the same type name and the same member is
        // dropped here.
        if (!seen.Add(path))
        {
            return;
        }

        Member member = new Member();
        member.Path = path;
        member.ComponentName = componentName;
        member.MemberName = memberName;
        member.Label = LabelOf(memberName);
        member.Target = target;
        member.Field = field;
        member.Property = property;
        member.ValueType = valueType;
        member.IsBool = valueType == typeof(bool);
        member.IsInt = valueType == typeof(int) || valueType == typeof(Enum);
        member.Kind = member.IsBool ? Kind.Toggle : Kind.Number;
        member.Step = StepOf(memberName, member.IsInt);
        list.Add(member);
    }

    /// <summary>
    /// Accepts any enum plus float, int, bool, double and long; anything else, including structs
    /// such as Vector2 and strings, is ignored.
    /// </summary>
    private static bool IsSupported(Type type)
    {
        if (type.IsEnum)
        {
            return true;
        }
        return type == typeof(float) || type == typeof(int) || type == typeof(bool) || type == typeof(double) || type == typeof(long);
    }

    /// <summary>
    /// True for names that are never offered: the exclusion set, a fixed list of common bookkeeping
    /// names, and anything starting with "m_save", "m_ignore", "m_editor" or "m_debug". Matching is
    /// case-sensitive, so "m_Save..." passes.
    /// </summary>
    private static bool IsNoise(string name)
    {
        if (ExcludedFields.Contains(name))
        {
            return true;
        }

        switch (name)
        {
            case "enabled":
            case "Enabled":
            case "runInEditMode":
            case "useGUILayout":
            case "Index":
            case "ConnectedComponent":
            case "GeneralConnectedComponent":
            case "CoordX":
            case "CoordY":
            case "Flipped":
            case "GenerationIndex":
            case "GenerationLevel":
            case "GeneratorRefCount":
                return true;
        }

        if (name.StartsWith("m_save", StringComparison.Ordinal)
            || name.StartsWith("m_ignore", StringComparison.Ordinal)
            || name.StartsWith("m_editor", StringComparison.Ordinal)
            || name.StartsWith("m_debug", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Looks the bare member name up in the map for the current language. On a miss it strips a
    /// leading "m_", so "m_foo" becomes "foo" and "speed" stays "speed".
    /// </summary>
    private static string LabelOf(string memberName)
    {
        string label;
        if (IsChinese)
        {
            if (LabelMap.TryGetValue(memberName, out label))
            {
                return label;
            }
        }
        else
        {
            if (LabelMapEn.TryGetValue(memberName, out label))
            {
                return label;
            }
        }

        label = memberName;
        if (label.StartsWith("m_", StringComparison.Ordinal))
        {
            label = label.Substring(2);
        }
        return label;
    }

    /// <summary>
    /// Ints move by whole units. A case-insensitive "mass" anywhere in the name gives 0.05, so
    /// "m_mass" and "totalMass" both get the finer step; every other member gets 1.
    /// </summary>
    private static float StepOf(string memberName, bool isInt)
    {
        if (isInt)
        {
            return 1f;
        }
        if (memberName.IndexOf("mass", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return 0.05f;
        }
        return 1f;
    }

    /// <summary>
    /// Plausibility check used before writing floats: NaN and infinities fail, and so does any
    /// magnitude above 1e8, so 1e8 passes and 2e8 fails.
    /// </summary>
    public static bool InRange(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return false;
        }
        return Mathf.Abs(value) <= MaxAbsValue;
    }

    /// <summary>
    /// Returns the member's current value as invariant text. It returns null when the member, its
    /// target or its value is missing, or when the reflective read throws. Synthetic paths are
    /// answered by PartPhysicsOverride on the target and fall back to defaults when that component
    /// is absent.
    /// </summary>
    public static string Read(Member member)
    {
        if (member == null)
        {
            return null;
        }

        if (IsSpecialPath(member.Path))
        {
            PartPhysicsOverride overrideComponent = member.Target != null ? member.Target.GetComponent<PartPhysicsOverride>() : null;
            if (overrideComponent == null)
            {
                // Without an override component, size, power, suction, both stretches and dock
                // merge report "1", and all other synthetic paths report "0".
                return member.Path == SizePath || member.Path == PowerPath || member.Path == SuctionPath || member.Path == StretchXPath || member.Path == StretchYPath || member.Path == DockMergePath ? "1" : "0";
            }
            // The part is fetched separately so ReadMemberDisplay can use it together with the
            // path.
            BasePart partComponent = member.Target != null ? member.Target.GetComponent<BasePart>() : null;
            return overrideComponent.ReadMemberDisplay(member.Path, partComponent);
        }

        if (member.Target == null)
        {
            return null;
        }

        object value;
        // Any exception from the getter becomes a null result instead of propagating to the
        // caller.
        try
        {
            if (member.Field != null)
            {
                value = member.Field.GetValue(member.Target);
            }
            else if (member.Property != null)
            {
                value = member.Property.GetValue(member.Target, null);
            }
            else
            {
                return null;
            }
        }
        catch (Exception)
        {
            return null;
        }

        if (value == null)
        {
            return null;
        }

        if (member.IsBool)
        {
            // A boxed value that is not a bool reads as false, giving "0".
            bool flag = value is bool && (bool)value;
            return flag ? "1" : "0";
        }

        // Ints and enums go through Int64, so an enum value of 3 prints "3", never its constant
        // name.
        if (member.IsInt || member.ValueType.IsEnum)
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        // Everything else (floats, doubles and longs) is narrowed to float and printed with the
        // round-trip "R" format, so 0.1f prints "0.1" and parses back to the same float.
        return Convert.ToSingle(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses the text with TryParseNumber, converts it to the member's kind and assigns it through
    /// the stored FieldInfo or PropertyInfo. Returns false for null or empty text, synthetic paths,
    /// members without a target or accessor, unparsable text, out-of-range floats, or any exception
    /// from the setter; true means the assignment ran.
    /// </summary>
    public static bool Write(Member member, string text)
    {
        if (member == null || string.IsNullOrEmpty(text))
        {
            return false;
        }

        if (IsSpecialPath(member.Path))
        {
            return false;
        }

        if (member.Target == null || (member.Field == null && member.Property == null))
        {
            return false;
        }

        try
        {
            object parsed;
            if (member.IsBool)
            {
                float numeric;
                if (!TryParseNumber(text, out numeric))
                {
                    return false;
                }
                // Booleans accept any number: "0" gives false, while "1", "-2" or "0.5" give true.
                parsed = (numeric != 0f);
            }
            else if (member.ValueType.IsEnum)
            {
                float numeric;
                if (!TryParseNumber(text, out numeric))
                {
                    return false;
                }
                // The cast truncates toward zero, so "2.9" selects enum value 2. Enum.ToObject
                // also accepts values with no named constant.
                parsed = Enum.ToObject(member.ValueType, (int)numeric);
            }
            else if (member.IsInt)
            {
                float numeric;
                if (!TryParseNumber(text, out numeric))
                {
                    return false;
                }
                // Same truncation as for enums, so "-1.5" stores -1. Only plain floats go through
                // the range check.
                parsed = (int)numeric;
            }
            else
            {
                float numeric;
                // Floats must also pass InRange, so "200000000" is refused.
                if (!TryParseNumber(text, out numeric) || !InRange(numeric))
                {
                    return false;
                }
                parsed = numeric;
            }

            // The earlier guard ensures Property is non-null whenever Field is null, so the else
            // branch always has an accessor.
            if (member.Field != null)
            {
                member.Field.SetValue(member.Target, parsed);
            }
            else
            {
                member.Property.SetValue(member.Target, parsed, null);
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only an optional leading '-', decimal digits and at most one '.', then parses with
    /// the invariant culture. So "-.5" gives -0.5, while "+1", "1e5", " 1", "1,5" and "1..2" are
    /// rejected before parsing.
    /// </summary>
    public static bool TryParseNumber(string text, out float value)
    {
        value = 0f;
        // A lone sign or lone point would pass the character scan, so both are caught here; "-."
        // still gets through to TryParse, which rejects it.
        if (string.IsNullOrEmpty(text) || text == "-" || text == ".")
        {
            return false;
        }

        int dots = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '-')
            {
                // A minus anywhere except the first character fails, so "1-2" and "--1" are
                // refused.
                if (i != 0)
                {
                    return false;
                }
                continue;
            }
            if (c == '.')
            {
                dots++;
                if (dots > 1)
                {
                    return false;
                }
                continue;
            }
            if (c < '0' || c > '9')
            {
                return false;
            }
        }

        // The scan has already limited the characters, so this step only has to handle the value
        // itself.
        if (!float.TryParse(text, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out value))
        {
            return false;
        }

        // A long digit string that overflows float either fails TryParse or comes back as
        // infinity, depending on the runtime; both cases end in false here.
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Turns raw member text into display text. Toggle members show one of two fixed labels: "1" is
    /// on, and any other raw value, including null, is off. Number text passes through unchanged,
    /// and a null member gives an empty string.
    /// </summary>
    public static string Display(Member member, string raw)
    {
        if (member == null)
        {
            return string.Empty;
        }

        if (member.Kind == Kind.Toggle)
        {
            return raw == "1" ? "开" : "关";
        }
        return raw;
    }

    /// <summary>
    /// Members listed in PartOnlyMembers appear only when the part's class or one of its base
    /// classes has a simple type name in the listed set; unlisted members and null parts are always
    /// allowed. For example, "Rocket:m_explodes" on a part class named CokeBottle is hidden unless
    /// a base class is named Rocket or RedRocket.
    /// </summary>
    private static bool IsAllowedForMember(BasePart part, string componentMemberPath)
    {
        HashSet<string> owners;
        if (part == null || !PartOnlyMembers.TryGetValue(componentMemberPath, out owners))
        {
            return true;
        }

        // Walks up the inheritance chain, so subclasses of a listed part type get the same
        // members.
        for (Type t = part.GetType(); t != null; t = t.BaseType)
        {
            if (owners.Contains(t.Name))
            {
                return true;
            }
        }

        return false;
    }
}
