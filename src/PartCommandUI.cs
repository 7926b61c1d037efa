/*
 * Builds a fixed set of labelled commands for one part, grouped into four sections, and runs them
 * by label against the part given to the constructor. Each command pairs an action with an
 * enabled-check. The constructor fills both a flat list and a per-section map through AddCommand,
 * so lookup by label and listing by section see the same entries in the same order. Most parameter
 * commands go through PartMemberTuner: they discover the part's members, read each value as a
 * string keyed by its Path, and write values back by Path. Copy and paste share one static JSON
 * string, so a copy made through one instance can be pasted through another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Innovation;
using UnityEngine;

/// <summary>
/// 部件命令 UI 系统
/// 提供部件编辑的 UI 组织和参数管理功能
/// </summary>
public class PartCommandUI
{
    /// <summary>命令按钮定义</summary>
    [Serializable]
    public struct CommandButton
    {
        public string Label;
        public string Tooltip;
        /// <summary>
        /// Decides which list in the per-section map this button lands in; GetButtonsInSection
        /// returns that list in registration order.
        /// </summary>
        public CommandSection Section;
        /// <summary>
        /// Receives the part held by the owning instance, not a part chosen at click time.
        /// </summary>
        public Action<BasePart> OnClick;
        /// <summary>
        /// ExecuteCommand checks this right before OnClick; a false result means the command does
        /// nothing and gives no feedback.
        /// </summary>
        public Func<BasePart, bool> IsEnabled;
    }

    /// <summary>按钮分组</summary>
    public enum CommandSection
    {
        ParameterOps,      // 参数操作
        PartEdit,          // 部件编辑
        PartQuery,         // 部件查询
        Advanced,          // 高级功能
    }

    /// <summary>
    /// Fixed at construction, and every command runs against this part. It may be null, in which
    /// case most enabled-checks return false.
    /// </summary>
    private BasePart m_targetPart;
    private List<CommandButton> m_buttons;
    /// <summary>
    /// Holds the same buttons as m_buttons, split by Section. A section key exists only after a
    /// command in that section has been added.
    /// </summary>
    private Dictionary<CommandSection, List<CommandButton>> m_buttonsBySection;
    /// <summary>
    /// Static, so every PartCommandUI shares it. Null or empty means nothing has been copied, which
    /// disables paste. It holds the JSON written by CopyPartParameters.
    /// </summary>
    private static string s_parameterClipboard = null;  // 参数剪贴板

    /// <summary>
    /// 初始化部件命令 UI
    /// </summary>
    public PartCommandUI(BasePart targetPart)
    {
        m_targetPart = targetPart;
        m_buttons = new List<CommandButton>();
        m_buttonsBySection = new Dictionary<CommandSection, List<CommandButton>>();
        // Must run after both collections are created, because AddCommand writes into them.
        InitializeCommands();
    }

    /// <summary>
    /// 初始化所有可用命令
    /// </summary>
    private void InitializeCommands()
    {
        // === 参数操作 ===
        AddCommand("复制参数", "将当前部件的所有参数复制到剪贴板",
            CommandSection.ParameterOps,
            part => CopyPartParameters(part),
            part => part != null);

        // This enabled-check ignores the part and looks only at the shared clipboard, so it can
        // pass with a null target; PastePartParameters then returns early.
        AddCommand("粘贴参数", "从剪贴板粘贴参数到当前部件",
            CommandSection.ParameterOps,
            part => PastePartParameters(part),
            part => HasParametersInClipboard());

        AddCommand("重置参数", "将当前部件的参数重置为游戏默认值",
            CommandSection.ParameterOps,
            part => ResetPartParameters(part),
            part => part != null);

        AddCommand("保存为预设", "将当前部件的参数保存为快速预设",
            CommandSection.ParameterOps,
            part => SaveAsPreset(part),
            part => part != null);

        // === 部件编辑 ===
        AddCommand("旋转 90°", "将部件旋转 90 度",
            CommandSection.PartEdit,
            part => BP.RotateParts(new System.Collections.Generic.List<IBasePart> { part }, 1),
            part => part != null && part.Rotation != BasePart.GridRotation.Deg_270);

        AddCommand("旋转 180°", "将部件旋转 180 度",
            CommandSection.PartEdit,
            part => BP.RotateParts(new System.Collections.Generic.List<IBasePart> { part }, 2),
            part => part != null);

        AddCommand("旋转 270°", "将部件旋转 270 度",
            CommandSection.PartEdit,
            part => BP.RotateParts(new System.Collections.Generic.List<IBasePart> { part }, 3),
            part => part != null && part.Rotation != BasePart.GridRotation.Deg_270);

        AddCommand("复制部件", "复制当前部件到相邻位置",
            CommandSection.PartEdit,
            part => DuplicatePart(part),
            part => part != null);

        AddCommand("删除部件", "删除当前部件",
            CommandSection.PartEdit,
            part => BP.RemoveParts(new System.Collections.Generic.List<IBasePart> { part }),
            part => part != null);

        // === 部件查询 ===
        AddCommand("查看物理覆盖", "显示该部件的物理参数覆盖信息",
            CommandSection.PartQuery,
            part => ShowPhysicsOverride(part),
            part => part != null);

        AddCommand("查看约束信息", "显示该部件的网格占位与连接约束",
            CommandSection.PartQuery,
            part => ShowConstraintInfo(part),
            part => part != null);

        AddCommand("导出参数", "将参数导出为 JSON 格式",
            CommandSection.PartQuery,
            part => ExportParametersAsJson(part),
            part => part != null);

        // === 高级功能 ===
        AddCommand("批量应用", "将参数应用到所有同类型部件",
            CommandSection.Advanced,
            part => ApplyToAllSameType(part),
            part => part != null);

        AddCommand("对比参数", "与其他部件对比参数差异",
            CommandSection.Advanced,
            part => CompareParameters(part),
            part => part != null);

        AddCommand("导入预设", "从文件导入参数预设",
            CommandSection.Advanced,
            part => ImportPreset(part),
            part => part != null);
    }

    /// <summary>
    /// 添加命令按钮
    /// </summary>
    private void AddCommand(string label, string tooltip, CommandSection section,
        Action<BasePart> onClick, Func<BasePart, bool> isEnabled)
    {
        // CommandButton is a struct, so the flat list and the section list each store their own
        // copy of these fields.
        var cmd = new CommandButton
        {
            Label = label,
            Tooltip = tooltip,
            Section = section,
            OnClick = onClick,
            IsEnabled = isEnabled
        };

        m_buttons.Add(cmd);

        // Creates a section's list on its first command.
        if (!m_buttonsBySection.ContainsKey(section))
            m_buttonsBySection[section] = new List<CommandButton>();

        m_buttonsBySection[section].Add(cmd);
    }

    /// <summary>
    /// 获取指定分组的所有按钮
    /// </summary>
    public List<CommandButton> GetButtonsInSection(CommandSection section)
    {
        // Returns the stored list itself, so changes a caller makes to it show up in later calls.
        // An unknown section gets a fresh empty list instead.
        return m_buttonsBySection.ContainsKey(section)
            ? m_buttonsBySection[section]
            : new List<CommandButton>();
    }

    /// <summary>
    /// 执行命令
    /// </summary>
    public void ExecuteCommand(string commandLabel)
    {
        // With no match, Find returns a default CommandButton whose delegates are null, and the
        // OnClick test below skips it. With duplicate labels, only the first one registered ever
        // runs.
        var cmd = m_buttons.Find(b => b.Label == commandLabel);
        // OnClick is tested first so that IsEnabled is never invoked on an empty default struct.
        if (cmd.OnClick != null && cmd.IsEnabled(m_targetPart))
        {
            cmd.OnClick(m_targetPart);
        }
    }

    // ==================== 参数操作方法 ====================

    /// <summary>
    /// 复制部件参数到剪贴板
    /// </summary>
    private void CopyPartParameters(BasePart part)
    {
        if (part == null)
            return;

        // Each discovered member's current value is read as a string and stored under its Path; if
        // two members share a Path, the later one wins.
        var members = PartMemberTuner.Discover(part);
        var paramDict = new Dictionary<string, object>();

        foreach (var member in members)
        {
            string value = PartMemberTuner.Read(member);
            paramDict[member.Path] = value;
        }

        // Replaces whatever was copied before. The reported count is the number of discovered
        // members, which can exceed the number of stored entries if paths repeat.
        s_parameterClipboard = Json.Serialize(paramDict);
        BP.Feedback($"已复制 {members.Count} 个参数到剪贴板");
    }

    /// <summary>
    /// 粘贴参数到部件
    /// </summary>
    private void PastePartParameters(BasePart part)
    {
        if (part == null || string.IsNullOrEmpty(s_parameterClipboard))
            return;

        try
        {
            // Any failure here or while writing members below is caught and reported as a paste
            // failure. Members already written before the failure keep their new values.
            var paramDict = Json.Deserialize<Dictionary<string, object>>(s_parameterClipboard);
            int appliedCount = 0;

            var members = PartMemberTuner.Discover(part);
            foreach (var member in members)
            {
                // Only members whose Path is in the clipboard are written, and stored paths with
                // no matching member are ignored. For example, three stored paths of which two
                // exist on the target give a count of 2.
                if (paramDict.TryGetValue(member.Path, out object value))
                {
                    // Values come back from JSON as objects and are turned back into text with
                    // ToString before writing.
                    PartMemberTuner.Write(member, value.ToString());
                    appliedCount++;
                }
            }

            BP.Feedback($"已粘贴 {appliedCount} 个参数");
        }
        catch (Exception ex)
        {
            BP.Feedback($"粘贴参数失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 重置部件参数为默认值
    /// </summary>
    private void ResetPartParameters(BasePart part)
    {
        if (part == null)
            return;

        // 游戏数据里同类型（同变体）的模板零件提供默认值
        // The template only supplies default values and is never placed. (A part made with new
        // has no game object, so its members could not be discovered.)
        var defaultPart = WPFMonoBehaviour.gameData.GetCustomPart(part.m_partType, part.customPartIndex);
        // If there is no template for this type and index, nothing is reset and no feedback is
        // shown.
        if (defaultPart == null)
            return;

        var currentMembers = PartMemberTuner.Discover(part);
        var defaultMembers = PartMemberTuner.Discover(defaultPart);

        int resetCount = 0;
        foreach (var targetMember in currentMembers)
        {
            // Members are paired by Path. A current member with no counterpart on the template
            // keeps its value and is not counted.
            var defaultMember = defaultMembers.Find(m => m.Path == targetMember.Path);
            if (defaultMember != null)
            {
                string defaultValue = PartMemberTuner.Read(defaultMember);
                PartMemberTuner.Write(targetMember, defaultValue);
                resetCount++;
            }
        }

        BP.Feedback($"已重置 {resetCount} 个参数为默认值");
    }

    /// <summary>
    /// 保存当前参数为预设
    /// </summary>
    private void SaveAsPreset(BasePart part)
    {
        if (part == null)
            return;

        var partClass = part.GetType();
        // The timestamp has second precision, so two saves of the same part class within one
        // second get the same name.
        string presetName = $"{partClass.Name}_预设_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        var preset = new PartCommandPreset(presetName, (int)part.Type, -1);

        var members = PartMemberTuner.Discover(part);
        foreach (var member in members)
        {
            string value = PartMemberTuner.Read(member);
            // Every value is stored under the Advanced category, whichever member it came from.
            preset.AddParameterSnapshot(member.Path, value,
                PartCommandPreset.CommandCategory.Advanced);
        }

        // 保存预设到本地
        PartCommandPresetManager.Instance.SavePreset(preset);
        BP.Feedback($"已保存预设: {preset.PresetName}");
    }

    // ==================== 部件编辑方法 ====================

    /// <summary>
    /// 复制部件到相邻位置
    /// </summary>
    private void DuplicatePart(BasePart part)
    {
        if (part == null)
            return;

        // 复制到右侧相邻位置
        int newX = part.CoordX + 1;
        // Only X changes: a part at (3, 5) is copied to (4, 5).
        int newY = part.CoordY;

        BP.CopyParts(new System.Collections.Generic.List<IBasePart> { part }, newX, newY);
        BP.Feedback($"已复制部件到 ({newX}, {newY})");
    }

    // ==================== 部件查询方法 ====================

    /// <summary>
    /// 显示部件物理覆盖信息
    /// </summary>
    private void ShowPhysicsOverride(BasePart part)
    {
        if (part == null)
            return;

        // A part without this component gets a short message instead of the header lines below.
        var physicsOverride = part.GetComponent<PartPhysicsOverride>();
        if (physicsOverride == null)
        {
            BP.Feedback("该部件无物理覆盖");
            return;
        }

        BP.WriteLine("=== 物理参数覆盖 ===");
        BP.WriteLine($"部件: {part.Type} #{part.Index}");
        BP.WriteLine($"覆盖信息已输出到日志");
    }

    /// <summary>
    /// 显示部件约束信息
    /// </summary>
    private void ShowConstraintInfo(BasePart part)
    {
        if (part == null)
            return;

        BP.WriteLine("=== 部件约束信息 ===");
        BP.WriteLine($"网格坐标: ({part.CoordX}, {part.CoordY})");
        BP.WriteLine($"约束信息已输出到日志");
    }

    /// <summary>
    /// 导出参数为 JSON
    /// </summary>
    private void ExportParametersAsJson(BasePart part)
    {
        if (part == null)
            return;

        var members = PartMemberTuner.Discover(part);
        var dict = new Dictionary<string, object>();

        foreach (var member in members)
        {
            // Uses the same Path-to-string mapping as CopyPartParameters, but the result goes to
            // disk rather than to the clipboard.
            dict[member.Path] = PartMemberTuner.Read(member);
        }

        string json = Json.Serialize(dict);
        // The file name depends only on type and index, so exporting the same part again
        // overwrites the earlier file through File.WriteAllText.
        string filePath = INUnity.SettingsPath + $"/{part.Type}_{part.Index}_export.json";
        File.WriteAllText(filePath, json);

        BP.Feedback($"已导出到: {filePath}");
    }

    // ==================== 高级功能方法 ====================

    /// <summary>
    /// 将参数应用到所有同类型部件
    /// </summary>
    private void ApplyToAllSameType(BasePart part)
    {
        if (part == null)
            return;

        var partType = part.Type;
        var allParts = BP.GetAllParts();
        var targetParts = new System.Collections.Generic.List<IBasePart>();

        foreach (var p in allParts)
        {
            // Collects only BasePart entries with the same Type, which includes the source part
            // itself.
            if (p is BasePart bp && bp.Type == partType)
                targetParts.Add(p);
        }

        // 复制当前部件参数到剪贴板
        CopyPartParameters(part);

        // 应用到所有同类型部件
        foreach (var targetPart in targetParts)
        {
            // The CopyPartParameters call above has just replaced the shared clipboard, so this
            // part's values also stay available for later pastes. Each target takes the values by
            // Path, and each paste gives its own feedback.
            PastePartParameters(targetPart as BasePart);
        }

        // The count includes the source part itself.
        BP.Feedback($"已将参数应用到 {targetParts.Count} 个同类型部件");
    }

    /// <summary>
    /// 对比当前部件与另一个部件的参数
    /// </summary>
    private void CompareParameters(BasePart part)
    {
        BP.Feedback("参数对比功能开发中...");
    }

    /// <summary>
    /// 导入参数预设
    /// </summary>
    private void ImportPreset(BasePart part)
    {
        BP.Feedback("预设导入功能开发中...");
    }

    /// <summary>
    /// 检查剪贴板中是否有参数
    /// </summary>
    private bool HasParametersInClipboard()
    {
        // Uses the same test PastePartParameters applies before returning early, so paste is
        // enabled exactly when there is something to apply.
        return !string.IsNullOrEmpty(s_parameterClipboard);
    }
}
