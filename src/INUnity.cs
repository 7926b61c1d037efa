/*
 * Gives the mod its data directory, system language, version, and the shaders and fonts it loads
 * from Resources. InitializeRoot runs once before the first scene, and SettingsPath stays null
 * until InitializeRoot has set DataPath.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// 模组与 Unity 之间的根：数据目录、语言、版本，以及从 Resources 取着色器与字体。
/// </summary>
public static class INUnity
{
    /// <summary>
    /// 数据根目录，即玩家的持久化目录（游戏的 Addons、contraptions 等都在其下）；<see cref="InitializeRoot" /> 之前为 null。
    /// </summary>
    public static string DataPath { get; private set; }

    /// <summary>
    /// 设置与导出文件所在目录。
    /// </summary>
    public static string SettingsPath
    {
        get { return DataPath == null ? null : Path.Combine(DataPath, "Settings"); }
    }

    public static SystemLanguage Language
    {
        get { return Application.systemLanguage; }
    }

    public static string Version
    {
        get { return Application.version; }
    }

    public static Font ArialFont
    {
        // Loads the font again on every access, with no caching, and returns null when Resources
        // has no "Fonts/Arial".
        get { return LoadFont("Arial"); }
    }

    /// <summary>
    /// 模组的起点：场景加载前定下数据目录并建好，再读一次设置。
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void InitializeRoot()
    {
        // DataPath must be set first because SettingsPath is derived from it, and CreateDirectory
        // throws on a null path.
        DataPath = Application.persistentDataPath;
        Directory.CreateDirectory(SettingsPath);
        INSettings.Reload();
    }

    public static Shader LoadShader(string name)
    {
        return Resources.Load<Shader>("Shaders/" + name);
    }

    public static Font LoadFont(string name)
    {
        return Resources.Load<Font>("Fonts/" + name);
    }
}
