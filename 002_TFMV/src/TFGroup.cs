/*
 * Draws a list of child meshes, each under its own matrix, and passes animation changes down to
 * every child. Each child's matrix is pushed and popped around its draw, so one child's placement
 * never reaches its siblings.
 */
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace TFMV
{
    class TFGroup : ITFMesh
    {
        public string Name = "";
        public List<KeyValuePair<Matrix4, ITFMesh>> Meshes = new List<KeyValuePair<Matrix4,ITFMesh>>();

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
