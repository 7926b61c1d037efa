/*
 * Drives the gizmo of an open part menu with mouse drags and key presses, then reads the part's
 * physics override. The first test checks stretch, rotation, offset, key stretch and remote-link
 * picking, and that a key edit keeps the panel's scroll. The second checks how handle drags snap.
 */
using UnityEngine;
using Xunit;
using static Innovation.Tests.Editing.EditingWorld;

namespace Innovation.Tests.Editing
{
    public class GizmoTests
    {
        [Fact]
        public void With_the_menu_open_handles_stretch_the_arrow_turns_the_body_offsets_keys_stretch_and_taps_link()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            BasePart wheel = Place(BasePart.PartType.MotorWheel, 0, 3);
            OpenMenu(frame);
            PartPhysicsOverride o = PartPhysicsOverride.Find(frame);

            // The stretch handle starts at the half-cell edge (x 0.5 at stretch 1), so dragging it
            // to x 1 doubles the half-width, giving 2.
            Drag(Cell(0.5f, 0f), Cell(1f, 0f));
            Assert.Equal(2f, o.StretchX, 3);
            // The arrow sits past the stretched edge, and swinging it from the +x side to straight
            // above turns the body 90°.
            Drag(Cell(1.5f, 0f), Cell(0f, 1.5f));
            Assert.Equal(90f, o.RotationZ);
            Drag(Cell(0f, 0f), Cell(1f, 0f));
            Assert.Equal(0.35f, o.OffsetX, 3);
            // Ctrl+Up steps Stretch Y by 0.1, and the panel row shows the new value.
            Input.PressKey(KeyCode.LeftControl);
            Tap(KeyCode.UpArrow);
            Input.ReleaseKey(KeyCode.LeftControl);
            Assert.Equal(1.1f, o.StretchY, 3);
            Assert.Equal("1.1", Value("Stretch Y"));

            // Clicking the Remote Link box starts link picking. A tap on the wheel links it and a
            // second tap unlinks it, while the menu keeps the frame as its target.
            Click(Row("Remote Link") + "ValueBox");
            Hold(Cell(0f, 3f), 0);
            Assert.True(o.HasRemoteLink(wheel));
            Hold(Cell(0f, 3f), 0);
            Assert.False(o.HasRemoteLink(wheel));
            Assert.Same(frame, HintPartMenuUI.TargetPart);

            // A key edit refreshes the shown values where the panel was scrolled to.
            string Top() => GameObject.Find("/" + Menu + "/TunerList/TunerRow0/TunerRow0Label").GetComponent<TextMesh>().text;
            // After scrolling, a key edit must refresh the values without sending the list back to
            // its top row.
            string unscrolled = Top();
            ScrollDown();
            string top = Top();
            Assert.NotEqual(unscrolled, top);
            Input.PressKey(KeyCode.LeftControl);
            Tap(KeyCode.UpArrow);
            Input.ReleaseKey(KeyCode.LeftControl);
            Assert.Equal("1.2", Value("Stretch Y"));
            Assert.Equal(top, Top());
        }

        [Fact]
        public void Handle_drags_snap_to_halves_with_Shift_to_hundredths_with_Ctrl_else_to_twentieths_and_not_below_one()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            OpenMenu(frame);
            PartPhysicsOverride o = PartPhysicsOverride.Find(frame);

            // Each expected stretch is twice the pointer's cell x, then snapped. Shift takes 1.6
            // to 1.5, Ctrl keeps 1.76, a plain drag takes 1.86 to 1.85, and a drag past the centre
            // (−4) stops at 0.05. Each drag starts where the previous one left the handle.
            Input.PressKey(KeyCode.LeftShift);
            Drag(Cell(0.5f, 0f), Cell(0.8f, 0f));
            Input.ReleaseKey(KeyCode.LeftShift);
            Assert.Equal(1.5f, o.StretchX, 3);
            Input.PressKey(KeyCode.LeftControl);
            Drag(Cell(0.75f, 0f), Cell(0.88f, 0f));
            Input.ReleaseKey(KeyCode.LeftControl);
            Assert.Equal(1.76f, o.StretchX, 3);
            Drag(Cell(0.88f, 0f), Cell(0.93f, 0f));
            Assert.Equal(1.85f, o.StretchX, 3);
            Drag(Cell(0.93f, 0f), Cell(-2f, 0f));
            Assert.Equal(0.05f, o.StretchX, 3);
        }
    }
}
