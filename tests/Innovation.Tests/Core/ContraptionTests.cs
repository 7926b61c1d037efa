using Innovation.Net;
using Innovation.Net.Unity;
using UnityEngine;
using Xunit;

namespace Innovation.Tests.Core
{
    public interface ITestCapability { }

    public class TestModule : INBehaviour, ITestCapability { }

    public class ContraptionTests
    {
        [Fact]
        public void Building_places_parts_shows_them_and_runs_a_copy_until_back_to_building()
        {
            int rc = HostRun.Run("place WoodenFrame 0 0\nplace MotorWheel 1 0\nplace Rocket 0 0 2\nplace WoodenFrame 0 0\ntree Contraption\nplay\nframes 3\nbuild\nquit\n",
                out string output, "--data", HostRun.NewDataDir());

            Assert.Equal(0, rc);
            Assert.Contains("placed Rocket at (0, 0) layer 2", output);
            Assert.Contains("cannot place WoodenFrame at (0, 0)", output);
            Assert.Contains("  Part_MotorWheel [MeshFilter, MeshRenderer, SphereCollider, MotorWheel] mesh 8 vertices cell (1, 0) layer 1 at (1.00, 0.00, 0.00) turned 0", output);
            Assert.Contains("running: 3 parts", output);
            Assert.Contains("building: 3 parts", output);
            Assert.Null(GameObject.Find("ContraptionRunning"));
        }

        [Fact]
        public void Part_lookup_finds_the_part_of_a_rigidbody_again_after_the_structure_changes()
        {
            HostRun.Run("place WoodenFrame 0 0\nplace WoodenFrame 1 0\nplay\nquit\n", out _, "--data", HostRun.NewDataDir());
            Contraption running = WPFMonoBehaviour.levelManager.ContraptionRunning;
            BasePart first = running.Parts[0];

            INPartLookup.EnsureFresh(running);
            Assert.Same(first, INPartLookup.Get(first.rigidbody));

            BasePart added = Object.Instantiate(first, running.transform);
            added.m_coordX = 5;
            running.AddPart(added);
            Assert.Null(INPartLookup.Get(added.rigidbody));
            INPartLookup.EnsureFresh(running);
            Assert.Same(added, INPartLookup.Get(added.rigidbody));
        }

        [Fact]
        public void Scope_finds_a_capability_on_the_current_contraption()
        {
            HostRun.Boot();
            Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
            Assert.Null(ContraptionScopeUnity.FindOnCurrent<ITestCapability>());

            TestModule module = contraption.gameObject.AddComponent<TestModule>();
            using (ContraptionScope<Contraption>.Enter(contraption))
            {
                Assert.Same(module, ContraptionScopeUnity.FindOnCurrent<ITestCapability>());
            }
            Assert.Null(ContraptionScopeUnity.FindOnCurrent<ITestCapability>());
        }
    }
}
