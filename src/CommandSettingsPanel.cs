/*
 * Builds a fixed catalog of 44 game setting entries when the class is constructed, and offers
 * lookups over that catalog. Each entry is added through AddCommand, which stores it twice: once
 * in a flat list kept in call order, and once in a per-category dictionary of lists. GetCommand,
 * SearchCommands and the count methods read only this catalog. SetCommandValue and GetCommandValue
 * pass the feature name straight to Innovation.BP and never consult the catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 指令设置界面 - 为所有游戏指令提供可视化配置界面
/// </summary>
public class CommandSettingsPanel
{
    /// <summary>
    /// 指令分类
    /// </summary>
    public enum CommandCategory
    {
        /// <summary>
        /// Every member below receives at least one entry in InitializeCommands, so each one has a
        /// dictionary key after construction.
        /// </summary>
        System,     // 系统设置
        Building,   // 建造相关
        Parts,      // 部件相关
        Physics,    // 物理相关
        Visual,     // 视觉效果
        Performance,// 性能相关
        Addon,      // 扩展功能
        Advanced    // 高级功能
    }

    /// <summary>
    /// 指令条目结构
    /// </summary>
    [System.Serializable]
    public struct CommandEntry
    {
        /// <summary>
        /// CommandEntry is a struct, so an entry returned by GetCommand or read from a list is a
        /// copy. Editing its fields does not change the stored catalog.
        /// </summary>
        public string DisplayName;      // 显示名称
        public string FeatureName;      // 功能名称
        public CommandCategory Category;// 所属分类
        public string Description;      // 描述
        public string DefaultValue;     // 默认值
        /// <summary>
        /// In this catalog, AllowedValues is { "true", "false" } exactly when IsToggle is true. It
        /// is null for free-form entries such as GridSize or LayerCount.
        /// </summary>
        public string[] AllowedValues;  // 允许的值（用于开/关、选择等）
        public bool IsToggle;           // 是否为开/关类型
        public string ShortcutKey;      // 快捷键（预留）
    }

    /// <summary>
    /// Both collections hold copies of the same entries. Within each category the order matches the
    /// order of the AddCommand calls.
    /// </summary>
    private Dictionary<CommandCategory, List<CommandEntry>> m_commandsByCategory;
    private List<CommandEntry> m_allCommands;
    private string m_searchFilter;

    public CommandSettingsPanel()
    {
        m_commandsByCategory = new Dictionary<CommandCategory, List<CommandEntry>>();
        m_allCommands = new List<CommandEntry>();
        m_searchFilter = "";
        // The collections must be created before this call, because AddCommand writes into both of
        // them.
        InitializeCommands();
    }

    /// <summary>
    /// 初始化所有指令条目
    /// </summary>
    private void InitializeCommands()
    {
        // ==================== 系统设置 ====================
        AddCommand("应用界面", "ApplicationInterface", CommandCategory.System,
            "控制游戏主界面的显示与交互", "true",
            new[] { "true", "false" }, true);

        AddCommand("指令系统", "CommandSystem", CommandCategory.System,
            "启用/禁用内置脚本指令系统（含命令行执行）", "true",
            new[] { "true", "false" }, true);

        // Defaults are always stored as text. "default" here and the numeric strings below, such
        // as "1.0" or "10000", are not parsed or range-checked by this class.
        AddCommand("输入设置", "InputSettings", CommandCategory.System,
            "自定义游戏控制按键与输入方式", "default", null, false);

        AddCommand("运行时游戏数据", "RuntimeGameData", CommandCategory.System,
            "实时加载游戏数据而非预编译（调试用）", "false",
            new[] { "true", "false" }, true);

        // ==================== 建造相关 ====================
        AddCommand("建造格大小", "GridSize", CommandCategory.Building,
            "调整建造网格的单元大小", "1", null, false);

        AddCommand("无限建造格", "InfiniteGrid", CommandCategory.Building,
            "扩展建造网格为无限大小", "false",
            new[] { "true", "false" }, true);

        AddCommand("渲染无限网格", "RenderInfiniteGrid", CommandCategory.Building,
            "显示无限建造格的网格线", "false",
            new[] { "true", "false" }, true);

        AddCommand("部件计数器", "PartCounter", CommandCategory.Building,
            "在建造界面显示当前部件数量", "true",
            new[] { "true", "false" }, true);

        AddCommand("部件放置操作", "PartPlacementOperation", CommandCategory.Building,
            "支持快速连续放置同类型部件", "true",
            new[] { "true", "false" }, true);

        AddCommand("部件删除操作", "PartDeletionOperation", CommandCategory.Building,
            "支持快速连续删除部件", "true",
            new[] { "true", "false" }, true);

        // FeatureName is the key used by GetCommand and passed to Innovation.BP. A DisplayName can
        // differ in meaning from its FeatureName, so match entries by FeatureName.
        AddCommand("自动设置部件材质", "AutoSetPartBuildingIndex", CommandCategory.Building,
            "放置部件时自动应用上次使用的材质", "true",
            new[] { "true", "false" }, true);

        AddCommand("自动设置部件朝向", "AutoSetPartBuildingRotation", CommandCategory.Building,
            "放置部件时自动应用上次使用的朝向", "true",
            new[] { "true", "false" }, true);

        AddCommand("取消部件验证", "CancelPartValidation", CommandCategory.Building,
            "不检查部件放置的有效性（允许悬空、穿透等）", "false",
            new[] { "true", "false" }, true);

        AddCommand("无限道具", "InfiniteTools", CommandCategory.Building,
            "工具与消耗品无限使用", "false",
            new[] { "true", "false" }, true);

        AddCommand("无限金币", "InfiniteSnoutCoins", CommandCategory.Building,
            "金币数量无限", "false",
            new[] { "true", "false" }, true);

        // CameraInitialZoom and CameraMaxZoom are independent entries. Nothing here checks that
        // the initial zoom stays within the maximum.
        AddCommand("视野初始缩放", "CameraInitialZoom", CommandCategory.Building,
            "进入建造场景时的初始视野缩放比例", "1.0", null, false);

        AddCommand("视野最大缩放", "CameraMaxZoom", CommandCategory.Building,
            "允许缩放的最大倍数", "10.0", null, false);

        AddCommand("可旋转视野", "RotatableCamera", CommandCategory.Building,
            "允许用鼠标旋转建造视野（仅 MOD）", "false",
            new[] { "true", "false" }, true);

        // ==================== 部件相关 ====================
        AddCommand("框类部件可装", "EnclosableParts", CommandCategory.Parts,
            "允许部件装入框类部件中", "true",
            new[] { "true", "false" }, true);

        AddCommand("离线轮", "OffRoadWheel", CommandCategory.Parts,
            "启用越野轮（高级轮胎）", "true",
            new[] { "true", "false" }, true);

        AddCommand("自动连接器", "AutoConnector", CommandCategory.Parts,
            "启用自动连接器（MOD特性）", "false",
            new[] { "true", "false" }, true);

        AddCommand("分离器连接", "SeparatorConnection", CommandCategory.Parts,
            "分离器可与其他部件连接", "true",
            new[] { "true", "false" }, true);

        AddCommand("标记式分离器", "MarkerSeparator", CommandCategory.Parts,
            "分离器可按标记分离对应部件", "false",
            new[] { "true", "false" }, true);

        // ==================== 物理相关 ====================
        AddCommand("水系统", "EnableWaterSystem", CommandCategory.Physics,
            "启用水物理与浮力计算", "false",
            new[] { "true", "false" }, true);

        AddCommand("动态动力系统", "DynamicPowerSystem", CommandCategory.Physics,
            "部件出力随速度/负载动态调整", "true",
            new[] { "true", "false" }, true);

        AddCommand("动力上限", "EnginePowerLimit", CommandCategory.Physics,
            "引擎功率总和的上限", "10000", null, false);

        AddCommand("图层内物理碰撞", "LayerSelfCollision", CommandCategory.Physics,
            "多图层模式中同层内部件之间的碰撞", "true",
            new[] { "true", "false" }, true);

        // The dependency on MarkerSeparator is stated only in the description text. This class
        // does not link the two entries, and their defaults differ (true here, false there).
        AddCommand("同阵营无碰撞", "SameTeamNoCollision", CommandCategory.Physics,
            "同一阵营的不同载具之间不产生物理碰撞（需开启标记式分离器）", "true",
            new[] { "true", "false" }, true);

        // ==================== 视觉效果 ====================
        AddCommand("关闭核能粒子效果", "DisableAlienPartParticles", CommandCategory.Visual,
            "禁用某些零件的视觉粒子效果", "false",
            new[] { "true", "false" }, true);

        AddCommand("隐藏黑暗遮罩", "HideDarkMask", CommandCategory.Visual,
            "在建造界面隐藏屏幕边缘的黑色渐变", "false",
            new[] { "true", "false" }, true);

        AddCommand("虚化非当前图层", "DimInactiveLayers", CommandCategory.Visual,
            "多图层模式下，隐藏图层显示为半透明", "true",
            new[] { "true", "false" }, true);

        AddCommand("框九宫格", "FrameNineSlice", CommandCategory.Visual,
            "框类部件拉伸时保持边框厚度不变形", "true",
            new[] { "true", "false" }, true);

        // ==================== 性能相关 ====================
        AddCommand("资源回收", "ResourceReclaimEnabled", CommandCategory.Performance,
            "定期回收未使用的纹理与音频资源", "true",
            new[] { "true", "false" }, true);

        // The value is in seconds, so the default 1800 equals 30 minutes between reclaim passes.
        AddCommand("资源回收间隔", "ResourceReclaimIntervalSeconds", CommandCategory.Performance,
            "资源回收的时间间隔（秒）", "1800", null, false);

        AddCommand("粒子清理延后", "ParticleCleanupDefer", CommandCategory.Performance,
            "延迟清理粒子以减少帧卡顿", "false",
            new[] { "true", "false" }, true);

        AddCommand("性能埋点", "PerfProbe", CommandCategory.Performance,
            "启用性能监测埋点（开发调试）", "false",
            new[] { "true", "false" }, true);

        // ==================== 扩展功能 ====================
        AddCommand("多图层建造", "MultiLayerBuild", CommandCategory.Addon,
            "启用建造界面的多个独立图层（MOD功能）", "true",
            new[] { "true", "false" }, true);

        // LayerCount sits next to MultiLayerBuild, but the catalog does not tie the layer count to
        // whether that toggle is on.
        AddCommand("可用图层数", "LayerCount", CommandCategory.Addon,
            "多图层模式下允许的最大图层数", "3", null, false);

        AddCommand("大小角度偏移遗传", "InheritSizeAngleOffset", CommandCategory.Addon,
            "放置部件时自动继承同类型部件的尺寸/角度/偏移", "false",
            new[] { "true", "false" }, true);

        AddCommand("偏移部件按视觉位置连接", "OffsetPartConnection", CommandCategory.Addon,
            "部件连接判定按可视位置而非网格坐标", "false",
            new[] { "true", "false" }, true);

        // ==================== 高级功能 ====================
        AddCommand("解锁所有关卡", "UnlockLevels", CommandCategory.Advanced,
            "所有关卡可用（跳过解锁条件）", "false",
            new[] { "true", "false" }, true);

        AddCommand("解锁所有沙盒", "UnlockSandBoxes", CommandCategory.Advanced,
            "所有沙盒关卡可用", "false",
            new[] { "true", "false" }, true);

        AddCommand("解锁所有材质", "UnlockCustomParts", CommandCategory.Advanced,
            "所有部件材质可用", "false",
            new[] { "true", "false" }, true);

        AddCommand("自动获取收集物", "AutoGetCollections", CommandCategory.Advanced,
            "所有收集物自动解锁", "false",
            new[] { "true", "false" }, true);
    }

    /// <summary>
    /// 添加指令条目
    /// </summary>
    private void AddCommand(string displayName, string featureName, CommandCategory category, 
        string description, string defaultValue, string[] allowedValues = null, bool isToggle = false)
    {
        // The entry is built once and then copied into both collections. ShortcutKey is set the
        // same way for every entry.
        CommandEntry entry = new CommandEntry
        {
            DisplayName = displayName,
            FeatureName = featureName,
            Category = category,
            Description = description,
            DefaultValue = defaultValue,
            AllowedValues = allowedValues,
            IsToggle = isToggle,
            ShortcutKey = ""
        };

        // Call order here sets the order of m_allCommands. SearchCommands keeps that order, and if
        // two entries ever share a FeatureName, GetCommand finds the first one.
        m_allCommands.Add(entry);

        // A category list is created lazily, the first time an entry of that category is added.
        if (!m_commandsByCategory.ContainsKey(category))
        {
            m_commandsByCategory[category] = new List<CommandEntry>();
        }
        m_commandsByCategory[category].Add(entry);
    }

    /// <summary>
    /// 获取某分类的所有指令
    /// </summary>
    public List<CommandEntry> GetCommandsByCategory(CommandCategory category)
    {
        // For a category with no key, a new empty list is returned and is not stored. For a known
        // category, the stored list itself is returned, so a caller adding to it changes later
        // results.
        return m_commandsByCategory.TryGetValue(category, out var commands) ? commands : new List<CommandEntry>();
    }

    /// <summary>
    /// 搜索指令
    /// </summary>
    public List<CommandEntry> SearchCommands(string filter)
    {
        // A null or empty filter returns the internal list itself, not a copy.
        if (string.IsNullOrEmpty(filter))
            return m_allCommands;

        // Matching is case-insensitive across DisplayName, Description and FeatureName. For
        // example, "Grid" becomes "grid", which matches GridSize, InfiniteGrid and
        // RenderInfiniteGrid through their feature names.
        string keyword = filter.ToLower();
        return m_allCommands.Where(cmd => 
            cmd.DisplayName.ToLower().Contains(keyword) ||
            cmd.Description.ToLower().Contains(keyword) ||
            cmd.FeatureName.ToLower().Contains(keyword)
        ).ToList();
    }

    /// <summary>
    /// 获取单个指令
    /// </summary>
    public CommandEntry GetCommand(string featureName)
    {
        // With no match, the result is default(CommandEntry): all strings are null, Category is
        // System (value 0) and IsToggle is false. A null FeatureName therefore marks "not found".
        return m_allCommands.FirstOrDefault(cmd => cmd.FeatureName == featureName);
    }

    /// <summary>
    /// 设置指令值
    /// </summary>
    public void SetCommandValue(string featureName, object value)
    {
        // The value is forwarded as an object, unchanged. It is not compared with AllowedValues,
        // and featureName is not checked against the catalog.
        Innovation.BP.SetSettingsValue(featureName, value);
    }

    /// <summary>
    /// 获取指令值
    /// </summary>
    public object GetCommandValue(string featureName)
    {
        // Returns whatever Innovation.BP.GetSettingsValue returns. DefaultValue from the catalog
        // is not used as a fallback here.
        return Innovation.BP.GetSettingsValue(featureName);
    }

    /// <summary>
    /// 获取所有指令分类
    /// </summary>
    public Dictionary<CommandCategory, List<CommandEntry>> GetAllCommandsByCategory()
    {
        // The dictionary is copied shallowly. The lists inside it are the stored ones, so editing
        // them changes the catalog.
        return new Dictionary<CommandCategory, List<CommandEntry>>(m_commandsByCategory);
    }

    /// <summary>
    /// 获取指令总数
    /// </summary>
    public int GetTotalCommandCount()
    {
        // With the entries added above, this returns 44: 4 System, 14 Building, 5 Parts, 5
        // Physics, and 4 each for Visual, Performance, Addon and Advanced.
        return m_allCommands.Count;
    }

    /// <summary>
    /// 获取某分类的指令数
    /// </summary>
    public int GetCategoryCommandCount(CommandCategory category)
    {
        // A category without a key returns 0 rather than throwing.
        return m_commandsByCategory.TryGetValue(category, out var commands) ? commands.Count : 0;
    }
}
