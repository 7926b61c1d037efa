/*
 * Opens the hint button's popup and checks what it allows while open. Grid drags select and move
 * parts, and its slot buttons copy, paste and delete the selection. Normal construction is blocked
 * meanwhile, and a second press closes the popup. The second test checks which moves of a
 * selection are refused.
 */
using UnityEngine;
using Xunit;
using static Innovation.Tests.Editing.EditingWorld;

namespace Innovation.Tests.Editing
{
    public class HintPopupTests
    {
        /// <summary>
        /// The part at a grid cell, or null when the cell is empty.
        /// </summary>
        private static BasePart At(int x, int y) => Level.ContraptionProto.FindPartAt(x, y, 1);

        private static void OpenPopup()
        {
            Click(HintButton);
            // Twenty frames let the popup finish sliding before it is checked.
            HostRun.Frames(20);
        }

        [Fact]
        public void The_hint_popup_slides_out_selects_moves_copies_pastes_deletes_and_closes()
        {
            HostRun.Boot();
            Place(BasePart.PartType.WoodenFrame, 0, 0);
            Place(BasePart.PartType.MotorWheel, 1, 0);

            OpenPopup();
            Assert.True(HintButtonPopup.PopupOpen);
            Assert.True(Level.ConstructionUI.DisableFunctionality);
            Assert.Equal(4.5f, GameObject.Find("/" + HintButton + "/HintSlotD").transform.localPosition.x, 3);
            Assert.Null(Place(BasePart.PartType.WoodenFrame, 5, 5));

            // The first drag boxes both parts into the selection, and the second moves them up two
            // cells.
            Drag(Cell(0f, 0f), Cell(1f, 0f));
            Drag(Cell(0f, 0f), Cell(0f, 2f));
            Assert.Null(At(0, 0));
            Assert.IsType<Frame>(At(0, 2));
            Assert.IsType<MotorWheel>(At(1, 2));

            // Copy then paste puts copies on the original cells. Delete then removes the moved
            // selection, leaving two parts.
            Click(HintButton + "/HintSlotC");
            Click(HintButton + "/HintSlotV");
            Assert.IsType<Frame>(At(0, 0));
            Assert.IsType<MotorWheel>(At(1, 0));
            Click(HintButton + "/HintSlotD");
            Assert.Null(At(0, 2));
            Assert.Null(At(1, 2));
            Assert.Equal(2, Level.ContraptionProto.Parts.Count);

            OpenPopup();
            Assert.False(HintButtonPopup.PopupOpen);
            Assert.False(Level.ConstructionUI.DisableFunctionality);
            Assert.Null(GameObject.Find("/" + HintButton + "/HintSlotC"));
        }

        [Fact]
        public void A_selection_moves_onto_its_own_cells_but_not_onto_another_part_or_off_the_grid()
        {
            HostRun.Boot();
            Place(BasePart.PartType.WoodenFrame, 0, 0);
            Place(BasePart.PartType.WoodenFrame, 1, 0);
            BasePart wheel = Place(BasePart.PartType.MotorWheel, 2, 3);
            OpenPopup();
            Drag(Cell(0f, 0f), Cell(1f, 0f));

            // A move right by one lands the left frame on the cell the right one leaves, which is
            // allowed.
            Drag(Cell(0f, 0f), Cell(1f, 0f));
            Assert.Null(At(0, 0));
            Assert.NotNull(At(1, 0));
            Assert.NotNull(At(2, 0));

            // Neither the move onto the wheel's cell (2, 3) nor the move nine cells right may
            // change anything.
            Drag(Cell(1f, 0f), Cell(1f, 3f));
            Drag(Cell(1f, 0f), Cell(10f, 0f));
            Assert.NotNull(At(1, 0));
            Assert.NotNull(At(2, 0));
            Assert.Same(wheel, At(2, 3));
            Assert.Equal(3, Level.ContraptionProto.Parts.Count);
        }
    }
}
