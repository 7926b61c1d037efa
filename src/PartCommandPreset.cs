using System;
using System.Collections.Generic;

/// <summary>
/// 部件参数预设：某种部件（及其变体）的参数快照与快捷命令，按名字保存。
/// A named snapshot of a part type's parameters, with quick commands.
/// </summary>
[Serializable]
public class PartCommandPreset
{
    public enum CommandCategory
    {
        Physics,
        Advanced,
    }

    [Serializable]
    public class ParameterSnapshot
    {
        public string Path;
        public string Value;
        public CommandCategory Category;
    }

    [Serializable]
    public class QuickCommand
    {
        public string Name;
        public string Command;
        public string Description;
        public int Order;
        public bool Enabled;
    }

    public string PresetName;
    public int PartType;
    /// <summary>The variant the preset was made on; below 0, it is for every variant of the type.</summary>
    public int CustomPartIndex;
    public List<ParameterSnapshot> Parameters = new List<ParameterSnapshot>();
    public List<QuickCommand> QuickCommands = new List<QuickCommand>();

    /// <summary>For reading presets back from their file.</summary>
    public PartCommandPreset()
    {
    }

    public PartCommandPreset(string presetName, int partType, int customPartIndex)
    {
        PresetName = presetName;
        PartType = partType;
        CustomPartIndex = customPartIndex;
    }

    /// <summary>Records a member's value; a later snapshot of the same member replaces the earlier.</summary>
    public void AddParameterSnapshot(string path, string value, CommandCategory category)
    {
        Parameters.RemoveAll(p => p.Path == path);
        Parameters.Add(new ParameterSnapshot { Path = path, Value = value, Category = category });
    }

    public void AddQuickCommand(string name, string command, string description, int order, bool enabled)
    {
        QuickCommands.Add(new QuickCommand { Name = name, Command = command, Description = description, Order = order, Enabled = enabled });
    }
}
