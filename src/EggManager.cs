/// <summary>
/// 蛋的种类：蛋零件的 customPartIndex 即此值；1～4 为可开关的特殊蛋。
/// </summary>
public static class EggManager
{
    public enum EggType
    {
        /// <summary>普通蛋。</summary>
        Normal = 0,
        /// <summary>引力蛋：开着时把附近刚体往自己拉。</summary>
        Physics = 1,
        /// <summary>失重蛋：所在连通分量变轻、关掉重力。</summary>
        AllMassless = 2,
        /// <summary>无碰撞蛋：所在连通分量的碰撞体关掉。</summary>
        NoCollision = 3,
        /// <summary>近处无碰撞蛋：身边 8 格内的碰撞体关掉。</summary>
        NoCollisionExceptConnected = 4,
    }
}
