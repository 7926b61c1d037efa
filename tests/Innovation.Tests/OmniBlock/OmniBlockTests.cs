/*
 * Tests the command-block feature end to end on a booted program: the block part registered as the
 * wooden frame's custom part, blocks bound to placed parts with their code stored inline or in a
 * sidecar file, free-standing blocks kept in blocks.json across sessions, and the gate that stops
 * a block's run. Each test starts from OmniWorld.Boot, which begins a new session on a fresh data
 * folder.
 */
using System.IO;
using System.Linq;
using Innovation.OmniBlock;
using UnityEngine;
using Xunit;
using static Innovation.Tests.OmniBlock.OmniWorld;
using Block = Innovation.OmniBlock.OmniBlock;

namespace Innovation.Tests.OmniBlock
{
    public class OmniBlockTests
    {
        [Fact]
        public void Start_installs_the_manager_and_registers_the_teal_command_block_once()
        {
            Boot();
            Assert.NotNull(Manager);

            CustomPartInfo info = WPFMonoBehaviour.gameData.GetCustomPart(BasePart.PartType.WoodenFrame);
            BasePart template = Assert.Single(info.PartList);
            Assert.Equal("Part_OmniCommandBlock", template.name);
            Assert.Equal(1, OmniBlockPartRegistry.CustomIndex);
            // The template stays inactive; the placed copy checked below is the active one.
            Assert.False(template.gameObject.activeSelf);
            Assert.NotNull(template.GetComponent<OmniBlockPartSwitch>());
            Assert.Equal(new Color(0.26f, 0.9f, 0.72f, 1f), template.GetComponent<Renderer>().sharedMaterial.color);
            // The plain wooden frame keeps its own look.
            Assert.Equal(Color.white, WPFMonoBehaviour.gameData.GetPart(BasePart.PartType.WoodenFrame).GetComponent<Renderer>().sharedMaterial.color);

            // After 130 frames there is still one entry, so later frames do not register the part
            // a second time.
            HostRun.Frames(130);
            Assert.Single(info.PartList);
            BasePart placed = PlaceBlockPart(0, 0);
            Assert.Equal("Part_OmniCommandBlock", placed.name);
            Assert.True(placed.gameObject.activeInHierarchy);
        }

        [Fact]
        public void Blocks_bound_to_parts_read_back_inline_or_from_the_sidecar_and_survive_save_and_load()
        {
            string data = Boot();
            Block shortBlock = NewBlock("print('hi')\n", OmniTrigger.OnTouch);
            shortBlock.Permission = OmniPermission.World;
            shortBlock.Enabled = false;
            // 1300 wide characters push this code out of the part's keys into a sidecar file,
            // while the short block's code is stored inline.
            string longCode = "# " + new string('长', 1300) + "\nprint(1)\n";
            Block longBlock = NewBlock(longCode);
            Assert.True(OmniBlockPartRegistry.BindToBlock(PlaceBlockPart(0, 0), shortBlock));
            Assert.True(OmniBlockPartRegistry.BindToBlock(PlaceBlockPart(2, 0), longBlock));

            var shortKeys = PartPhysicsOverride.Find(PartAt(0, 0)).MemberOverrides;
            Assert.Equal(OmniBlockStore.EncodeBase64Url(shortBlock.Code), shortKeys[OmniBlockStore.KeyCode64]);
            var longKeys = PartPhysicsOverride.Find(PartAt(2, 0)).MemberOverrides;
            // The long block keeps only a reference key holding its id; its code sits in
            // OmniBlocks/<id>.py under the data folder.
            Assert.False(longKeys.ContainsKey(OmniBlockStore.KeyCode64));
            Assert.Equal(longBlock.Id, longKeys[OmniBlockStore.KeyRef]);
            Assert.Equal(longCode, File.ReadAllText(Path.Combine(data, "OmniBlocks", longBlock.Id + ".py")));

            // BindToBlock saved the contraption; the load button brings it back.
            Assert.True(Level.LoadContraption());
            Block readShort = OmniBlockStore.ReadFromPart(PartAt(0, 0));
            Block readLong = OmniBlockStore.ReadFromPart(PartAt(2, 0));
            // Name, trigger, permission and the disabled state all come back from the part's keys
            // after the load.
            Assert.Equal((shortBlock.Id, "测试方块", "print('hi')\n", OmniTrigger.OnTouch, OmniPermission.World, false),
                (readShort.Id, readShort.Name, readShort.Code, readShort.Trigger, readShort.Permission, readShort.Enabled));
            // The anchor is the bound part's cell and layer: (0, 0) on layer 1.
            Assert.Equal((0, 0, 1), (readShort.AnchorX, readShort.AnchorY, readShort.AnchorLayer));
            Assert.Equal((longBlock.Id, longCode, true), (readLong.Id, readLong.Code, readLong.Enabled));
        }

        [Fact]
        public void Free_standing_blocks_are_kept_in_blocks_json_across_sessions_until_deleted()
        {
            string data = Boot();
            Block first = Manager.CreateStandaloneBlock();
            first.Code = "print('first')";
            Manager.SaveAllStandalone();
            string file = Path.Combine(data, "OmniBlocks", "blocks.json");
            Assert.Contains("print('first')", File.ReadAllText(file));

            // A second Boot on the same folder is a new session that reloads blocks.json, and a
            // block created then is listed after the loaded one.
            Boot(data);
            Block second = Manager.CreateStandaloneBlock();
            Assert.Equal(new[] { first.Id, second.Id }, Manager.Blocks.Select(b => b.Id));
            Assert.Equal("print('first')", Manager.FindBlockById(first.Id).Code);

            // DeleteBlock writes the file itself: LoadStandalone sees only the second block
            // without a SaveAllStandalone call.
            Manager.DeleteBlock(Manager.FindBlockById(first.Id));
            Assert.Equal(new[] { second.Id }, OmniBlockStore.LoadStandalone().Select(b => b.Id));
            second.Code = "print('hi')\nprint(1+2)";
            Manager.SaveAllStandalone();

            // The command-block panel of a new start lists what it can delete, and says when an id is unknown.
            string output = Session(data, "omni\nomni delete " + second.Id + "\nomni delete nosuchid\nquit\n");
            Assert.Contains("free-standing: " + second.Id, output);
            // The listing gives the code's length and its text with the newline escaped:
            // "print('hi')" is 11 characters, the newline 1 and "print(1+2)" 10, so 22.
            Assert.Contains("22 chars: print('hi')\\nprint(1+2)\n", output);
            Assert.Contains("deleted " + second.Id, output);
            Assert.Contains("no block nosuchid", output);
            // The session's delete command also removed the block from blocks.json.
            Assert.Empty(OmniBlockStore.LoadStandalone());
        }

        [Fact]
        public void Running_a_block_or_clicking_its_part_ends_at_the_sealed_gate()
        {
            Boot();
            // If the script ran, it would set a data key and print, so an empty data dictionary
            // shows it never ran.
            Block block = NewBlock("game.set('ran', 1)\nprint('ran')\n", OmniTrigger.OnTouch);
            OmniBlockPartRegistry.BindToBlock(PlaceBlockPart(0, 0), block);
            Level.SetGameState(LevelManager.GameState.Running);

            Manager.RunBlockOnce(block);
            OmniBlockLogRing.Entry entry = Assert.Single(block.Log.Entries);
            // The gate stops the run: the block's log holds one warning with the sealed message
            // and nothing else.
            Assert.Equal((OmniBlockLogRing.Level.Warn, OmniBlockGate.SealedMessage), (entry.Level, entry.Text));
            Assert.Empty(block.DataDict.DictValue);

            // A press on the block part, as the player clicks it (cell (0, 0) is at the screen's centre).
            Input.mousePosition = new Vector3(960f, 540f, 0f);
            Input.PressKey(KeyCode.Mouse0);
            HostRun.Frames(2);
            Input.ReleaseKey(KeyCode.Mouse0);
            HostRun.Frames(1);
            // The click adds no second log entry and leaves the manager's list empty; spawning a
            // block part is refused with the same sealed message.
            Assert.Single(block.Log.Entries);
            Assert.Empty(Manager.Blocks);
            Assert.Null(Manager.SpawnBlockPart(block, 3, 0, out string message));
            Assert.Equal(OmniBlockGate.SealedMessage, message);
        }
    }
}
