using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Innovation
{
    /// <summary>
    /// 给脚本与命令用的部件参数操作：导出、导入、预设、对比、重置、缩放，以及设置目录的查找与执行。
    /// Part parameters through PartMemberTuner, the part presets, and the settings catalogue.
    /// </summary>
    public static class BPCommandExtensions
    {
        /// <summary>Every member the part's menu lists: its path and its value as text.</summary>
        public static Dictionary<string, string> ExportPartParameters(IBasePart part)
        {
            var values = new Dictionary<string, string>();
            foreach (PartMemberTuner.Member member in PartMemberTuner.Discover(part as BasePart))
            {
                values[member.Path] = PartMemberTuner.Read(member);
            }
            return values;
        }

        /// <summary>Writes the values the part has members for; returns how many it took.</summary>
        public static int ImportPartParameters(IBasePart part, Dictionary<string, string> parameters)
        {
            BasePart basePart = part as BasePart;
            int count = 0;
            foreach (PartMemberTuner.Member member in PartMemberTuner.Discover(basePart))
            {
                string value;
                if (parameters.TryGetValue(member.Path, out value) && Write(basePart, member, value)) count++;
            }
            return count;
        }

        public static PartCommandPreset SavePartParametersAsPreset(IBasePart part, string presetName)
        {
            BasePart basePart = part as BasePart;
            PartCommandPresetManager manager = PartCommandPresetManager.Instance;
            if (basePart == null || manager == null) return null;
            var preset = new PartCommandPreset(presetName, (int)basePart.m_partType, basePart.customPartIndex);
            foreach (KeyValuePair<string, string> pair in ExportPartParameters(basePart))
            {
                preset.AddParameterSnapshot(pair.Key, pair.Value, PartCommandPreset.CommandCategory.Advanced);
            }
            manager.SavePreset(preset);
            return preset;
        }

        /// <summary>Writes a saved preset's values to the part; false when there is no such preset.</summary>
        public static bool ApplyPartPreset(IBasePart part, string presetName)
        {
            PartCommandPresetManager manager = PartCommandPresetManager.Instance;
            PartCommandPreset preset = manager != null ? manager.GetPreset(presetName) : null;
            if (preset == null) return false;
            var values = new Dictionary<string, string>();
            foreach (PartCommandPreset.ParameterSnapshot snapshot in preset.Parameters)
            {
                values[snapshot.Path] = snapshot.Value;
            }
            ImportPartParameters(part, values);
            return true;
        }

        public static List<PartCommandPreset> GetPartPresets(int partType, int customPartIndex)
        {
            PartCommandPresetManager manager = PartCommandPresetManager.Instance;
            return manager != null ? manager.GetPresetsForPartType(partType, customPartIndex) : new List<PartCommandPreset>();
        }

        /// <summary>The members whose values differ: path to (first part's value, second part's value); null where a part lacks the member.</summary>
        public static Dictionary<string, KeyValuePair<string, string>> ComparePartParameters(IBasePart first, IBasePart second)
        {
            Dictionary<string, string> a = ExportPartParameters(first);
            Dictionary<string, string> b = ExportPartParameters(second);
            var diff = new Dictionary<string, KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> pair in a)
            {
                string other;
                b.TryGetValue(pair.Key, out other);
                if (other != pair.Value) diff[pair.Key] = new KeyValuePair<string, string>(pair.Value, other);
            }
            foreach (KeyValuePair<string, string> pair in b)
            {
                if (!a.ContainsKey(pair.Key)) diff[pair.Key] = new KeyValuePair<string, string>(null, pair.Value);
            }
            return diff;
        }

        /// <summary>
        /// Drops the part's overrides and gives its own members the values of its template in the
        /// game's data; returns how many members were written.
        /// </summary>
        public static int ResetPartToDefaults(IBasePart part)
        {
            BasePart basePart = part as BasePart;
            if (basePart == null) return 0;
            PartPhysicsOverride physics = PartPhysicsOverride.Find(basePart);
            if (physics != null) physics.ResetAll(basePart);
            BasePart template = WPFMonoBehaviour.gameData != null
                ? WPFMonoBehaviour.gameData.GetCustomPart(basePart.m_partType, basePart.customPartIndex) : null;
            if (template == null) return 0;
            Dictionary<string, string> defaults = ExportPartParameters(template);
            int count = 0;
            foreach (PartMemberTuner.Member member in PartMemberTuner.Discover(basePart))
            {
                string value;
                if (!PartMemberTuner.IsSpecialPath(member.Path) && defaults.TryGetValue(member.Path, out value)
                    && PartMemberTuner.Write(member, value)) count++;
            }
            return count;
        }

        /// <summary>Multiplies the part's own numbers (not its overrides, toggles or enums) by the factor; returns how many changed.</summary>
        public static int ScalePartParameters(IBasePart part, float factor)
        {
            int count = 0;
            foreach (PartMemberTuner.Member member in PartMemberTuner.Discover(part as BasePart))
            {
                float value;
                if (member.Kind != PartMemberTuner.Kind.Number || member.ValueType.IsEnum || PartMemberTuner.IsSpecialPath(member.Path)
                    || !PartMemberTuner.TryParseNumber(PartMemberTuner.Read(member), out value)) continue;
                if (PartMemberTuner.Write(member, (value * factor).ToString("0.######", CultureInfo.InvariantCulture))) count++;
            }
            return count;
        }

        /// <summary>One line a member (label, path, value), also written to the log.</summary>
        public static string ListPartParameters(IBasePart part)
        {
            var text = new StringBuilder();
            foreach (PartMemberTuner.Member member in PartMemberTuner.Discover(part as BasePart))
            {
                text.Append(member.Label).Append(" (").Append(member.Path).Append(") = ")
                    .Append(PartMemberTuner.Display(member, PartMemberTuner.Read(member))).Append('\n');
            }
            BP.WriteLine(text.ToString());
            return text.ToString();
        }

        public static List<CommandSettingsPanel.CommandEntry> SearchCommands(string filter)
        {
            return new CommandSettingsPanel().SearchCommands(filter);
        }

        public static List<CommandSettingsPanel.CommandEntry> GetCommandsByCategory(CommandSettingsPanel.CommandCategory category)
        {
            return new CommandSettingsPanel().GetCommandsByCategory(category);
        }

        public static void PrintCommandStatistics()
        {
            var panel = new CommandSettingsPanel();
            BP.WriteLine("指令总数: " + panel.GetTotalCommandCount());
            foreach (CommandSettingsPanel.CommandCategory category in Enum.GetValues(typeof(CommandSettingsPanel.CommandCategory)))
            {
                BP.WriteLine("  " + category + ": " + panel.GetCategoryCommandCount(category));
            }
        }

        /// <summary>Sets a setting of the catalogue through BP; false for a name the catalogue lacks.</summary>
        public static bool ExecuteCommand(string featureName, object value)
        {
            var panel = new CommandSettingsPanel();
            if (panel.GetCommand(featureName).FeatureName == null)
            {
                BP.Feedback("没有这一项指令: " + featureName);
                return false;
            }
            panel.SetCommandValue(featureName, value);
            return true;
        }

        // Special members belong to the part's override; the others are written by reflection.
        private static bool Write(BasePart part, PartMemberTuner.Member member, string value)
        {
            if (!PartMemberTuner.IsSpecialPath(member.Path)) return PartMemberTuner.Write(member, value);
            PartPhysicsOverride physics = PartPhysicsOverride.Ensure(part);
            return physics != null && physics.SetMemberValue(part, member.Path, value);
        }
    }
}
