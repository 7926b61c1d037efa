namespace Innovation
{
    /// <summary>
    /// 存档里一个零件的单元：带图层。游戏的 ContraptionDataset.ContraptionDatasetUnit 也实现它。
    /// </summary>
    public interface IContraptionDataUnit
    {
        int Layer { get; }
    }
}

/// <summary>
/// 模组自己的载具数据：每个零件一个 <see cref="Unit" />，记下它的覆盖值（-1 为未覆盖）与图层。
/// </summary>
public class INContraptionData
{
    public class Unit : Innovation.IContraptionDataUnit
    {
        public float Mass = -1f;
        public int Gravity = -1;
        public int Drag = -1;
        public float Size = -1f;
        public float Power = -1f;
        public float Suction = -1f;
        public string Members = string.Empty;

        public int Layer { get; set; }
    }
}
