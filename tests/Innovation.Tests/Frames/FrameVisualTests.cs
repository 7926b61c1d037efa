/*
 * Checks how a wooden frame's meshes and colliders follow its override. Stretching nine-slices the
 * main mesh so the corners keep their size, and the FrameNineSlice setting switches this off and
 * on. Small stretches cap the corners. Frame shapes swap in triangle or semicircle meshes with a
 * convex mesh collider, and square brings back the box collider.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Innovation.Tests.Physics.PhysicsWorld;

namespace Innovation.Tests.Frames
{
    public class FrameVisualTests
    {
        /// <summary>
        /// The main mesh is on the part itself, and the glass panels are its Foreground and
        /// Background children.
        /// </summary>
        private static Mesh MeshOf(BasePart part) => part.GetComponent<MeshFilter>().sharedMesh;
        private static Mesh MeshOf(BasePart part, string child) => part.transform.Find(child).GetComponent<MeshFilter>().sharedMesh;

        /// <summary>The distinct x of a mesh's vertices, in order.</summary>
        private static float[] Columns(Mesh mesh) => mesh.vertices.Select(v => (float)System.Math.Round(v.x, 4)).Distinct().OrderBy(x => x).ToArray();

        [Fact]
        public void Stretching_a_frame_nine_slices_it_so_the_corners_keep_their_size()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            HostRun.Frames(1);
            PartPhysicsOverride o = PartPhysicsOverride.Ensure(frame);

            o.SetMemberValue(frame, PartMemberTuner.StretchXPath, "3");
            // Sixteen vertices form a 4 × 4 grid of three columns and three rows. A ninth of the
            // quad is 0.1111, which puts the inner columns at ±(0.5 − 0.1111) = ±0.3889.
            Assert.Equal(16, MeshOf(frame).vertexCount);
            // A corner column is a ninth of the local quad, a third of a cell once stretched by 3.
            Assert.Equal(new[] { -0.5f, -0.3889f, 0.3889f, 0.5f }, Columns(MeshOf(frame)));
            // The glass panels have no sprite of their own: they keep the frame's span.
            Assert.Equal(4, MeshOf(frame, "Foreground").vertexCount);

            // Unstretched, the plain quad comes back.
            o.SetMemberValue(frame, PartMemberTuner.StretchXPath, "1");
            HostRun.Frames(1);
            Assert.Equal(new[] { -0.5f, 0.5f }, Columns(MeshOf(frame)));

            o.SetMemberValue(frame, PartMemberTuner.StretchXPath, "2");
            Assert.Equal(16, MeshOf(frame).vertexCount);
            Assert.Equal(4, MeshOf(frame, "Foreground").vertexCount);
            Assert.Equal(4, MeshOf(frame, "Background").vertexCount);
            // With the setting off, the next frame brings back the four-vertex quad, and turning
            // it on restores the sliced mesh.
            INSettings.SetValue(INFeature.FrameNineSlice, "false");
            HostRun.Frames(1);
            Assert.Equal(4, MeshOf(frame).vertexCount);
            INSettings.SetValue(INFeature.FrameNineSlice, "true");
            HostRun.Frames(1);
            Assert.Equal(16, MeshOf(frame).vertexCount);
        }

        [Fact]
        public void Nine_slice_corners_stop_at_half_the_quad_and_the_texture_is_cut_in_thirds()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            HostRun.Frames(1);

            // At 0.5 a corner would be two thirds of the quad: it is capped at half, the middle column empty.
            PartPhysicsOverride.Ensure(frame).SetMemberValue(frame, PartMemberTuner.StretchXPath, "0.5");
            Mesh mesh = MeshOf(frame);
            // Each corner is capped at 0.5, so the columns meet at 0 and the middle one has no
            // width. The rows stay unstretched thirds: −0.5 + 0.3333 = −0.1667.
            Assert.Equal(new[] { -0.5f, 0f, 0.5f }, Columns(mesh));
            Assert.Equal(new[] { 0f, 0.3333f, 0.6667f, 1f }, mesh.uv.Select(u => (float)System.Math.Round(u.x, 4)).Distinct().OrderBy(u => u));
            Assert.Equal(new[] { -0.5f, -0.1667f, 0.1667f, 0.5f }, mesh.vertices.Select(v => (float)System.Math.Round(v.y, 4)).Distinct().OrderBy(y => y));
            // 54 indices are nine slices of two triangles of three indices each.
            Assert.Equal(54, mesh.triangles.Length);
        }

        [Fact]
        public void Shapes_give_the_triangle_and_semicircle_mesh_and_collider_and_square_restores()
        {
            HostRun.Boot();
            BasePart frame = Place(BasePart.PartType.WoodenFrame, 0, 0);
            HostRun.Frames(1);
            PartPhysicsOverride o = PartPhysicsOverride.Ensure(frame);

            // Shape 1 is the triangle. The glass panel gets three vertices, and the box collider
            // gives way to a convex mesh collider.
            o.SetMemberValue(frame, PartMemberTuner.FrameShapePath, "1");
            HostRun.Frames(1);
            Assert.Equal(12, MeshOf(frame).vertexCount);
            Assert.Equal(3, MeshOf(frame, "Foreground").vertexCount);
            MeshCollider collider = frame.GetComponent<MeshCollider>();
            Assert.True(collider.enabled && collider.convex);
            Assert.Equal(6, collider.sharedMesh.vertexCount);
            Assert.False(frame.GetComponent<BoxCollider>().enabled);

            o.SetMemberValue(frame, PartMemberTuner.FrameShapePath, "2");
            HostRun.Frames(1);
            // Shape 2 is the semicircle, and its top lands at 0: the bottom edge at −0.5 plus half
            // the width of 1.
            Assert.Equal(132, MeshOf(frame).vertexCount);
            Assert.Equal(66, collider.sharedMesh.vertexCount);
            // The arch rises half the width above the bottom edge.
            Assert.Equal(0f, collider.sharedMesh.bounds.max.y, 4);

            // Shape 0, the square, restores the four-vertex quads and the box collider and turns
            // the mesh collider off.
            o.SetMemberValue(frame, PartMemberTuner.FrameShapePath, "0");
            HostRun.Frames(1);
            Assert.Equal(4, MeshOf(frame).vertexCount);
            Assert.Equal(4, MeshOf(frame, "Background").vertexCount);
            Assert.True(frame.GetComponent<BoxCollider>().enabled);
            Assert.False(collider.enabled);
        }
    }
}
