/*
 * Draws one indexed triangle mesh with its material, an optional keyframe transform and local
 * axes, in whichever renderer mode is chosen. Each corner takes its position, normal and texture
 * coordinate through three separate index arrays that share one running index. SetCurrentAnimation
 * selects a named animation and advances a time, which Draw turns into a transform inside its own
 * pushed matrix.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Paloma;

namespace TFMV
{
    class TFMesh : ITFMesh
    {
        public int IndexCount;
        public int[] PositionIndices;
        public int[] NormalIndices;
        public int[] TexCoordIndices;
        public Vector3[] Positions;
        public Vector3[] Normals;
        public Vector2[] TexCoords;
        public TFMaterial Material;
        public string Name = "";
        /// <summary>
        /// Looked up by CurrentAnimation on each draw; if the name is not found here, the mesh
        /// draws untransformed.
        /// </summary>
        public Dictionary<string, KeyFrameAnimation> Animations = new Dictionary<string, KeyFrameAnimation>();
        public string CurrentAnimation = "";
        /// <summary>
        /// The time handed to GetTransform; it carries over unchanged when a different animation is
        /// selected.
        /// </summary>
        public int AnimationTime = 0;

        public TFMesh(int[] PositionIndices, int[] NormalIndices, int[] TexCoordIndices, Vector3[] Positions, Vector3[] Normals, Vector2[] TexCoords, TFMaterial Material)
        {
            // Taking the minimum keeps EmitVertex inside every index array: lengths 36, 36 and 30
            // give IndexCount 30, which is ten triangles.
            IndexCount = Math.Min(PositionIndices.Length, Math.Min(NormalIndices.Length, TexCoordIndices.Length));
            this.PositionIndices = PositionIndices;
            this.NormalIndices = NormalIndices;
            this.TexCoordIndices = TexCoordIndices;
            this.Positions = Positions;
            this.Normals = Normals;
            this.TexCoords = TexCoords;
            this.Material = Material;
        }


        /// <summary>
        /// Texture coordinate and normal must come before Vertex3, because GL attaches the current
        /// attributes to a vertex when Vertex3 issues it.
        /// </summary>
        private void EmitVertex(int Index)
        {
            GL.TexCoord2(TexCoords[TexCoordIndices[Index]]);
            GL.Normal3(Normals[NormalIndices[Index]]);
            GL.Vertex3(Positions[PositionIndices[Index]]);
        }

        public void Draw(GLRenderer.DrawingMode Mode)
        {

            // The pushed matrix keeps the animation transform to this mesh; PopMatrix at the end
            // restores the caller's matrix.
            GL.PushMatrix();
            if (CurrentAnimation != "" && Animations.ContainsKey(CurrentAnimation))
            {
                var Temp = Animations[CurrentAnimation].GetTransform(AnimationTime);
                GL.MultMatrix(ref Temp);
            }
            // The green axes are drawn after the animation transform, so they move with the mesh.
            if (Program.MainForm.Renderer.DrawOrigin)
            {
                GL.Disable(EnableCap.Lighting);
                GL.Disable(EnableCap.Texture2D);
                GL.Color3(0.1f, 1f, 0.1f);
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(-1f * 1, 0, 0);
                GL.Vertex3(1f * 1, 0, 0);
                GL.Vertex3(0, -1f * 1, 0);
                GL.Vertex3(0, 1f * 1, 0);
                GL.Vertex3(0, 0, -1f * 1);
                GL.Vertex3(0, 0, 1f * 1);
                GL.End();
                GL.Enable(EnableCap.Texture2D);
            }
            Material.Use();
            // White vertex colour leaves the texture's colours unchanged when the texture is
            // multiplied by the vertex colour.
            GL.Color3(1f, 1f, 1f);
            if (Mode == GLRenderer.DrawingMode.Solid)
            {
                if (Program.MainForm.Renderer.Lighting)
                    GL.Enable(EnableCap.Lighting);
                else
                    GL.Disable(EnableCap.Lighting);
                GL.Begin(PrimitiveType.Triangles);
                for (int i = 0; i < IndexCount; i++)
                    EmitVertex(i);
                GL.End();
            }
            else if (Mode == GLRenderer.DrawingMode.Wireframe)
            {
                GL.Disable(EnableCap.Lighting);
                GL.Begin(PrimitiveType.Lines);
                for (int i = 0; i < IndexCount; i += 3)
                {
                    EmitVertex(i);
                    EmitVertex(i + 1);
                    EmitVertex(i + 1);
                    EmitVertex(i + 2);
                    EmitVertex(i + 2);
                    EmitVertex(i);
                }
                GL.End();
            }
            else if (Mode == GLRenderer.DrawingMode.SolidWireframe)
            {
                if (Program.MainForm.Renderer.Lighting)
                    GL.Enable(EnableCap.Lighting);
                else
                    GL.Disable(EnableCap.Lighting);
                GL.Color3(1f, 1f, 1f);

                GL.Begin(PrimitiveType.Triangles);
                for (int i = 0; i < IndexCount; i++)
                    EmitVertex(i);
                GL.End();
                GL.Disable(EnableCap.Lighting);
                GL.Color3(0f, 0f, 0f);
                GL.Begin(PrimitiveType.Lines);
                for (int i = 0; i < IndexCount; i += 3)
                {
                    EmitVertex(i);
                    EmitVertex(i + 1);
                    EmitVertex(i + 1);
                    EmitVertex(i + 2);
                    EmitVertex(i + 2);
                    EmitVertex(i);
                }
                GL.End();
            }
            GL.PopMatrix();
        }
        /// <summary>
        /// The name is stored even when no such animation exists, which makes Draw skip the
        /// transform; time advances only for a known name.
        /// </summary>
        public void SetCurrentAnimation(string Animation, int ElapsedTime = 0)
        {
            CurrentAnimation = Animation;
            if (Animation != null)
                if (Animation != "" && Animations.ContainsKey(Animation))
                {
                    var anim = Animations[Animation];
                    AnimationTime += ElapsedTime;
                    // Wraps by one Duration: with Duration 1000, time 900 and 250 elapsed,
                    // AnimationTime becomes 1150 and then 150.
                    if (AnimationTime >= anim.Duration)
                        AnimationTime -= anim.Duration;
                }
        }
    }
}
