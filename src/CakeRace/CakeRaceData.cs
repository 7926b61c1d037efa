using System;
using System.Collections.Generic;
using UnityEngine;

namespace CakeRace
{
	/// <summary>
	/// Scriptable object used for track related information.
	/// </summary>
	[Serializable]
	public class CakeRaceData : ScriptableObject
	{
		/// <summary>
		/// This list is filled in the Unity inspector. Every lookup scans it in order, and GetInfo
		/// returns the first match, so a later duplicate entry is never returned.
		/// </summary>
		[SerializeField]
		List<CakeRaceInfo> data;

		static CakeRaceData instance;

		/// <summary>
		/// Try to get track related info for a regular level.
		/// </summary>
		/// <returns><c>true</c>, if info for the desired level was found, <c>false</c> otherwise.</returns>
		/// <param name="episodeIndex">Episode index.</param>
		/// <param name="levelIndex">Level index.</param>
		/// <param name="trackIndex">Track index.</param>
		/// <param name="info">Track info.</param>
		public bool GetInfo(int episodeIndex, int levelIndex, int trackIndex, out CakeRaceInfo? info)
		{
			// info stays null on every false return.
			info = null;

			for (int i = 0; i < data.Count; i++)
			{
				if(data[i].EpisodeIndex == episodeIndex)
				{
                    if(data[i].LevelIndex == levelIndex)
                    {
						if(data[i].TrackIndex == trackIndex)
						{
							// Only entries flagged RegularLevel match; a special entry with the
							// same indices is skipped.
							if(data[i].RegularLevel)
							{
								info = data[i];
								return true;
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Try to get track related info for a special level.
		/// </summary>
		/// <returns><c>true</c>, if info for the desired level was found, <c>false</c> otherwise.</returns>
		/// <param name="identifier">Level identifier.</param>
		/// <param name="trackIndex">Track index.</param>
		/// <param name="info">Track info.</param>
		public bool GetInfo(string identifier, int trackIndex, out CakeRaceInfo? info)
		{
			info = null;

			if (string.IsNullOrEmpty(identifier))
				return false;

            for (int i = 0; i < data.Count; i++)
            {
                // This is plain string equality, ordinal and case-sensitive.
                if (data[i].Identifier == identifier)
                {
                    if (data[i].TrackIndex == trackIndex)
                    {
						// Only entries flagged SpecialLevel match.
						if(data[i].SpecialLevel)
						{
                            info = data[i];
                            return true;
						}
                    }						
                }
            }

            return false;
		}

		/// <summary>
		/// Tries to get track related info.
		/// </summary>
		/// <param name="uniqueIdentifier">Unique level identifier.</param>
		/// <param name="info">Output track info.</param>
		/// <returns>True if data was found, false otherwise.</returns>
		public bool GetInfo(string uniqueIdentifier, out CakeRaceInfo? info)
		{
			// The input must contain both an underscore and a dash. "2-5_1" looks up regular
			// episode 2, level 5, track 1; "abc-x_3" looks up special "abc-x", track 3. A regular
			// lookup also needs both indices to be non-negative.
			info = null;

			// make sure we have both an underscore and a dash
			if (string.IsNullOrEmpty(uniqueIdentifier) || !uniqueIdentifier.Contains("_") || !uniqueIdentifier.Contains("-"))
				return false;

			// decode
			string[] levelInfo = uniqueIdentifier.Split('_');
			// Only the first two underscore parts are used, so "2-5_1_9" reads track 1.
			string identifier = levelInfo[0];
			// Extra dash parts are ignored, so "1-2-3_0" is episode 1, level 2. If the level part
			// does not parse, as in "1-x_0", identifier is kept and the special lookup runs.
			string[] episodeLevel = identifier.Split('-');

			// try to parse info
			int episodeIndex = -1;
			int levelIndex = -1;
			// The string is known to contain an underscore, so Split always gives at least two
			// parts and the track is always parsed.
			int trackIndex = -1;

			// Episode index and level index
			if (episodeLevel.Length >= 2 && int.TryParse(episodeLevel[0], out episodeIndex) && int.TryParse(episodeLevel[1], out levelIndex))
			{
				// Regular level: look up by episode and level
				identifier = string.Empty;
			}

			// Track index
			if (levelInfo.Length >= 2 && !int.TryParse(levelInfo[1], out trackIndex))
			{
				// An empty or non-numeric track part, as in "2-5_", ends the lookup here.
				return false;
			}

			// Try to get data
			if (!string.IsNullOrEmpty(identifier))
				return GetInfo(identifier, trackIndex, out info);
			else
				return episodeIndex >= 0 && levelIndex >= 0 && GetInfo(episodeIndex, levelIndex, trackIndex, out info);
		}

		/// <summary>
		/// Try to get the number of tracks we have for a level.
		/// </summary>
		/// <returns>The number of tracks.</returns>
		/// <param name="episodeIndex">Episode index.</param>
		/// <param name="levelIndex">Level index.</param>
		public int GetTrackCount(int episodeIndex, int levelIndex)
		{
            int trackCount = 0;

            // This counts regular entries for the level; two entries with the same track are both
            // counted.
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].EpisodeIndex == episodeIndex)
                {
                    if (data[i].LevelIndex == levelIndex)
                    {
                        if (data[i].RegularLevel)
                        {
							trackCount++;
                        }
                    }
                }
            }

            return trackCount;
        }

		/// <summary>
		/// Try to get the number of tracks we have for a level.
		/// </summary>
		/// <returns>The number of tracks.</returns>
		/// <param name="identifier">Level identifier.</param>
		public int GetTrackCount(string identifier)
		{
            int trackCount = 0;

            // A null or empty identifier gives 0.
            if (string.IsNullOrEmpty(identifier))
                return trackCount;

            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].Identifier == identifier)
                {
                    if (data[i].SpecialLevel)
					{
						trackCount++;
					}
                }
            }

            return trackCount;
        }
	}
}
