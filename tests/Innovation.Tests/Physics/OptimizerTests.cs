/*
 * Tests ContraptionPhysicsOptimizer and ContraptionScalePerf on a running contraption: which part
 * pairs stop colliding while running, how lost pairs collide again once a component splits, and
 * how a vehicle with enough parts lowers the physics time step and solver iterations until the
 * build state returns.
 */
using UnityEngine;
using Xunit;
using static Innovation.Tests.Physics.PhysicsWorld;

namespace Innovation.Tests.Physics
{
    public class OptimizerTests
    {
        [Fact]
        public void While_running_joined_and_near_parts_of_a_component_ignore_each_other_and_lost_pairs_come_back()
        {
            HostRun.Boot();
            // With layer self-collision on, parts of one layer keep colliding; here it is off.
            INSettings.SetValue(INFeature.LayerSelfCollision, "false");
            BasePart a = Place(BasePart.PartType.WoodenFrame, 0, 0);
            BasePart b = Place(BasePart.PartType.WoodenFrame, 1, 0);
            BasePart c = Place(BasePart.PartType.MotorWheel, 1, 1);
            BasePart d = Place(BasePart.PartType.WoodenFrame, 2, 0);
            BasePart e = Place(BasePart.PartType.WoodenFrame, 3, 0);
            BasePart alone = Place(BasePart.PartType.WoodenFrame, 8, 8);
            // a, b, d and e form a row along y 0 with the wheel c above b; alone sits apart at (8,
            // 8).
            BasePart[] r = Play(a, b, c, d, e, alone);
            HostRun.Frames(2);

            Assert.NotNull(r[0].contraption.GetComponent<ContraptionPhysicsOptimizer>());
            Assert.True(Ignored(r[0], r[1]));   // joint-connected
            Assert.True(Ignored(r[0], r[3]));   // two cells apart in one component
            Assert.False(Ignored(r[0], r[4]));  // three cells apart
            Assert.False(Ignored(r[0], r[5]));  // another component

            Contraption running = r[0].contraption;
            foreach (Contraption.JointConnection j in running.JointMap.ToArray())
                if (j.partA == r[0] || j.partB == r[0] || j.partA == r[2] || j.partB == r[2]) Object.DestroyImmediate(j.joint);
            running.RefreshConnectedComponents();
            // The check runs after 130 frames, so the lost ignores need not be restored on the
            // very next step.
            HostRun.Frames(130);
            // The near pair was ignored for sharing a component; split apart, it collides again.
            Assert.False(Ignored(r[0], r[3]));
            // So does a pair that was joined.
            Assert.False(Ignored(r[1], r[2]));
        }

        [Fact]
        public void Large_vehicles_lower_the_time_step_and_solver_iterations_until_the_optimiser_goes()
        {
            int threshold = ContraptionScalePerf.EngagePartThreshold;
            try
            {
                HostRun.Boot();
                // With the threshold at 3, three frames count as a large vehicle; the finally
                // block puts the static back because the tests share one process.
                ContraptionScalePerf.EngagePartThreshold = 3;
                BasePart[] r = Play(Place(BasePart.PartType.WoodenFrame, 0, 0), Place(BasePart.PartType.WoodenFrame, 1, 0), Place(BasePart.PartType.WoodenFrame, 2, 0));
                HostRun.Frames(2);

                Assert.True(ContraptionScalePerf.IsEngaged);
                Assert.Equal(ContraptionScalePerf.EngagedTimeStep, Time.fixedDeltaTime);
                Assert.Equal(ContraptionScalePerf.EngagedTimeStep, INPhysicsManager.Instance.TimeStep);
                // Each body's solver iterations drop to 2 while the scaling is engaged.
                Assert.Equal(2, r[0].rigidbody.solverIterations);

                Level.SetGameState(LevelManager.GameState.Building);
                Assert.False(ContraptionScalePerf.IsEngaged);
                // Back in the build state the scaling lets go, and the time step returns to 0.02.
                Assert.Equal(0.02f, Time.fixedDeltaTime);
            }
            finally
            {
                ContraptionScalePerf.EngagePartThreshold = threshold;
            }
        }
    }
}
