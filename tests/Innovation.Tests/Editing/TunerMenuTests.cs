/*
 * Drives the part tuner menu as a player would: a long press opens it. Row buttons, typed text,
 * Return, Escape, the toggle, reset, close and a blank click are then checked against the
 * override, the part's fields and the shown row text.
 */
using System.IO;
using UnityEngine;
using Xunit;
using static Innovation.Tests.Editing.EditingWorld;

namespace Innovation.Tests.Editing
{
    public class TunerMenuTests
    {
        /// <summary>Two drags up on the panel (three rows each): the list shows its last eight rows.</summary>
        private static void ScrollToEnd()
        {
            // The frame has fourteen rows with eight shown, so two scrolls of three reach the last
            // eight (rows 6 to 13).
            ScrollDown();
            ScrollDown();
        }

        [Fact]
        public void A_long_press_opens_the_menu_whose_rows_step_take_typed_values_toggle_reset_and_close()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);

            OpenMenu(frame);
            Assert.Same(frame, HintPartMenuUI.TargetPart);
            Assert.Equal("WoodenFrame", GameObject.Find("/" + Menu + "/Title").GetComponent<TextMesh>().text);
            Assert.Equal("1", Value("Stretch X"));
            PartPhysicsOverride o = PartPhysicsOverride.Find(frame);

            Click(Row("Stretch X") + "Up");
            Assert.Equal(1.1f, o.StretchX, 3);
            Assert.Equal("1.1", Value("Stretch X"));
            // Typed text is committed on Return, and the row shows the new value.
            Type("Offset Y", "0.25");
            Tap(KeyCode.Return);
            Assert.Equal(0.25f, o.OffsetY, 3);
            Assert.Equal("0.25", Value("Offset Y"));
            // Clicking a toggle row's box flips it instead of starting text entry.
            Click(Row("Remote Link") + "ValueBox");
            Assert.True(o.RemoteLinkEnabled);
            ScrollToEnd();
            Type("Mass", "2.5");
            Tap(KeyCode.Return);
            Assert.Equal(2.5f, frame.m_mass);

            // Reset puts the override and the part's own fields back to their defaults and
            // refreshes the rows.
            Click(Menu + "/ResetButton");
            Assert.Equal(1f, o.StretchX);
            Assert.Equal(0f, o.OffsetY);
            Assert.Equal(1f, frame.m_mass);
            Assert.Equal("1", Value("Mass"));

            Click(Menu + "/CloseButton");
            Assert.False(HintPartMenuUI.IsOpen);
            Assert.Null(HintPartMenuUI.TargetPart);
        }

        [Fact]
        public void Text_that_is_no_number_is_refused_Esc_puts_the_value_back_and_a_blank_click_saves()
        {
            string dir = HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            OpenMenu(frame);
            PartPhysicsOverride o = PartPhysicsOverride.Find(frame);

            // Text that isn't a number is refused on Return, keeping 0.
            Type("Offset X", "x-");
            Tap(KeyCode.Return);
            Assert.Equal(0f, o.OffsetX);
            Assert.Equal("0", Value("Offset X"));

            // Typed values apply at once, and Escape ends typing and restores the earlier value.
            Type("Stretch Y", "3");
            Assert.Equal(3f, o.StretchY);
            Assert.True(HintPartMenuUI.IsTyping);
            Tap(KeyCode.Escape);
            Assert.False(HintPartMenuUI.IsTyping);
            Assert.Equal(1f, o.StretchY);
            Assert.Equal("1", Value("Stretch Y"));

            // The backspace removes the 5, leaving 2.
            Type("Stretch X", "25\b");
            Tap(KeyCode.Return);
            Assert.Equal(2f, o.StretchX);

            string save = Path.Combine(dir, "contraptions", "Sandbox");
            Assert.False(File.Exists(save));
            // A click 200 px left of the reset button, on a blank spot, saves the sandbox
            // contraption while the menu stays open.
            Hold(Hud(Menu + "/ResetButton") + new Vector3(-200f, 0f, 0f), 0);
            Assert.True(File.Exists(save));
            Assert.True(HintPartMenuUI.IsOpen);
        }

        [Fact]
        public void Steps_are_rounded_to_thousandths_and_long_labels_are_cut()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            OpenMenu(frame);
            ScrollToEnd();

            Type("Mass", "0.3333");
            Tap(KeyCode.Return);
            Click(Row("Mass") + "Up");

            // 0.3333 plus the 0.05 step is 0.3833, rounded to 0.383. The direction label is cut to
            // fifteen characters and an ellipsis.
            Assert.Equal(0.383f, frame.m_mass);
            Assert.Equal("0", Value("Connect Directi…"));
        }
    }
}
