/*
 * Boots the host and checks that the data folder, settings and performance probe start together.
 * It also checks that F12 in a scripted run logs a manual snapshot. Finally, fixed frame times
 * must give the expected probe statistics and phase report.
 */
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

namespace Innovation.Tests.Core
{
    public class StartupTests
    {
        [Fact]
        public void Start_sets_the_data_folder_loads_settings_and_starts_the_perf_probe()
        {
            string data = HostRun.Boot();

            Assert.Equal(data, INUnity.DataPath);
            Assert.True(Directory.Exists(INUnity.SettingsPath));
            Assert.True(INSettings.GetBool(INFeature.FrameNineSlice));
            Assert.True(INPerf.Enabled);
            Assert.NotNull(Object.FindObjectOfType<INPerfHost>());

            // Ten host frames give ten samples. The dump then writes its CSV under the data
            // folder's INPerf directory, which must hold exactly one match.
            HostRun.Frames(10);
            Assert.Equal(10, INPerf.Stats.SampleCount);
            HostRun.Frames(0);
            INPerf.Dump("test");
            string csv = Assert.Single(Directory.GetFiles(Path.Combine(data, "INPerf"), "INPerf_*.csv"));
            Assert.Contains("frame,sampleCount,10", File.ReadAllText(csv));
        }

        [Fact]
        public void F12_logs_a_frame_probe_snapshot()
        {
            HostRun.Run("frames 2\nkey F12\nquit\n", out string output, "--data", HostRun.NewDataDir());

            Assert.Contains("[帧探针] 手动快照", output);
        }

        [Fact]
        public void Perf_statistics_take_percentiles_and_the_slowest_percent()
        {
            HostRun.Boot();
            // Frame times of 1 to 200 ms go straight to the probe.
            for (int i = 1; i <= 200; i++) INPerf.OnFrame(i);

            INPerf.FrameStats stats = INPerf.Stats;
            // The host's boot frames are not counted: no frame ran yet.
            Assert.Equal(200, stats.SampleCount);
            // With samples 1..200, the average is (1 + 200) / 2 = 100.5. The expected 101 and 191
            // are the sorted samples at index 100 (200 × 0.5) and 190 (200 × 0.95). The 1% low of
            // 199.5 is the mean of the slowest two frames, 199 and 200.
            Assert.Equal(100.5f, stats.AverageMs);
            Assert.Equal(101f, stats.P50Ms);
            Assert.Equal(191f, stats.P95Ms);
            Assert.Equal(200f, stats.WorstMs);
            Assert.Equal(199.5f, stats.OnePercentLowMs);

            var sb = new StringBuilder();
            // An end for a phase that never began must still leave the open outer phase counted
            // once in the report.
            using (INPerf.Phase("outer")) { INPerf.PhaseEnd("never begun"); }
            INPerf.AppendReport(sb, null);
            Assert.Contains("outer ── 累计", sb.ToString());
            Assert.Contains("次数 1", sb.ToString());
        }
    }
}
