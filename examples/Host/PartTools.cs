// The host example's part tools: what the mod's command-block panel does, for the command omni.
// Each prints what it did.
using System;
using System.Linq;
using Innovation.OmniBlock;
using UnityEngine;
using Block = Innovation.OmniBlock.OmniBlock;

namespace Host
{
    public static class PartTools
    {
        /// <summary>
        /// omni: the registered command-block part, the blocks the built parts carry and the free-standing
        /// ones. omni bind X Y CODE | omni run X Y | omni new [CODE] | omni delete ID (CODE takes \n for a new line).
        /// </summary>
        public static void Omni(string[] words, string line)
        {
            OmniBlockManager manager = OmniBlockManager.Instance;
            switch (words.Length > 1 ? words[1] : "list")
            {
                case "bind":
                    var block = new Block { Id = Block.NewId(), Name = "命令方块 " + words[2] + " " + words[3], Code = Rest(line, 4), Trigger = OmniTrigger.OnTouch };
                    Console.WriteLine(OmniBlockPartRegistry.BindToBlock(PartAt(words[2], words[3]), block) ? "bound " + block.Id + " to (" + words[2] + ", " + words[3] + ")" : "cannot bind");
                    return;
                case "run":
                    Block bound = manager.FindBlockForPart(PartAt(words[2], words[3]));
                    manager.RunBlockOnce(bound);
                    Console.WriteLine(bound == null ? "no block on (" + words[2] + ", " + words[3] + ")" : bound.Id + " log: " + string.Join(" | ", bound.Log.Entries.Select(e => e.Level + " " + e.Text)));
                    return;
                case "new":
                    Block created = manager.CreateStandaloneBlock();
                    if (words.Length > 2) { created.Code = Rest(line, 2); manager.SaveAllStandalone(); }
                    Console.WriteLine("created " + created.Id + " \"" + created.Name + "\" in " + System.IO.Path.Combine(OmniBlockStore.SidecarDir(), "blocks.json"));
                    return;
                case "delete":
                    manager.SaveAllStandalone(); // the manager reads blocks.json in first
                    Block gone = manager.FindBlockById(words[2]);
                    manager.DeleteBlock(gone);
                    Console.WriteLine((gone == null ? "no block " : "deleted ") + words[2]);
                    return;
            }
            BasePart template = OmniBlockPartRegistry.Template;
            Console.WriteLine("command-block part: WoodenFrame:" + OmniBlockPartRegistry.CustomIndex + " " + template.name + " " + template.GetComponent<Renderer>().sharedMaterial.color);
            foreach (BasePart part in INContraption.GetAllParts())
            {
                Block b = OmniBlockStore.ReadFromPart(part);
                if (b == null) continue;
                var keys = PartPhysicsOverride.Find(part).MemberOverrides;
                Console.WriteLine("part (" + b.AnchorX + ", " + b.AnchorY + ") layer " + b.AnchorLayer + ": " + Describe(b)
                    + (keys.ContainsKey(OmniBlockStore.KeyRef) ? " from " + OmniBlockStore.SidecarPath(keys[OmniBlockStore.KeyRef]) : " inline"));
            }
            manager.SaveAllStandalone();
            foreach (Block b in manager.Blocks.Where(b => !b.HasAnchor)) Console.WriteLine("free-standing: " + Describe(b));
        }

        /// <summary>The line after its first n words, with \n as a new line.</summary>
        private static string Rest(string line, int n)
        {
            string[] words = line.Split(new[] { ' ' }, n + 1, StringSplitOptions.RemoveEmptyEntries);
            return words.Length > n ? words[n].Replace("\\n", "\n") : string.Empty;
        }

        private static BasePart PartAt(string x, string y) => INContraption.SelectPart(int.Parse(x), int.Parse(y), SortedPartType.ALL, -1);

        private static string Describe(Block b)
            => b.Id + " \"" + b.Name + "\" " + b.TriggerLabel() + " " + b.PermissionLabel() + (b.Enabled ? "" : " off") + ", " + b.Code.Length + " chars: " + b.Code.Substring(0, Math.Min(40, b.Code.Length)).Replace("\n", "\\n");
    }
}
