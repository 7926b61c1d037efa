/*
 * Tests PartPhysicsOverride, the per-part set of overrides kept as a member string: member values
 * for mass, power and suction, transform and shape overrides, the collision ignores a stretched
 * shape causes, remote links, save and load, the encoding rules and the remote-link limits. The
 * checks show setters changing the build part at once, Play passing the values on to the running
 * body, and ResetAll putting stock values back.
 */
using UnityEngine;
using Xunit;
using static Innovation.Tests.Physics.PhysicsWorld;

namespace Innovation.Tests.Physics
{
    public class PartPhysicsOverrideTests
    {
        [Fact]
        public void Overrides_reach_the_part_its_body_wheels_and_magnet_and_reset_restores_them()
        {
            HostRun.Boot();
            var wheel = (MotorWheel)Place(BasePart.PartType.MotorWheel, 0, 0);
            var sticky = (StickyWheel)Place(BasePart.PartType.StickyWheel, 2, 0);
            var magnet = (SuperMagnet)Place(BasePart.PartType.SuperMagnet, 4, 0);
            PartPhysicsOverride o = PartPhysicsOverride.Ensure(wheel);

            // A member path names a type and field; this one sets the wheel's m_mass to 3.
            Assert.True(o.SetMemberValue(wheel, "MotorWheel:m_mass", "3"));
            // The power path is a factor: 2 doubles the wheel's force from 10 to 20.
            Assert.True(o.SetMemberValue(wheel, PartMemberTuner.PowerPath, "2"));
            o.SetGravity(wheel, false);
            o.Apply(wheel);
            Assert.True(PartPhysicsOverride.Ensure(sticky).SetMemberValue(sticky, PartMemberTuner.SuctionPath, "3"));
            // On the sticky wheel the suction path sets the stickiness; on the magnet it changes
            // the radius and top speed checked below.
            Assert.True(PartPhysicsOverride.Ensure(magnet).SetMemberValue(magnet, PartMemberTuner.SuctionPath, "2"));

            Assert.Equal(3f, wheel.m_mass);
            Assert.Equal(20f, wheel.m_force);
            Assert.Equal(3f, sticky.m_stickiness);
            Assert.Equal(6f, magnet.m_radius);
            Assert.Equal(20f, magnet.m_speedMax);

            Rigidbody body = Play(wheel)[0].rigidbody;
            Assert.Equal(3f, body.mass);
            // The running body takes the overridden mass of 3 and has gravity switched off.
            Assert.False(body.useGravity);

            // The reset is done in the build state; it brings back mass 1 and force 10 and leaves
            // no override set.
            Level.SetGameState(LevelManager.GameState.Building);
            o.ResetAll(wheel);
            Assert.Equal(1f, wheel.m_mass);
            Assert.Equal(10f, wheel.m_force);
            Assert.False(o.HasAny);
        }

        [Fact]
        public void Transform_overrides_move_turn_layer_and_stretch_the_part()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 3, 2);
            BasePart wheel = Place(BasePart.PartType.MotorWheel, 0, 0);
            PartPhysicsOverride o = PartPhysicsOverride.Ensure(frame);
            Vector3 before = frame.transform.localPosition;

            o.SetMemberValue(frame, PartMemberTuner.OffsetXPath, "0.5");
            o.SetMemberValue(frame, PartMemberTuner.RotationZPath, "30");
            o.SetMemberValue(frame, PartMemberTuner.LayerPath, "2");
            o.SetMemberValue(frame, PartMemberTuner.StretchXPath, "2");

            // The offset adds to the cell position: x 3 plus 0.5 gives 3.5.
            Assert.Equal(3.5f, frame.transform.localPosition.x, 3);
            Assert.Equal(30f, frame.transform.localEulerAngles.z, 2);
            // Layer 2 lowers the part's local z by more than 0.015.
            Assert.True(frame.transform.localPosition.z < before.z - 0.015f);
            Assert.Equal(2f, frame.transform.localScale.x, 3);
            // Stretching changes the collision shape, which the override flags.
            Assert.True(o.HasCollisionShapeOverride);

            PartPhysicsOverride wheelOverride = PartPhysicsOverride.Ensure(wheel);
            wheelOverride.SetMemberValue(wheel, PartMemberTuner.StretchYPath, "1.5");
            // A wheel stretched along one axis no longer uses its sphere collider; a convex mesh
            // collider shaped as an ellipse takes over.
            Assert.False(wheel.GetComponent<SphereCollider>().enabled);
            MeshCollider ellipse = wheel.GetComponent<MeshCollider>();
            Assert.True(ellipse.enabled && ellipse.convex && ellipse.sharedMesh != null);
            wheelOverride.SetMemberValue(wheel, PartMemberTuner.StretchYPath, "1");
            // At a stretch of 1 the sphere collider is back and the mesh one is off.
            Assert.True(wheel.GetComponent<SphereCollider>().enabled);
            Assert.False(ellipse.enabled);
        }

        [Fact]
        public void A_shape_override_ignores_the_overlapped_colliders_of_its_component_and_restores_them()
        {
            HostRun.Boot();
            BasePart stretched = Place(BasePart.PartType.WoodenFrame, 0, 0);
            BasePart neighbour = Place(BasePart.PartType.WoodenFrame, 1, 0);
            BasePart far = Place(BasePart.PartType.WoodenFrame, 5, 0);
            PartPhysicsOverride o = PartPhysicsOverride.Ensure(stretched);

            o.SetMemberValue(stretched, PartMemberTuner.StretchXPath, "2.5");
            HostRun.Frames(1);
            // After one frame the frame at cell 0, stretched to 2.5 cells, overlaps its neighbour
            // at cell 1, and the two stop colliding.
            Assert.True(Ignored(stretched, neighbour));
            // Same layer, not overlapping: layer self-collision keeps them colliding.
            Assert.False(Ignored(stretched, far));

            INSettings.SetValue(INFeature.LayerSelfCollision, "false");
            o.RefreshCollisionIgnores();
            // With layer self-collision off, refreshing the ignores takes in the same-layer frame
            // at cell 5 as well.
            Assert.True(Ignored(stretched, far));

            o.SetMemberValue(stretched, PartMemberTuner.StretchXPath, "1");
            // Undoing the stretch drops both ignores the override had made.
            Assert.False(Ignored(stretched, neighbour));
            Assert.False(Ignored(stretched, far));
        }

        [Fact]
        public void Remote_mode_frees_the_cell_and_links_follow_parts_that_move()
        {
            HostRun.Boot();
            BasePart owner = Place(BasePart.PartType.WoodenFrame, 0, 0);
            BasePart target = Place(BasePart.PartType.WoodenFrame, 3, 0);
            PartPhysicsOverride o = PartPhysicsOverride.Ensure(owner);

            Assert.True(o.SetMemberValue(owner, PartMemberTuner.RemoteLinkPath, "1"));
            // Remote mode takes the part out of the part map, so its cell (0, 0) on layer 1 is
            // free.
            Assert.Null(owner.contraption.FindPartAt(0, 0, 1));
            Assert.True(o.AddRemoteLink(target));
            // Linking the same target twice is refused.
            Assert.False(o.AddRemoteLink(target));
            // Linked cells are written as x:y:layer.
            Assert.Contains("@remoteLink=1;@remoteCells=3:0:1", o.EncodeMembers());

            // A move clears the old map cell and changes the coordinate, then NotifyPartMoved gets
            // the old cell so links pointing there follow the part to x 6.
            target.contraption.SetPartMap(3, 0, 0, 1, null);
            target.m_coordX = 6;
            PartPhysicsOverride.NotifyPartMoved(3, 0, 1, target);
            Assert.Contains("@remoteCells=6:0:1", o.EncodeMembers());

            var copy = PartPhysicsOverride.Ensure(Place(BasePart.PartType.WoodenFrame, 8, 8));
            copy.DecodeMembers(o.EncodeMembers());
            // A decoded override holds only cells; ResolveRemoteLinks finds the parts at those
            // cells in the contraption and returns how many it found.
            Assert.Equal(1, copy.ResolveRemoteLinks(owner.contraption));
            Assert.Same(target, copy.GetRemoteLink(0));

            // A link added to a freshly loaded part keeps the saved ones.
            var loaded = PartPhysicsOverride.Ensure(Place(BasePart.PartType.WoodenFrame, 9, 9));
            loaded.DecodeMembers(o.EncodeMembers());
            Assert.True(loaded.AddRemoteLink(owner));
            // The saved cell and the new link are joined by '|'.
            Assert.Contains("@remoteCells=6:0:1|0:0:1", loaded.EncodeMembers());
        }

        [Fact]
        public void Overrides_come_back_after_save_and_load()
        {
            string data = HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 2, 1);
            Place(BasePart.PartType.Rocket, 2, 1);
            BasePart upper = Place(BasePart.PartType.WoodenFrame, 4, 4, 0);
            // The rocket is placed after switching the active layer to 2, so the load must keep it
            // on that layer.
            upper.contraption.ActiveLayer = 2;
            BasePart rocket = Place(BasePart.PartType.Rocket, 4, 4);
            // The command bar's 旋转 90° turns it before it has an override; its own turn stacks on that.
            Innovation.BP.RotateParts(new System.Collections.Generic.List<Innovation.IBasePart> { frame }, 1);
            PartPhysicsOverride o = PartPhysicsOverride.Ensure(frame);
            o.SetMemberValue(frame, PartMemberTuner.RotationZPath, "30");
            // One rotate step turns the frame by 90°, and the override's 30° adds to it: 120°.
            Assert.Equal(120f, frame.transform.localEulerAngles.z, 3);
            o.SetMemberValue(frame, "Frame:m_mass", "4");
            o.SetMemberValue(frame, PartMemberTuner.OffsetYPath, "0.25");
            o.SetGravity(frame, false);
            PartPhysicsOverride.Ensure(rocket).SetMemberValue(rocket, PartMemberTuner.PowerPath, "1.5");
            INContraption.SaveContraption();

            // A new boot on the same folder is a fresh session, so the load can only bring back
            // what was saved.
            HostRun.Boot(data);
            Assert.True(Level.LoadContraption());
            Contraption loaded = Level.ContraptionProto;
            // The frame was placed on layer 1, so it is looked up there.
            BasePart frameBack = loaded.FindPartAt(2, 1, 1);
            PartPhysicsOverride back = PartPhysicsOverride.Find(frameBack);
            Assert.Equal(4f, frameBack.m_mass);
            // Gravity override 0 means gravity off.
            Assert.Equal(0, back.GravityOverride);
            // The cell y of 1 plus the 0.25 offset gives 1.25.
            Assert.Equal(1.25f, frameBack.transform.localPosition.y, 3);
            Assert.Equal(120f, frameBack.transform.localEulerAngles.z, 3);
            var rocketBack = (Rocket)loaded.FindPartAt(4, 4, 2);
            Assert.Equal(2, rocketBack.LayerIndex);
            // The power factor of 1.5 brings the rocket's force to 30.
            Assert.Equal(30f, rocketBack.m_force, 3);
            // The 120° turn also holds on the running copy.
            Assert.Equal(120f, Play(frameBack)[0].transform.localEulerAngles.z, 3);
        }

        [Fact]
        public void The_member_string_encodes_non_defaults_and_decoding_skips_bad_entries()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            PartPhysicsOverride o = PartPhysicsOverride.Ensure(frame);
            // With nothing set, the member string is empty.
            Assert.Equal(string.Empty, o.EncodeMembers());

            o.DecodeMembers("@offX=0.123456;=1;@offY=;@layer=99;Frame:m_mass=2;junk");
            // Decoding drops the empty key, the empty value and the entry without '='; 0.123456 is
            // written as 0.12346, and layer 99 is clamped to 50.
            Assert.Equal("@offX=0.12346;@layer=50;Frame:m_mass=2", o.EncodeMembers());

            // Tri-state gravity and drag: -1 unset, 0 off, anything else on.
            PartPhysicsOverride bound = PartPhysicsOverride.Bind(frame, -1f, 5, 0, -1f, -1f, -1f);
            // A gravity of 5 counts as on (1), and a drag of 0 as off.
            Assert.Equal(1, bound.GravityOverride);
            Assert.Equal(0, bound.DragOverride);
            PartPhysicsOverride.Bind(frame, -1f, 0, 7, -1f, -1f, -1f);
            Rigidbody body = Play(frame)[0].rigidbody;
            // Gravity 0 and drag 7 give a body without gravity and with the default drag.
            Assert.False(body.useGravity);
            Assert.Equal(PartPhysicsOverride.DefaultDrag, body.drag);
            Level.SetGameState(LevelManager.GameState.Building);
            // With every value unset, Bind creates no override and returns null.
            Assert.Null(PartPhysicsOverride.Bind(Place(BasePart.PartType.WoodenFrame, 1, 1), -1f, -1, -1, -1f, -1f, -1f));
        }

        [Fact]
        public void Remote_link_limits_follow_the_joint_direction()
        {
            HostRun.Boot();
            BasePart part = Place(BasePart.PartType.WoodenFrame, 0, 0);
            // A frame allows 4 links by default; up-and-down allows 2, a single direction 1, and
            // no joint connection type none.
            Assert.Equal(4, PartPhysicsOverride.GetRemoteLinkMax(part));
            part.m_jointConnectionDirection = BasePart.JointConnectionDirection.UpAndDown;
            Assert.Equal(2, PartPhysicsOverride.GetRemoteLinkMax(part));
            part.m_jointConnectionDirection = BasePart.JointConnectionDirection.Left;
            Assert.Equal(1, PartPhysicsOverride.GetRemoteLinkMax(part));
            part.m_jointConnectionType = BasePart.JointConnectionType.None;
            Assert.Equal(0, PartPhysicsOverride.GetRemoteLinkMax(part));
        }
    }
}
