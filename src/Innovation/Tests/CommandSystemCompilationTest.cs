/*
 * Calls the command-system APIs mainly so that those calls have to compile. Each method builds
 * objects or calls the preset, part UI, settings-panel and extension APIs, then discards the
 * results with no assertions. The part-based methods start from a null part and wrap every call in
 * a null check. At run time, only the preset construction, the manager calls when the singleton
 * manager exists, the settings-panel queries and the log in TestAllTypes actually execute.
 */
using System.Collections.Generic;
using UnityEngine;
using Innovation.Net.Unity;

namespace Innovation.Tests
{
    /// <summary>
    /// 指令管理系统编译测试类
    /// 验证所有新增的指令系统类型是否可以正确编译和使用
    /// </summary>
    public class CommandSystemCompilationTest
    {
        /// <summary>
        /// 测试PartCommandPreset类型定义是否正确
        /// </summary>
        public void TestPartCommandPreset()
        {
            // 创建测试预设
            var preset = new PartCommandPreset("测试预设", 1, 0);
            // The preset is built for part type pair (1, 0) and gets one parameter snapshot and
            // one quick command before it is saved; the manager query below asks for that same
            // pair.
            preset.AddParameterSnapshot("m_mass", "100", PartCommandPreset.CommandCategory.Physics);
            preset.AddQuickCommand("测试命令", "BP.WriteLine(\"test\")", "测试", 0, true);
            
            // 测试预设管理器是否可以访问
            var manager = Singleton<PartCommandPresetManager>.Instance;
            // This block runs only when the singleton manager is available. It saves the preset,
            // then reads it back by its name and by its part type pair.
            if (manager != null)
            {
                // 测试预设保存
                manager.SavePreset(preset);
                
                // 测试预设获取
                var retrievedPreset = manager.GetPreset("测试预设");
                
                // 测试按类型获取
                var presetsByType = manager.GetPresetsForPartType(1, 0);
            }
        }
        
        /// <summary>
        /// 测试PartCommandUI类型定义是否正确
        /// </summary>
        public void TestPartCommandUI()
        {
            // 创建测试零件（实际项目中需要真实的BasePart实例）
            BasePart testPart = null; // 在实际测试中需要真实实例
            
            // testPart is always null at this point, so this block never runs and only has to
            // compile.
            if (testPart != null)
            {
                // 测试UI创建
                var commandUI = new PartCommandUI(testPart);
                
                // 测试方法调用
                var buttons = commandUI.GetButtonsInSection(PartCommandUI.CommandSection.ParameterOps);
                
                commandUI.ExecuteCommand("复制参数");
            }
        }
        
        /// <summary>
        /// 测试CommandSettingsPanel类型定义是否正确
        /// </summary>
        public void TestCommandSettingsPanel()
        {
            // 测试面板功能
            var panel = new CommandSettingsPanel();
            
            // 测试命令获取
            var allCommands = panel.GetAllCommandsByCategory();
            // Unlike the part-based tests, the panel is created directly, so these category,
            // search, name and count queries really run.
            var physicsCommands = panel.GetCommandsByCategory(CommandSettingsPanel.CommandCategory.Physics);
            var searchResults = panel.SearchCommands("水");
            
            // 测试按名称获取命令
            var command = panel.GetCommand("EnableWaterSystem");
        
            var totalCount = panel.GetTotalCommandCount();
            var buildingCount = panel.GetCategoryCommandCount(CommandSettingsPanel.CommandCategory.Building);
        }
        
        /// <summary>
        /// 测试BPCommandExtensions类型定义是否正确
        /// </summary>
        public void TestBPCommandExtensions()
        {
            IBasePart testPart = null; // 在实际测试中需要真实实例
            
            // The same null guard applies, so none of these extension calls execute here.
            if (testPart != null)
            {
                // 测试零件参数导出导入
                Dictionary<string, string> parameters = BPCommandExtensions.ExportPartParameters(testPart);
                // The parameters exported from the part are imported straight back into the same
                // part as a round trip.
                BPCommandExtensions.ImportPartParameters(testPart, parameters);
                
                // 测试预设管理
                BPCommandExtensions.SavePartParametersAsPreset(testPart, "预设");
                BPCommandExtensions.ApplyPartPreset(testPart, "预设");
                
                // 测试预设获取
                var presets = BPCommandExtensions.GetPartPresets(1, 0);
                
                // 测试参数比较
                var diff = BPCommandExtensions.ComparePartParameters(testPart, testPart);
                
                // 测试参数重置
                BPCommandExtensions.ResetPartToDefaults(testPart);
                
                // 测试参数缩放
                BPCommandExtensions.ScalePartParameters(testPart, 1.5f);
                
                // 测试参数列表
                var listResult = BPCommandExtensions.ListPartParameters(testPart);
                
                // 测试指令搜索
                var searchResults = BPCommandExtensions.SearchCommands("test");
                var byCategory = BPCommandExtensions.GetCommandsByCategory(CommandSettingsPanel.CommandCategory.Physics);
                
                // 测试统计功能
                BPCommandExtensions.PrintCommandStatistics();
                
                // 测试指令执行
                BPCommandExtensions.ExecuteCommand("EnableWaterSystem", true);
            }
        }
        
        /// <summary>
        /// 综合类型测试方法
        /// </summary>
        public void TestAllTypes()
        {
            // 验证类型都可以正确引用
            var presetType = typeof(PartCommandPreset);
            var extensionsType = typeof(BPCommandExtensions);

            // typeof never yields null, so the logged condition is true whenever this method runs.
            UnityEngine.Debug.Log("所有类型定义正确: " + (presetType != null && extensionsType != null));
        }
    }
}
