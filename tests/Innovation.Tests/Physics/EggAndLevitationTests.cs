/*
 * Tests the special eggs and levitation on a running contraption: a physics egg that pulls nearby
 * bodies, joint strengthening between fast physics eggs, a massless egg, the two no-collision
 * eggs, and a balloon's lift alone and inside a box frame. Each test boots, places build parts
 * with PhysicsWorld.Place, starts the run with Play and steps frames; the checks use the parts
 * Play returns, in the order they were passed.
 */
using UnityEngine;
using Xunit;
using static Innovation.Tests.Physics.PhysicsWorld;

namespace Innovation.Tests.Physics
{
    public class EggAndLevitationTests
    {
        private static void Tap(BasePart part)
        {
            // The part's world position is projected to the screen, the left button is tapped
            // there, and two frames run so the tap is handled.
            Input.mousePosition = Camera.main.WorldToScreenPoint(part.transform.position);
            Input.TapKey(KeyCode.Mouse0);
            HostRun.Frames(2);
        }

        [Fact]
        public void The_physics_egg_pulls_nearby_bodies_while_on_and_a_tap_toggles_it()
        {
            HostRun.Boot();
            // The special eggs depend on this setting, so the tests that use their toggles set it
            // right after booting.
            INSettings.SetValue(INFeature.SpecialEggs, "true");
            BasePart egg = Place(BasePart.PartType.Egg, 0, 0, (int)EggManager.EggType.Physics);
            BasePart near = Place(BasePart.PartType.WoodenFrame, 5, 0);
            BasePart far = Place(BasePart.PartType.WoodenFrame, 7, 0);
            BasePart[] running = Play(egg, near, far);
            // The far frame is moved to x 400, beyond the pull range, while the near one stays 5
            // cells from the egg.
            running[2].transform.position = new Vector3(400f, 0f, 0f);

            HostRun.Frames(6);
            // The physics egg starts off, and the near frame feels no pull.
            Assert.False(running[0].IsEnabled());
            Assert.Equal(0f, running[1].rigidbody.velocity.x);

            Tap(running[0]);
            Assert.True(running[0].IsEnabled());
            HostRun.Frames(6);
            // Switched on, the egg at x 0 pulls the frame at x 5 toward it, so that frame's x
            // velocity turns negative.
            Assert.True(running[1].rigidbody.velocity.x < -0.01f);
            // Past the envelope's outer edge (300) nothing is pulled.
            Assert.Equal(0f, running[2].rigidbody.velocity.x);

            Tap(running[0]);
            Assert.False(running[0].IsEnabled());
        }

        [Fact]
        public void Joined_physics_eggs_strengthen_their_joint_at_high_speed_and_give_it_back_after()
        {
            HostRun.Boot();
            BasePart[] eggs = Play(Place(BasePart.PartType.Egg, 0, 0, (int)EggManager.EggType.Physics), Place(BasePart.PartType.Egg, 1, 0, (int)EggManager.EggType.Physics));
            Joint joint = eggs[0].contraption.JointMap.Find(j => j.partA == eggs[1] || j.partB == eggs[1]).joint;
            const float stock = 1000f;
            // A known break force lets the 25-fold boost and its undo be checked exactly.
            joint.breakForce = stock;
            foreach (BasePart egg in eggs) egg.rigidbody.velocity = new Vector3(200f, 0f, 0f);
            HostRun.Frames(3);
            // At 200 units a second both eggs count as fast, and the joint's break force becomes
            // 25 times the stock value.
            Assert.Equal(stock * 25f, joint.breakForce);
            foreach (BasePart egg in eggs) egg.rigidbody.velocity = Vector3.zero;
            HostRun.Frames(3);
            // Once both eggs stop, the joint gets its stock force back.
            Assert.Equal(stock, joint.breakForce);
            // One fast egg is enough; the slow one leaves the joint to it.
            eggs[0].rigidbody.velocity = new Vector3(200f, 0f, 0f);
            HostRun.Frames(3);
            Assert.Equal(stock * 25f, joint.breakForce);
        }

        [Fact]
        public void The_massless_egg_lightens_its_component_and_turns_its_gravity_off_until_tapped()
        {
            HostRun.Boot();
            INSettings.SetValue(INFeature.SpecialEggs, "true");
            BasePart egg = Place(BasePart.PartType.Egg, 0, 0, (int)EggManager.EggType.AllMassless);
            BasePart joined = Place(BasePart.PartType.WoodenFrame, 1, 0);
            BasePart apart = Place(BasePart.PartType.WoodenFrame, 5, 0);
            BasePart[] running = Play(egg, joined, apart);
            HostRun.Frames(2);

            // This egg starts on: its joined frame has mass 0.2 and no gravity, while the frame at
            // cell 5, in another component, keeps its gravity.
            Assert.True(running[0].IsEnabled());
            Assert.False(running[1].rigidbody.useGravity);
            Assert.Equal(0.2f, running[1].rigidbody.mass);
            Assert.True(running[2].rigidbody.useGravity);

            Tap(running[0]);
            // The tap turns the egg off and gives the joined frame its mass of 1 and its gravity
            // back.
            Assert.True(running[1].rigidbody.useGravity);
            Assert.Equal(1f, running[1].rigidbody.mass);
        }

        [Fact]
        public void The_no_collision_eggs_turn_colliders_off()
        {
            HostRun.Boot();
            INSettings.SetValue(INFeature.SpecialEggs, "true");
            BasePart egg = Place(BasePart.PartType.Egg, 0, 0, (int)EggManager.EggType.NoCollision);
            BasePart joined = Place(BasePart.PartType.WoodenFrame, 0, 1);
            // The second egg ignores collisions except with connected parts; the frame at (9, 4)
            // is near it but not joined, and its collider goes off as well.
            BasePart near = Place(BasePart.PartType.Egg, 9, 9, (int)EggManager.EggType.NoCollisionExceptConnected);
            BasePart nearby = Place(BasePart.PartType.WoodenFrame, 9, 4);
            BasePart[] running = Play(egg, joined, near, nearby);
            HostRun.Frames(2);

            Assert.False(ColliderOf(running[1]).enabled);
            Assert.False(ColliderOf(running[3]).enabled);

            // Turning the first egg off brings its joined frame's collider back.
            Tap(running[0]);
            Assert.True(ColliderOf(running[1]).enabled);
        }

        [Fact]
        public void Levitation_pushes_its_part_up_each_step_harder_when_enclosed()
        {
            HostRun.Boot();
            BasePart free = Place(BasePart.PartType.Balloon, 0, 0);
            Place(BasePart.PartType.BoxFrame, 4, 0);
            BasePart enclosed = Place(BasePart.PartType.Balloon, 4, 0);
            // Placing the balloon on the box frame's cell encloses it in that frame.
            Assert.NotNull(enclosed.enclosedInto);
            BasePart[] running = Play(free, enclosed);

            HostRun.Frames(30);
            float freeRise = running[0].rigidbody.velocity.y;
            Assert.True(freeRise > 0f);
            // Both balloons rise after 30 frames, the enclosed one faster.
            Assert.True(running[1].rigidbody.velocity.y > freeRise);
        }
    }
}
