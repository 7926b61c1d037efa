/*
 * Tests INSettings through BP's accessors that take a feature name. A value set by name reads back
 * and notifies listeners once per real change. It persists to settings.json and is reloaded when
 * the host boots again on the same data directory. Text that does not parse falls back to the
 * feature's default.
 */
using System.IO;
using Xunit;

namespace Innovation.Tests.Core
{
    public class SettingsTests
    {
        [Fact]
        public void A_value_set_through_BP_is_read_back_fires_listeners_and_survives_a_restart()
        {
            string data = HostRun.Boot();
            int fired = 0;
            INSettings.AddListener(INFeature.FrameNineSlice, () => fired++);

            // The second set repeats the same value, so the listener must not fire again and the
            // count stays at 1.
            BP.SetSettingsValue("FrameNineSlice", false);
            BP.SetSettingsValue("FrameNineSlice", false);

            Assert.False(INSettings.GetBool(INFeature.FrameNineSlice));
            Assert.Equal("false", BP.GetSettingsValue("FrameNineSlice"));
            Assert.Equal(1, fired);
            Assert.True(File.Exists(Path.Combine(INUnity.SettingsPath, "settings.json")));

            // The first Boot returned its data directory. Booting on it again shows that the value
            // was saved and reloaded.
            HostRun.Boot(data);
            Assert.False(INSettings.GetBool(INFeature.FrameNineSlice));
        }

        [Fact]
        public void Values_parse_leniently_and_fall_back_to_the_defaults()
        {
            HostRun.Boot();

            Assert.Equal(1800f, INSettings.GetFloat(INFeature.ResourceReclaimIntervalSeconds));
            Assert.False(INSettings.GetBool(INFeature.SpecialEggs));

            // "on" reads as true and "12.5" as 12.5. Unparseable text falls back to the defaults,
            // false for "maybe" and 1800 for "soon".
            INSettings.SetValue(INFeature.SpecialEggs, "on");
            INSettings.SetValue(INFeature.ResourceReclaimIntervalSeconds, "12.5");
            Assert.True(INSettings.GetBool(INFeature.SpecialEggs));
            Assert.Equal(12.5f, INSettings.GetFloat(INFeature.ResourceReclaimIntervalSeconds));

            INSettings.SetValue(INFeature.SpecialEggs, "maybe");
            INSettings.SetValue(INFeature.ResourceReclaimIntervalSeconds, "soon");
            Assert.False(INSettings.GetBool(INFeature.SpecialEggs));
            Assert.Equal(1800f, INSettings.GetFloat(INFeature.ResourceReclaimIntervalSeconds));

            // An unknown feature name is ignored when set and reads back as null.
            BP.SetSettingsValue("NoSuchFeature", true);
            Assert.Null(BP.GetSettingsValue("NoSuchFeature"));
        }
    }
}
