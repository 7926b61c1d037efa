/*
 * Answers the multiplayer questions about a pack from its declared flags. A null pack is treated
 * as affecting simulation and as not usable online. The class also builds a player-facing note
 * listing which flags were assumed.
 */
using System.Collections.Generic;

namespace Innovation.Workshop.Core
{
    /// <summary>包的联机安全判断：没声明的按谨慎默认值（影响模拟、联机不安全）。</summary>
    public static class PackSafety
    {
        public static bool AffectsSimulation(WorkshopPackInfo pack)
        {
            return pack == null || pack.AffectsSimulation;
        }

        /// <summary>声明了联机安全且不影响模拟，才能在联机房间启用。</summary>
        public static bool IsUsableInMultiplayer(WorkshopPackInfo pack)
        {
            return pack != null && pack.MultiplayerSafe && !pack.AffectsSimulation;
        }

        /// <summary>作者没声明、按默认值处理的项；都声明了返回空串。</summary>
        public static string DescribeAssumedDefaults(WorkshopPackInfo pack)
        {
            if (pack == null)
            {
                return string.Empty;
            }
            List<string> assumed = new List<string>();
            if (!pack.AffectsSimulationDeclared)
            {
                assumed.Add("未声明是否影响模拟，按会影响处理");
            }
            if (!pack.MultiplayerSafeDeclared)
            {
                assumed.Add("未声明联机安全，按不安全处理");
            }
            // Reasons are joined with a full-width semicolon. Both flags undeclared gives two
            // clauses, and both declared gives an empty string.
            return string.Join("；", assumed.ToArray());
        }
    }
}
