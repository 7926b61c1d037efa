using System.Reflection;
using Innovation.OmniBlock;
using Block = Innovation.OmniBlock.OmniBlock;

namespace Innovation.Tests.OmniBlock
{
    /// <summary>A freshly started program with its command-block manager.</summary>
    internal static class OmniWorld
    {
        internal static LevelManager Level => WPFMonoBehaviour.levelManager;
        internal static OmniBlockManager Manager => OmniBlockManager.Instance;

        /// <summary>
        /// Starts the program as a new session: in Unity each session begins with fresh statics, so
        /// the manager's once-a-session install flag is cleared first (the tests share one process).
        /// </summary>
        internal static string Boot(string dataDir = null)
        {
            dataDir = dataDir ?? HostRun.NewDataDir();
            Session(dataDir, "quit\n");
            HostRun.Frames(1);
            return dataDir;
        }

        /// <summary>A new session of the program on that data folder, given those commands; returns what it printed.</summary>
        internal static string Session(string dataDir, string commands)
        {
            typeof(OmniBlockManager).GetField("s_installed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            HostRun.Run(commands, out string output, "--data", dataDir);
            return output;
        }

        /// <summary>The build screen drops the command-block part (the wooden frame's custom part) on a cell.</summary>
        internal static BasePart PlaceBlockPart(int x, int y)
            => Level.ConstructionUI.PlacePart(OmniBlockPartRegistry.BaseType, x, y, OmniBlockPartRegistry.CustomIndex);

        internal static BasePart PartAt(int x, int y) => INContraption.SelectPart(x, y, SortedPartType.ALL, -1);

        internal static Block NewBlock(string code, OmniTrigger trigger = OmniTrigger.Manual)
            => new Block { Id = Block.NewId(), Name = "测试方块", Code = code, Trigger = trigger };
    }
}
