// Stand-in for the game's ContraptionDataset: a saved contraption, one unit a part, written as a
// text file with one line a part. The mod added the override values and the layer to each unit
// (AddPart with 14 arguments).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ContraptionDataset
{
    public class ContraptionDatasetUnit : Innovation.IContraptionDataUnit
    {
        public int x;
        public int y;
        public int partType;
        public int customPartIndex;
        public BasePart.GridRotation rotation;
        public bool flipped;
        public float mass = -1f;
        public int gravity = -1;
        public int drag = -1;
        public float scale = -1f;
        public float power = -1f;
        public float suction = -1f;
        public string members = string.Empty;
        public int layer;

        public int Layer => layer;
    }

    public List<ContraptionDatasetUnit> ContraptionDatasetList { get; } = new List<ContraptionDatasetUnit>();

    public void AddPart(int x, int y, int partType, int customPartIndex, BasePart.GridRotation rotation, bool flipped,
        float mass, int gravity, int drag, float scale, float power, float suction, string members, int layer)
    {
        ContraptionDatasetList.Add(new ContraptionDatasetUnit
        {
            x = x, y = y, partType = partType, customPartIndex = customPartIndex, rotation = rotation, flipped = flipped,
            mass = mass, gravity = gravity, drag = drag, scale = scale, power = power, suction = suction,
            members = members ?? string.Empty, layer = layer,
        });
    }

    /// <summary>One line a part, tab-separated, the member string last.</summary>
    public void Write(string path)
    {
        var sb = new StringBuilder();
        CultureInfo c = CultureInfo.InvariantCulture;
        foreach (ContraptionDatasetUnit u in ContraptionDatasetList)
        {
            sb.Append(string.Join("\t", u.x.ToString(c), u.y.ToString(c), u.partType.ToString(c), u.customPartIndex.ToString(c),
                ((int)u.rotation).ToString(c), u.flipped ? "1" : "0", u.mass.ToString("R", c), u.gravity.ToString(c),
                u.drag.ToString(c), u.scale.ToString("R", c), u.power.ToString("R", c), u.suction.ToString("R", c),
                u.layer.ToString(c), u.members)).Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    public static ContraptionDataset Read(string path)
    {
        var dataset = new ContraptionDataset();
        CultureInfo c = CultureInfo.InvariantCulture;
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.Trim().Length == 0) continue;
            string[] f = line.Split(new[] { '\t' }, 14);
            dataset.AddPart(int.Parse(f[0], c), int.Parse(f[1], c), int.Parse(f[2], c), int.Parse(f[3], c),
                (BasePart.GridRotation)int.Parse(f[4], c), f[5] == "1", float.Parse(f[6], c), int.Parse(f[7], c),
                int.Parse(f[8], c), float.Parse(f[9], c), float.Parse(f[10], c), float.Parse(f[11], c),
                f.Length > 13 ? f[13] : string.Empty, int.Parse(f[12], c));
        }
        return dataset;
    }
}
