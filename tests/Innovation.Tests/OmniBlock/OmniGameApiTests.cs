/*
 * Tests the game API that block scripts see as the global game: reading the parts of a running
 * contraption, and refusing writes to parts and to gravity while the permission is only Read.
 */
using System.Collections.Generic;
using Innovation.OmniBlock;
using Xunit;
using static Innovation.Tests.OmniBlock.OmniWorld;

namespace Innovation.Tests.OmniBlock
{
    public class OmniGameApiTests
    {
        /// <summary>Runs a script with the manager's game API as its global `game`, as a block's interpreter has it.</summary>
        private static List<string> RunScript(string code)
        {
            var output = new List<string>();
            var interpreter = new PyInterpreter { OnPrint = output.Add };
            interpreter.Globals.SetLocal("game", PyValue.NewProxy(new OmniGameApi(Manager)));
            interpreter.Run(code);
            return output;
        }

        [Fact]
        public void Scripts_read_the_running_parts_and_a_read_only_block_cannot_change_them()
        {
            Boot();
            Level.ConstructionUI.PlacePart(BasePart.PartType.WoodenFrame, 0, 0);
            Level.ConstructionUI.PlacePart(BasePart.PartType.MotorWheel, 1, 0);
            Level.SetGameState(LevelManager.GameState.Running);
            // Six running frames let the wheel start falling, which the script checks through its
            // negative vertical velocity.
            HostRun.Frames(6);
            BasePart wheel = Level.ContraptionRunning.Parts[1];

            List<string> output = RunScript(@"
ps = game.parts()
w = game.part(ps[1].id)
print(len(ps), w.type, w.x, w.mass, w.pos.x, w.vel.y < 0, len(game.find('Frame')))
print(game.part(-1))
");
            // The second part is the wheel at cell x 1 with mass 1; find('Frame') matches only the
            // wooden frame, and an unknown id gives None.
            Assert.Equal(new[] { "2 MotorWheel 1 1.0 1.0 True 1", "None" }, output);

            // Outside a block's run the permission is Read: writes are refused.
            PyError refused = Assert.Throws<PyError>(() => RunScript("game.parts()[1].mass = 5"));
            Assert.Contains("权限不足", refused.Message);
            refused = Assert.Throws<PyError>(() => RunScript("game.parts()[1].set_vel(game.vec(1, 0, 0))"));
            Assert.Contains("权限不足", refused.Message);
            // Setting gravity is refused with a message of its own, apart from the one for part
            // writes.
            refused = Assert.Throws<PyError>(() => RunScript("game.gravity = game.vec(0, 0, 0)"));
            Assert.Contains("世界", refused.Message);
            // None of the refused writes reached the wheel's body.
            Assert.Equal(1f, wheel.rigidbody.mass);
        }
    }
}
