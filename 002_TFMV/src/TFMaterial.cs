/*
 * Holds a texture handle, as returned by GLRenderer.LoadTexture, and binds it on texture unit 0
 * before a mesh draws.
 */
using OpenTK.Graphics.OpenGL;

namespace TFMV
{
    class TFMaterial
    {
        public int TextureHandle = -1;
        public TFMaterial(int TextureHandle)
        {
            this.TextureHandle = TextureHandle;
        }

        public void Use()
        {
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, TextureHandle);
        }
    }
}
