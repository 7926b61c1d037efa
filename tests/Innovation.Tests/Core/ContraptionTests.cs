/*
 * Tests two contraption lookups: finding a part again from its rigidbody after parts are added,
 * and finding a component by interface on the contraption made current through ContraptionScope.
 * The first test runs a scripted host session, and the second only boots the host.
 */
using Innovation.Net;
using Innovation.Net.Unity;
using UnityEngine;
using Xunit;

namespace Innovation.Tests.Core
{
    public interface ITestCapability { }

    /// <summary>
    /// A component that carries the marker interface, so the scope lookup has something to find by
    /// interface rather than by class.
    /// </summary>
    public class TestModule : INBehaviour, ITestCapability { }

    public class ContraptionTests
    {
        [Fact]
        public void Part_lookup_finds_the_part_of_a_rigidbody_again_after_the_structure_changes()
        {
            // The script places two wooden frames, enters play so a running contraption exists,
            // then quits, in a new data directory from HostRun.NewDataDir.
            HostRun.Run("place WoodenFrame 0 0\nplace WoodenFrame 1 0\nplay\nquit\n", out _, "--data", HostRun.NewDataDir());
            Contraption running = WPFMonoBehaviour.levelManager.ContraptionRunning;
            BasePart first = running.Parts[0];

            INPartLookup.EnsureFresh(running);
            Assert.Same(first, INPartLookup.Get(first.rigidbody));

            // The clone gets another X coordinate before AddPart. The asserts expect the lookup to
            // miss it until EnsureFresh runs again.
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
            // The contraption is current only inside the using block. After disposal the lookup
            // returns null again.
            using (ContraptionScope<Contraption>.Enter(contraption))
            {
                Assert.Same(module, ContraptionScopeUnity.FindOnCurrent<ITestCapability>());
            }
            Assert.Null(ContraptionScopeUnity.FindOnCurrent<ITestCapability>());
        }
    }
}
