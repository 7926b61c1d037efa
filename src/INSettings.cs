using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Innovation;
using UnityEngine;

/// <summary>
/// 模组的功能开关与数值设置。名字即设置文件里的键。
/// </summary>
public enum INFeature
{
    ApplicationInterface, CommandSystem, InputSettings, RuntimeGameData,
    GridSize, InfiniteGrid, RenderInfiniteGrid, PartCounter, PartPlacementOperation, PartDeletionOperation,
    AutoSetPartBuildingIndex, AutoSetPartBuildingRotation, CancelPartValidation, InfiniteTools, InfiniteSnoutCoins,
    CameraInitialZoom, CameraMaxZoom, RotatableCamera,
    EnclosableParts, OffRoadWheel, AutoConnector, SeparatorConnection, MarkerSeparator,
    EnableWaterSystem, DynamicPowerSystem, EnginePowerLimit, LayerSelfCollision, SameTeamNoCollision,
    DisableAlienPartParticles, HideDarkMask, DimInactiveLayers, FrameNineSlice,
    ResourceReclaimEnabled, ResourceReclaimIntervalSeconds, ResourceReclaimDeferNextFrame, ParticleCleanupDefer, PerfProbe,
    MultiLayerBuild, LayerCount, InheritSizeAngleOffset, OffsetPartConnection,
    UnlockLevels, UnlockSandBoxes, UnlockCustomParts, AutoGetCollections,
    OffRoadWheelScale, SpecialEggs, GravityEggForce, GravityEggInnerRadius, GravityEggOuterRadius, GravityEggMass,
    OmniCommandBlock,
}

/// <summary>
/// 设置的读写：默认值写在代码里，改过的值存进 <see cref="INUnity.SettingsPath" /> 下的 settings.json，
/// 值变了就通知监听者。
/// </summary>
public static class INSettings
{
    private const string VersionTypeKey = "VersionType";
    private const string VersionSelectedKey = "VersionSelected";

    /// <summary>The settings catalogue: the defaults of the features it lists come from it.</summary>
    private static readonly CommandSettingsPanel s_catalogue = new CommandSettingsPanel();

    /// <summary>The defaults of the features that the catalogue lacks.</summary>
    private static readonly Dictionary<INFeature, string> s_defaults = new Dictionary<INFeature, string>
    {
        { INFeature.ResourceReclaimDeferNextFrame, "true" }, { INFeature.OffRoadWheelScale, "1" }, { INFeature.SpecialEggs, "false" },
        { INFeature.GravityEggForce, "100" }, { INFeature.GravityEggInnerRadius, "1" }, { INFeature.GravityEggOuterRadius, "20" },
        { INFeature.GravityEggMass, "25" }, { INFeature.OmniCommandBlock, "true" },
    };

    private static readonly Dictionary<INFeature, Action> s_listeners = new Dictionary<INFeature, Action>();
    private static Dictionary<string, string> s_values;

    /// <summary>
    /// 选定的游戏版本类型：0 原版，1 O，2 A，其他 B。
    /// </summary>
    public static int VersionType
    {
        get
        {
            int type;
            return int.TryParse(Read(VersionTypeKey, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out type) ? type : 0;
        }
    }

    /// <summary>
    /// 玩家是否已经选过版本。
    /// </summary>
    public static bool VersionSelected
    {
        get { return ParseBool(Read(VersionSelectedKey, "false"), false); }
    }

    private static string FilePath
    {
        get { return INUnity.SettingsPath == null ? null : Path.Combine(INUnity.SettingsPath, "settings.json"); }
    }

    private static string DefaultOf(INFeature feature)
    {
        string fallback = s_catalogue.GetCommand(feature.ToString()).DefaultValue;
        if (fallback == null) s_defaults.TryGetValue(feature, out fallback);
        return fallback;
    }

    public static string GetString(INFeature feature)
    {
        string fallback = DefaultOf(feature);
        return Read(feature.ToString(), fallback ?? string.Empty);
    }

    /// <summary>
    /// "true"/"false"、"1"/"0"、"on"/"off"；认不出的值按默认值算。
    /// </summary>
    public static bool GetBool(INFeature feature)
    {
        string fallback = DefaultOf(feature);
        return ParseBool(GetString(feature), ParseBool(fallback, false));
    }

    /// <summary>
    /// 按不变文化解析；认不出的值按默认值算。
    /// </summary>
    public static float GetFloat(INFeature feature)
    {
        float value;
        if (float.TryParse(GetString(feature), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
        string fallback = DefaultOf(feature);
        return float.TryParse(fallback, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
    }

    /// <summary>
    /// 存一个值；与原值不同时写文件并通知该项的监听者。
    /// </summary>
    public static void SetValue(INFeature feature, string value)
    {
        string before = GetString(feature);
        Write(feature.ToString(), value ?? string.Empty);
        Action listeners;
        if (before != GetString(feature) && s_listeners.TryGetValue(feature, out listeners) && listeners != null)
        {
            listeners();
        }
    }

    public static void AddListener(INFeature feature, Action listener)
    {
        Action current;
        s_listeners.TryGetValue(feature, out current);
        s_listeners[feature] = current + listener;
    }

    public static void RemoveListener(INFeature feature, Action listener)
    {
        Action current;
        if (s_listeners.TryGetValue(feature, out current)) s_listeners[feature] = current - listener;
    }

    /// <summary>
    /// 丢掉内存里的值，下次读取时重新读文件。
    /// </summary>
    public static void Reload()
    {
        s_values = null;
    }

    private static bool ParseBool(string text, bool fallback)
    {
        switch ((text ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "true": case "1": case "on": case "yes": return true;
            case "false": case "0": case "off": case "no": return false;
            default: return fallback;
        }
    }

    private static Dictionary<string, string> Values
    {
        get
        {
            if (s_values == null)
            {
                s_values = new Dictionary<string, string>();
                string path = FilePath;
                if (path != null && File.Exists(path))
                {
                    try
                    {
                        s_values = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? s_values;
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[设置] 读取失败，使用默认值: " + e.Message);
                    }
                }
            }
            return s_values;
        }
    }

    private static string Read(string key, string fallback)
    {
        string value;
        return Values.TryGetValue(key, out value) ? value : fallback;
    }

    private static void Write(string key, string value)
    {
        Values[key] = value;
        string path = FilePath;
        if (path == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, Json.Serialize(Values, true));
    }
}
