/*
 * Checks the lookups of CakeRaceData against a hand-built track list: by episode, level and track,
 * by identifier and track, by one combined string key, and the track counts. The list is written
 * by reflection into a private field, so no asset is needed.
 */
using System.Collections.Generic;
using System.Reflection;
using CakeRace;
using UnityEngine;
using Xunit;

namespace Innovation.Tests.Core
{
    public class CakeRaceDataTests
    {
        /// <summary>
        /// Creates the asset through ScriptableObject.CreateInstance, then replaces its non-public
        /// instance field named data with a list of the given entries. If that field is renamed,
        /// GetField returns null and the test fails with a null reference.
        /// </summary>
        private static CakeRaceData Data(params CakeRaceInfo[] entries)
        {
            var data = ScriptableObject.CreateInstance<CakeRaceData>();
            typeof(CakeRaceData).GetField("data", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(data, new List<CakeRaceInfo>(entries));
            return data;
        }

        [Fact]
        public void Looks_up_tracks_by_level_by_identifier_and_by_unique_identifier()
        {
            // Three entries share episode 2, level 5. Track 2 is flagged special and has an
            // identifier, and the fourth special entry has no episode or level. The asserts expect
            // a lookup by episode and level to see only the regular tracks 0 and 1.
            CakeRaceData data = Data(
                new CakeRaceInfo { EpisodeIndex = 2, LevelIndex = 5, TrackIndex = 0, RegularLevel = true },
                new CakeRaceInfo { EpisodeIndex = 2, LevelIndex = 5, TrackIndex = 1, RegularLevel = true },
                new CakeRaceInfo { EpisodeIndex = 2, LevelIndex = 5, TrackIndex = 2, SpecialLevel = true, Identifier = "abc-x" },
                new CakeRaceInfo { TrackIndex = 3, SpecialLevel = true, Identifier = "abc-x" });

            Assert.True(data.GetInfo(2, 5, 1, out CakeRaceInfo? regular));
            Assert.Equal(1, regular.Value.TrackIndex);
            Assert.False(data.GetInfo(2, 5, 2, out _));
            Assert.True(data.GetInfo("abc-x", 3, out CakeRaceInfo? special));
            Assert.Equal(3, special.Value.TrackIndex);
            // Keys take the form episode-level_track for regular tracks, as in "2-5_1", and
            // identifier_track for special ones, as in "abc-x_3". A key with an empty track part
            // or without the dash must not match.
            Assert.True(data.GetInfo("2-5_1", out CakeRaceInfo? byRegularId));
            Assert.Equal(1, byRegularId.Value.TrackIndex);
            Assert.True(data.GetInfo("abc-x_3", out _));
            Assert.False(data.GetInfo("2-5_", out _));
            Assert.False(data.GetInfo("25_1", out _));

            // Level 2-5 counts two, its regular entries only. The identifier abc-x also counts
            // two, the special entry at 2-5 and the one without a level. An empty identifier
            // counts none.
            Assert.Equal(2, data.GetTrackCount(2, 5));
            Assert.Equal(2, data.GetTrackCount("abc-x"));
            Assert.Equal(0, data.GetTrackCount(""));
        }
    }
}
