/*
 * Counts the active quads under each overlay holder of the construction screen. A long hold on the
 * hint button toggles the grid overlay, and a remote link from a frame to a wheel draws a link
 * line.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static Innovation.Tests.Editing.EditingWorld;

namespace Innovation.Tests.Editing
{
    public class OverlayTests
    {
        /// <summary>The shown quads under that holder of the construction screen.</summary>
        private static List<Transform> Quads(string holder)
        {
            var shown = new List<Transform>();
            // Inactive children are left out, so a hidden quad is not counted as shown.
            foreach (Transform t in GameObject.Find("/ConstructionUI/" + holder).transform)
                if (t.gameObject.activeSelf) shown.Add(t);
            return shown;
        }

        [Fact]
        public void Holding_the_hint_button_toggles_the_grid_overlay_and_linked_parts_get_a_link_line()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            BasePart wheel = Place(BasePart.PartType.MotorWheel, 2, 0);
            PartPhysicsOverride.Ensure(wheel).SetMemberValue(wheel, PartMemberTuner.OffsetYPath, "0.5");

            // Held for 35 frames, the press toggles the overlay instead of opening the popup.
            Hold(Hud(HintButton), 35);
            Assert.True(PartGridOverlay.IsVisible);
            Assert.False(HintButtonPopup.PopupOpen);
            List<Transform> grid = Quads("PartGridOverlayQuads");
            // Three quads are expected: one at each part's cell, and one centred at y 0.25 and 0.5
            // long, spanning the wheel's 0.5 offset.
            Assert.Equal(3, grid.Count);
            Assert.Contains(grid, q => q.localPosition == new Vector3(0f, 0f, -0.5f) && q.localScale.x == 0.26f);
            Assert.Contains(grid, q => q.localPosition == new Vector3(2f, 0f, -0.5f));
            Assert.Contains(grid, q => q.localPosition == new Vector3(2f, 0.25f, -0.45f) && Mathf.Approximately(q.localScale.x, 0.5f));
            Hold(Hud(HintButton), 35);
            Assert.False(PartGridOverlay.IsVisible);
            Assert.Empty(Quads("PartGridOverlayQuads"));

            PartPhysicsOverride o = PartPhysicsOverride.Ensure(frame);
            o.SetMemberValue(frame, PartMemberTuner.RemoteLinkPath, "1");
            o.AddRemoteLink(wheel);
            // Twenty frames let the link overlay pick up the new link before its quads are read.
            HostRun.Frames(20);
            List<Transform> links = Quads("PartLinkOverlayQuads");
            // One quad sits at (1, 0.25), halfway from the frame at (0, 0) to the wheel shown at
            // (2, 0.5). The other sits at the wheel's offset position.
            Assert.Equal(2, links.Count);
            Assert.Contains(links, q => Vector3.Distance(q.localPosition, new Vector3(1f, 0.25f, -0.42f)) < 0.01f);
            Assert.Contains(links, q => Vector3.Distance(q.localPosition, new Vector3(2f, 0.5f, -0.44f)) < 0.01f);
        }
    }
}
