/*
 * Checks the part tuner's member discovery: which members a part gets, in what order, and with
 * what labels, steps and kinds. It also checks how Read and Write turn values to and from
 * invariant text by field type, and what TryParseNumber accepts.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;
using static Innovation.Tests.Editing.EditingWorld;

namespace Innovation.Tests.Editing
{
    public class PartMemberTunerTests
    {
        /// <summary>
        /// The paths of the members discovery finds for a part, in discovery order.
        /// </summary>
        private static List<string> Paths(BasePart part) => PartMemberTuner.Discover(part).ConvertAll(m => m.Path);

        /// <summary>
        /// Null when no member has that path.
        /// </summary>
        private static PartMemberTuner.Member Member(List<PartMemberTuner.Member> members, string path) => members.Find(m => m.Path == path);

        /// <summary>A member of a field of the part, as discovery makes one.</summary>
        private static PartMemberTuner.Member FieldMember(BasePart part, string field)
        {
            // Builds members that discovery leaves out, such as craftable and m_coordX, so Write
            // can be tried on bool and int fields.
            FieldInfo info = typeof(BasePart).GetField(field);
            return new PartMemberTuner.Member
            {
                Path = "BasePart:" + field, Target = part, Field = info, ValueType = info.FieldType,
                IsBool = info.FieldType == typeof(bool), IsInt = info.FieldType == typeof(int),
            };
        }

        [Fact]
        public void Discovery_puts_the_specials_first_and_leaves_out_noise_engine_members_and_members_of_other_parts()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            BasePart sticky = Place(BasePart.PartType.StickyWheel, 2, 0);
            BasePart offRoad = Place(BasePart.PartType.OffRoadWheel, 4, 0);

            List<string> paths = Paths(frame);
            // Frame shape and remote link come first and suction sits at index 9. The frame's four
            // own fields follow in name order, fourteen members in all.
            Assert.Equal(PartMemberTuner.FrameShapePath, paths[0]);
            Assert.Equal(PartMemberTuner.RemoteLinkPath, paths[1]);
            Assert.Equal(PartMemberTuner.SuctionPath, paths[9]);
            Assert.Equal(new[] { "Frame:m_jointConnectionDirection", "Frame:m_jointConnectionStrength", "Frame:m_jointConnectionType", "Frame:m_mass" },
                paths.GetRange(10, paths.Count - 10));

            List<string> stickyPaths = Paths(sticky);
            Assert.DoesNotContain(PartMemberTuner.FrameShapePath, stickyPaths);
            Assert.Contains("StickyWheel:m_stickiness", stickyPaths);
            // Members such as enabled, m_coordX, craftable and LayerIndex must not show up.
            Assert.DoesNotContain(stickyPaths, p => p.EndsWith(":enabled") || p.EndsWith(":m_coordX") || p.EndsWith(":craftable") || p.EndsWith(":LayerIndex"));

            // A size-locked wheel has a wheel size instead of the stretches; a linked part loses its offsets.
            List<string> wheelPaths = Paths(offRoad);
            Assert.Contains(PartMemberTuner.WheelScalePath, wheelPaths);
            Assert.DoesNotContain(PartMemberTuner.StretchXPath, wheelPaths);
            // Turning on the remote link drops the offset members from the next discovery.
            PartPhysicsOverride.Ensure(frame).SetMemberValue(frame, PartMemberTuner.RemoteLinkPath, "1");
            Assert.DoesNotContain(PartMemberTuner.OffsetXPath, Paths(frame));
        }

        [Fact]
        public void Labels_and_steps_follow_the_member_names()
        {
            HostRun.Boot();
            List<PartMemberTuner.Member> members = PartMemberTuner.Discover(Place(BasePart.PartType.StickyWheel, 0, 0));

            PartMemberTuner.Member mass = Member(members, "StickyWheel:m_mass");
            Assert.Equal("Mass", mass.Label);
            // Mass steps by 0.05, an enum such as the joint connection type by 1, and the rotation
            // by 15.
            Assert.Equal(0.05f, mass.Step);
            Assert.Equal(1f, Member(members, "StickyWheel:m_force").Step);
            Assert.Equal(1f, Member(members, "StickyWheel:m_jointConnectionType").Step);
            Assert.Equal(PartMemberTuner.Kind.Toggle, Member(members, PartMemberTuner.RemoteLinkPath).Kind);
            Assert.Equal(15f, Member(members, PartMemberTuner.RotationZPath).Step);
        }

        [Fact]
        public void Values_are_read_and_written_as_invariant_text_by_their_kind()
        {
            HostRun.Boot();
            BasePart part = Place(BasePart.PartType.WoodenFrame, 0, 0);
            List<PartMemberTuner.Member> members = PartMemberTuner.Discover(part);
            PartMemberTuner.Member mass = Member(members, "Frame:m_mass");
            PartMemberTuner.Member direction = Member(members, "Frame:m_jointConnectionDirection");
            PartMemberTuner.Member flag = FieldMember(part, "craftable");
            PartMemberTuner.Member cell = FieldMember(part, "m_coordX");

            Assert.True(PartMemberTuner.Write(mass, "0.1"));
            Assert.Equal("0.1", PartMemberTuner.Read(mass));
            // A too-large value and exponent notation are both refused, and a refused write keeps
            // the earlier 0.1.
            Assert.False(PartMemberTuner.Write(mass, "200000000"));
            Assert.False(PartMemberTuner.Write(mass, "1e3"));
            Assert.Equal(0.1f, part.m_mass);

            // Non-float fields take the number cut toward zero, so 2.9 gives enum value 2 (Left)
            // and −1.5 gives −1.
            Assert.True(PartMemberTuner.Write(direction, "2.9"));
            Assert.Equal(BasePart.JointConnectionDirection.Left, part.m_jointConnectionDirection);
            Assert.Equal("2", PartMemberTuner.Read(direction));
            Assert.True(PartMemberTuner.Write(cell, "-1.5"));
            Assert.Equal(-1, part.m_coordX);

            // For a bool, any non-zero number is true and reads back as 1, while −0 counts as
            // zero, giving false.
            Assert.True(PartMemberTuner.Write(flag, "0.5"));
            Assert.Equal("1", PartMemberTuner.Read(flag));
            Assert.True(PartMemberTuner.Write(flag, "-0"));
            Assert.False(part.craftable);

            PartMemberTuner.Member stretch = Member(members, PartMemberTuner.StretchXPath);
            // The stretch member refuses a plain Write and still reads 1, and empty text is
            // refused as well.
            Assert.False(PartMemberTuner.Write(stretch, "2"));
            Assert.Equal("1", PartMemberTuner.Read(stretch));
            Assert.False(PartMemberTuner.Write(mass, ""));
        }

        /// <summary>
        /// Only an optional leading minus, digits and one point pass, so a leading point is fine. A
        /// lone minus, a plus, a trailing minus, a second point or a value beyond float range all
        /// fail.
        /// </summary>
        [Theory]
        [InlineData(".5", true, 0.5f)]
        [InlineData("-0.25", true, -0.25f)]
        [InlineData("-", false, 0f)]
        [InlineData("+1", false, 0f)]
        [InlineData("1-", false, 0f)]
        [InlineData("1.2.3", false, 0f)]
        [InlineData("99999999999999999999999999999999999999999", false, 0f)]
        public void TryParseNumber_takes_only_plain_decimals(string text, bool ok, float value)
        {
            Assert.Equal(ok, PartMemberTuner.TryParseNumber(text, out float parsed));
            if (ok) Assert.Equal(value, parsed);
        }
    }
}
