/*
 * Gives scripts and commands one entry point onto the running level. It maps the level's state
 * onto GameState, rotates, removes and copies parts cast back to BasePart, and reads or writes
 * settings by feature name through INSettings. The part methods skip list items that are not
 * BaseParts. Outside a level CoreService is null, so GetGameState answers Unknown and CopyParts
 * does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innovation
{
    /// <summary>
    /// 游戏的顶层状态（由关卡状态映射而来）。
    /// </summary>
    public enum GameState
    {
        Unknown,
        Editing,
        Running,
        PreviewWhileRunning,
    }

    /// <summary>
    /// 脚本眼中的零件；游戏的 BasePart 实现它。
    /// </summary>
    public interface IBasePart
    {
    }

    /// <summary>
    /// 模组给脚本与命令用的门面：游戏状态、日志与提示、零件操作、设置读写。
    /// </summary>
    public static class BP
    {
        /// <summary>
        /// 核心服务：在关卡里时就是关卡管理器，不在关卡里为 null。
        /// </summary>
        public static LevelManager CoreService
        {
            get { return WPFMonoBehaviour.levelManager; }
        }

        public static GameState GetGameState()
        {
            LevelManager level = CoreService;
            if (level == null) return GameState.Unknown;
            switch (level.gameState)
            {
                case LevelManager.GameState.Running: return GameState.Running;
                case LevelManager.GameState.PreviewWhileRunning: return GameState.PreviewWhileRunning;
                case LevelManager.GameState.Building: return GameState.Editing;
                // Any level state not listed above maps to Unknown.
                default: return GameState.Unknown;
            }
        }

        /// <summary>写进游戏日志。</summary>
        public static void WriteLine(string text)
        {
            Debug.Log(text);
        }

        /// <summary>给玩家的一句提示。</summary>
        public static void Feedback(string text)
        {
            Debug.Log("[提示] " + text);
        }

        public static List<IBasePart> GetAllParts()
        {
            return new List<IBasePart>(INContraption.GetAllParts());
        }

        /// <summary>每个零件按 90° 一步转 steps 步（斜向朝向不动）。</summary>
        public static void RotateParts(List<IBasePart> parts, int steps)
        {
            foreach (IBasePart item in parts)
            {
                BasePart part = item as BasePart;
                if (part == null || part.m_gridRotation > BasePart.GridRotation.Deg_270) continue;
                // The double modulo keeps the result in 0..3 even for negative steps, because C# %
                // keeps the sign. For example, a cast value of 1 with steps −3 gives (−2 % 4 + 4)
                // % 4 = 2.
                int rotation = (((int)part.m_gridRotation + steps) % 4 + 4) % 4;
                part.SetRotation((BasePart.GridRotation)rotation);
                // Recomputes the part's connections so they follow its new rotation.
                part.OnChangeConnections();
            }
        }

        /// <summary>从载具里删掉零件，并更新建造栏的计数。</summary>
        public static void RemoveParts(List<IBasePart> parts)
        {
            LevelManager level = CoreService;
            foreach (IBasePart item in parts)
            {
                BasePart part = item as BasePart;
                if (part == null) continue;
                if (part.contraption != null) part.contraption.RemovePart(part);
                // The event carries the part's position, which is read here before the object is
                // destroyed at the end of the loop.
                EventManager.Send(new PartRemovedEvent(part.m_partType, part.transform.position));
                // Without a level or construction UI the part is still removed, and only the
                // build-bar count is left unchanged.
                ConstructionUI.PartDesc desc = level != null && level.ConstructionUI != null ? level.ConstructionUI.FindPartDesc(part.m_partType) : null;
                if (desc != null)
                {
                    desc.useCount--;
                    EventManager.Send(new PartCountChanged(part.m_partType, desc.CurrentCount));
                }
                Object.Destroy(part.gameObject);
            }
        }

        /// <summary>把零件复制一份，第一个落到 (x, y)，其余保持相对位置。</summary>
        public static void CopyParts(List<IBasePart> parts, int x, int y)
        {
            LevelManager level = CoreService;
            if (level == null || level.ConstructionUI == null || parts.Count == 0) return;
            // Offsets are measured from the list's first item, so a non-BasePart in that position
            // stops the whole copy.
            BasePart first = parts[0] as BasePart;
            if (first == null) return;
            foreach (IBasePart item in parts)
            {
                BasePart part = item as BasePart;
                if (part == null) continue;
                BasePart template = WPFMonoBehaviour.gameData.GetCustomPart(part.m_partType, part.customPartIndex);
                // Each copy lands at the target plus its offset from the first part. For example,
                // with the first part at (2, 3), another at (4, 3) and target (10, 10), the second
                // copy goes to (12, 10).
                BasePart copy = level.ConstructionUI.SetPartAt(x + part.m_coordX - first.m_coordX, y + part.m_coordY - first.m_coordY, template, true);
                // When SetPartAt returns null for a cell, that part is skipped and the rest are
                // still placed.
                if (copy == null) continue;
                copy.SetRotation(part.m_gridRotation);
                copy.SetFlipped(part.m_flipped);
                copy.OnPartPlaced();
            }
        }

        public static object GetSettingsValue(string featureName)
        {
            INFeature feature;
            // Enum.TryParse matches the INFeature member name, and an unknown name returns null
            // instead of throwing.
            if (!System.Enum.TryParse(featureName, out feature)) return null;
            return INSettings.GetString(feature);
        }

        public static void SetSettingsValue(string featureName, object value)
        {
            INFeature feature;
            if (!System.Enum.TryParse(featureName, out feature))
            {
                Debug.LogWarning("[设置] 没有这一项: " + featureName);
                return;
            }
            // Booleans are stored as the catalogue writes them: "true" / "false".
            string text = value is bool ? ((bool)value ? "true" : "false") : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            // Non-boolean values are formatted with the invariant culture, so 1.5f is stored as
            // "1.5" in every locale.
            INSettings.SetValue(feature, text);
        }
    }
}
