// Stand-in for the game's CakeRace.CakeRaceInfo: one track's entry in the cake race data.
using System;

namespace CakeRace
{
    [Serializable]
    public struct CakeRaceInfo
    {
        public int EpisodeIndex;
        public int LevelIndex;
        public int TrackIndex;
        public bool RegularLevel;
        public bool SpecialLevel;
        public string Identifier;
    }
}
