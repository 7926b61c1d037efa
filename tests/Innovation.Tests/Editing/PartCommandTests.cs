/*
 * Clicks the part menu's immediate-mode command bar through GUI.Click and reads back part fields,
 * logged text and written files. It then checks that the preset manager saves, reloads and finds
 * presets by type and variant. It also checks the settings catalogue's counts and search, and the
 * success line of a compilation check.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Innovation.Tests.Editing.EditingWorld;

namespace Innovation.Tests.Editing
{
    public class PartCommandTests
    {
        [Fact]
        public void The_menus_command_bar_runs_the_part_commands_and_a_disabled_one_does_nothing()
        {
            string dir = HostRun.Boot();
            BasePart a = Place(BasePart.PartType.WoodenFrame, 0, 0);
            BasePart b = Place(BasePart.PartType.WoodenFrame, 3, 0);
            a.m_mass = 3f;
            OpenMenu(b);
            // One more frame lets the bar draw, so GUI.Shown lists its buttons. With nothing
            // copied yet, the paste button is disabled and clicking it leaves the mass at 1.
            HostRun.Frames(1);
            Assert.Contains(("粘贴参数", false), GUI.Shown);
            Gui("粘贴参数");
            Assert.Equal(1f, b.m_mass);

            Click(Menu + "/CloseButton");
            OpenMenu(a);
            // Fourteen matches the frame's member count in PartMemberTunerTests: ten specials and
            // four fields.
            Assert.Contains("已复制 14 个参数", Gui("复制参数"));
            Click(Menu + "/CloseButton");
            OpenMenu(b);
            Gui("粘贴参数");
            Assert.Equal(3f, b.m_mass);
            Gui("重置参数");
            Assert.Equal(1f, b.m_mass);
            Gui("保存为预设");
            Assert.Single(PartCommandPresetManager.Instance.GetPresetsForPartType((int)BasePart.PartType.WoodenFrame, 0));
            Assert.True(File.Exists(Path.Combine(dir, "Settings", "part_presets.json")));

            // A group button opens its sub-commands. A part copied from the rotated part keeps the
            // 90° rotation at the next cell, (4, 0).
            Gui("部件编辑");
            Gui("旋转 90°");
            Assert.Equal(BasePart.GridRotation.Deg_90, b.m_gridRotation);
            Gui("复制部件");
            Assert.Equal(BasePart.GridRotation.Deg_90, Level.ContraptionProto.FindPartAt(4, 0, 1).m_gridRotation);

            Gui("部件查询");
            Assert.Contains("网格坐标: (3, 0)", Gui("查看约束信息"));
            Gui("导出参数");
            Assert.Contains("\"Frame:m_mass\":\"1\"", File.ReadAllText(Path.Combine(dir, "Settings", "WoodenFrame_1_export.json")));

            // Batch apply copies the target's mass of 5 to every part in the contraption.
            b.m_mass = 5f;
            Gui("高级操作");
            Gui("批量应用");
            Assert.All(Level.ContraptionProto.Parts, p => Assert.Equal(5f, p.m_mass));

            // Collapsed, the bar shows only its expand button, which brings it back.
            Gui("▼ 指令栏");
            HostRun.Frames(1);
            Assert.Equal(new[] { ("▶ 指令栏", true) }, GUI.Shown);
            Gui("▶ 指令栏");
            Gui("部件编辑");
            Gui("删除部件");
            // Two frames let the deletion and the menu's closing take effect.
            HostRun.Frames(2);
            Assert.Null(Level.ContraptionProto.FindPartAt(3, 0, 1));
            Assert.False(HintPartMenuUI.IsOpen);
        }

        [Fact]
        public void Presets_are_kept_in_the_settings_file_and_found_by_part_type_and_variant()
        {
            string dir = HostRun.Boot();
            // Saves the compilation check's preset, then one for every variant (−1), then two
            // sharing a name for variants 2 and 3.
            new CommandSystemCompilationTest().TestPartCommandPreset();
            PartCommandPresetManager.Instance.SavePreset(new PartCommandPreset("every variant", 1, -1));
            PartCommandPresetManager.Instance.SavePreset(new PartCommandPreset("variant", 1, 2));
            PartCommandPresetManager.Instance.SavePreset(new PartCommandPreset("variant", 1, 3));

            // Booting again on the same data folder reloads the presets from the settings file.
            HostRun.Boot(dir);
            PartCommandPresetManager presets = PartCommandPresetManager.Instance;
            PartCommandPreset test = presets.GetPreset("测试预设");
            Assert.Equal("m_mass", test.Parameters[0].Path);
            Assert.Equal("100", test.Parameters[0].Value);
            Assert.Equal("BP.WriteLine(\"test\")", test.QuickCommands[0].Command);
            Assert.Equal(new[] { "测试预设", "every variant" }, presets.GetPresetsForPartType(1, 0).Select(p => p.PresetName));
            // Variant 0 finds the check's preset and the every-variant one. Variant 3 finds the
            // every-variant one and the variant-3 one, and part type 2 finds none.
            Assert.Equal(new[] { "every variant", "variant" }, presets.GetPresetsForPartType(1, 3).Select(p => p.PresetName));
            Assert.Empty(presets.GetPresetsForPartType(2, 0));
        }

        [Fact]
        public void The_settings_catalogue_lists_44_settings_by_category_and_finds_them_by_text()
        {
            var panel = new CommandSettingsPanel();

            // Both totals must agree, so no setting falls outside a category.
            Assert.Equal(44, panel.GetTotalCommandCount());
            Assert.Equal(44, panel.GetAllCommandsByCategory().Values.Sum(list => list.Count));
            Assert.All(panel.GetCommandsByCategory(CommandSettingsPanel.CommandCategory.Physics),
                e => Assert.Equal(CommandSettingsPanel.CommandCategory.Physics, e.Category));
            Assert.Contains(panel.SearchCommands("水"), e => e.FeatureName == "EnableWaterSystem");
            // Upper-case GRID must find a name spelled Grid. An unknown name gives an entry whose
            // FeatureName is null, not a null entry.
            Assert.Contains(panel.SearchCommands("GRID"), e => e.FeatureName == "RenderInfiniteGrid");
            Assert.Null(panel.GetCommand("NoSuchSetting").FeatureName);
        }

        [Fact]
        public void CommandSystemCompilationTest_TestAllTypes_logs_its_success_line()
        {
            HostRun.Boot();
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // The console is redirected to capture the check's output and restored in finally, so
            // a failing check does not leave later tests writing into this log.
            Console.SetOut(log);
            try
            {
                new CommandSystemCompilationTest().TestAllTypes();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("所有类型定义正确: True", log.ToString());
        }
    }
}
