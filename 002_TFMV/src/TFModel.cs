/*
 * Draws a model as an optional wireframe bounding box plus one selected level of detail, where
 * each level is a list of placed meshes. The box uses the model's own matrix, while each member of
 * the level gets its own matrix pushed on top. Animation changes reach only the selected level, so
 * the other levels keep their previous animation state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Paloma;

namespace TFMV
{
    class TFModel : ITFMesh
    {
        public string Name = "";
        public List<Lod> Lods = new List<Lod>();
        /// <summary>
        /// Index into Lods; a value outside the list makes Draw and SetCurrentAnimation skip the
        /// meshes entirely.
        /// </summary>
        public int CurrentLod = 0;
        /// <summary>
        /// Corners of an axis-aligned box; the zero defaults collapse it to a point at the origin
        /// until they are set.
        /// </summary>
        public Vector3 BBMin = Vector3.Zero;
        public Vector3 BBMax = Vector3.Zero;

        public void Draw(GLRenderer.DrawingMode Mode)
        {
            if (Program.MainForm.Renderer.DrawBB)
            {
                GL.Disable(EnableCap.Lighting);
                GL.Disable(EnableCap.Texture2D);
                GL.Color3(1f, 1f, 1f);
                // Twelve edges as 24 vertices: four around the BBMin.Z face, four around the
                // BBMax.Z face, then four joining matching corners along Z.
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(BBMin.X, BBMin.Y, BBMin.Z);
                GL.Vertex3(BBMax.X, BBMin.Y, BBMin.Z);

                GL.Vertex3(BBMax.X, BBMin.Y, BBMin.Z);
                GL.Vertex3(BBMax.X, BBMax.Y, BBMin.Z);

                GL.Vertex3(BBMax.X, BBMax.Y, BBMin.Z);
                GL.Vertex3(BBMin.X, BBMax.Y, BBMin.Z);

                GL.Vertex3(BBMin.X, BBMax.Y, BBMin.Z);
                GL.Vertex3(BBMin.X, BBMin.Y, BBMin.Z);

                GL.Vertex3(BBMin.X, BBMin.Y, BBMax.Z);
                GL.Vertex3(BBMax.X, BBMin.Y, BBMax.Z);

                GL.Vertex3(BBMax.X, BBMin.Y, BBMax.Z);
                GL.Vertex3(BBMax.X, BBMax.Y, BBMax.Z);

                GL.Vertex3(BBMax.X, BBMax.Y, BBMax.Z);
                GL.Vertex3(BBMin.X, BBMax.Y, BBMax.Z);

                GL.Vertex3(BBMin.X, BBMax.Y, BBMax.Z);
                GL.Vertex3(BBMin.X, BBMin.Y, BBMax.Z);

                GL.Vertex3(BBMin.X, BBMin.Y, BBMin.Z);
                GL.Vertex3(BBMin.X, BBMin.Y, BBMax.Z);

                GL.Vertex3(BBMax.X, BBMin.Y, BBMin.Z);
                GL.Vertex3(BBMax.X, BBMin.Y, BBMax.Z);

                GL.Vertex3(BBMax.X, BBMax.Y, BBMin.Z);
                GL.Vertex3(BBMax.X, BBMax.Y, BBMax.Z);

                GL.Vertex3(BBMin.X, BBMax.Y, BBMin.Z);
                GL.Vertex3(BBMin.X, BBMax.Y, BBMax.Z);
                GL.End();
                GL.Enable(EnableCap.Texture2D);
            }
            // The range check means an empty Lods list with CurrentLod 0 still draws the box
            // without throwing.
            if ((CurrentLod >= 0) && (CurrentLod < Lods.Count))
                Lods[CurrentLod].Draw(Mode);
        }

        public void SetCurrentAnimation(string Animation, int ElapsedTime = 0)
        {
            if ((CurrentLod >= 0) && (CurrentLod < Lods.Count))
                Lods[CurrentLod].SetCurrentAnimation(Animation, ElapsedTime);
        }


        public class Lod : ITFMesh
        {
            /// <summary>
            /// Each entry pairs a placement matrix with a mesh, and is drawn like a TFGroup child.
            /// </summary>
            public List<KeyValuePair<Matrix4, ITFMesh>> Meshes = new List<KeyValuePair<Matrix4, ITFMesh>>();
            public float VisibleFrom = 0;
            public float VisibleTo = 0;

            public void Draw(GLRenderer.DrawingMode Mode)
            {
                foreach (KeyValuePair<Matrix4, ITFMesh> Mesh in Meshes)
                {
                    GL.PushMatrix();
                    Matrix4 Temp = Mesh.Key;
                    GL.MultMatrix(ref Temp);
                    Mesh.Value.Draw(Mode);
                    GL.PopMatrix();
                }
            }

            public void SetCurrentAnimation(string Animation, int ElapsedTime = 0)
            {
                foreach (KeyValuePair<Matrix4, ITFMesh> Mesh in Meshes)
                    Mesh.Value.SetCurrentAnimation(Animation, ElapsedTime);
            }
        }
    }
}
