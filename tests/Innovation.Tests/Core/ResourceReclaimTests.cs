/*
 * Tests how INResourceReclaim.TryMaybe obeys the interval, next-frame deferral and enabled
 * settings. The unloads are counted by reading them back from the report that INPerf.AppendReport
 * writes.
 */
using System.Text;
using UnityEngine;
using Xunit;

namespace Innovation.Tests.Core
{
    public class ResourceReclaimTests
    {
        /// <summary>
        /// Finds the report line that starts with the reclaim heading and parses the integer after
        /// the count label. The +3 skips that label's two characters and its space. With no such
        /// line the count is 0. The line must end in a newline, or Substring gets a negative
        /// length.
        /// </summary>
        private static int Unloads()
        {
            var sb = new StringBuilder();
            INPerf.AppendReport(sb, null);
            string report = sb.ToString();
            int at = report.IndexOf("资源回收 ── ");
            if (at < 0) return 0;
            string line = report.Substring(at, report.IndexOf('\n', at) - at);
            return int.Parse(line.Substring(line.IndexOf("次数 ") + 3).Split(' ')[0]);
        }

        [Fact]
        public void Unloads_after_the_interval_now_or_a_frame_later_and_never_when_disabled()
        {
            HostRun.Boot();
            MonoBehaviour host = Object.FindObjectOfType<INPerfHost>();
            INSettings.SetValue(INFeature.ResourceReclaimIntervalSeconds, "60");

            // With a 60-second interval, 60 does not trigger and 61 does. While deferral is on,
            // the unload counts only after one more frame. With deferral off it counts at once,
            // bringing the total to 2.
            Assert.False(INResourceReclaim.TryMaybe(60f, host));
            Assert.True(INResourceReclaim.TryMaybe(61f, host));
            Assert.Equal(0, Unloads());
            HostRun.Frames(1);
            Assert.Equal(1, Unloads());

            INSettings.SetValue(INFeature.ResourceReclaimDeferNextFrame, "false");
            Assert.True(INResourceReclaim.TryMaybe(61f, host));
            Assert.Equal(2, Unloads());

            // Once the feature is disabled, even 1e6 seconds returns false, and a further frame
            // adds no unload.
            INSettings.SetValue(INFeature.ResourceReclaimEnabled, "false");
            Assert.False(INResourceReclaim.TryMaybe(1e6f, host));
            HostRun.Frames(1);
            Assert.Equal(2, Unloads());
        }
    }
}
