/*
 * Hosts an OpenGL view that draws a list of ITFMesh objects under a mouse-driven camera, and loads
 * textures for them. OnLoad sets fixed GL state once the context exists, builds the projection
 * through OnResize, then opens a mesh, group or model file named on the command line. OnResize
 * leaves the modelview matrix selected, so each OnPaint can replace it with the camera view before
 * drawing the origin axes and every mesh in list order. Left-drag turns the camera and right-drag
 * zooms it, each measured from values captured at the press.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Paloma;

namespace TFMV
{
    internal class GLRenderer : GLControl
    {
        /// <summary>
        /// Its ViewMatrix becomes the modelview at the start of each paint, and the mouse handlers
        /// write its angles and zoom.
        /// </summary>
        public Camera Camera = new Camera();

        public List<ITFMesh> Meshes = new List<ITFMesh>();

        /// <summary>
        /// Set while the left button is held; dragStartH/V and dragStartX/Y keep the camera angles
        /// and cursor position from the press.
        /// </summary>
        bool dragging = false;
        bool zooming = false;
        float dragStartH = 0, dragStartV = 0;
        int dragStartX = 0, dragStartY = 0;
        float zoomStart = 0;
        int zoomStartY = 0;

        /// <summary>
        /// Passed to every mesh's Draw; TFMesh uses it to choose filled triangles, edge lines or
        /// both.
        /// </summary>
        public DrawingMode Mode = DrawingMode.Solid;
        public bool DrawOrigin = true;
        public bool DrawBB = true;
        public bool Lighting = true;

        /// <summary>
        /// Asks for 32-bit colour, 24-bit depth, 8-bit stencil and 4 samples, which the Multisample
        /// enable in OnLoad relies on.
        /// </summary>
        public GLRenderer()
            : base(new OpenTK.Graphics.GraphicsMode(new OpenTK.Graphics.ColorFormat(32), 24, 8, 4), 2, 0, OpenTK.Graphics.GraphicsContextFlags.ForwardCompatible)
        {

        }

        public void ClearMeshes()
        {
            Meshes.Clear();
        }

        /// <summary>
        /// Uploads an image as a mipmapped 2D texture, left bound, and returns its handle; when the
        /// pixel format is neither 24bpp RGB nor 32bpp ARGB the new texture is deleted and -1 is
        /// returned. Throws if the file does not exist.
        /// </summary>
        public int LoadTexture(string FileName)
        {
            int Result = -1;

            if (!File.Exists(FileName))
                throw new Exception("Texture file not found");

            // The new name is bound before upload, so TexImage2D, GenerateMipmap and TexParameter
            // below all act on it.
            Result = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, Result);
            Bitmap Image;
            // The extension check ignores case, so ".TGA" goes to the Targa loader too.
            if (FileName.EndsWith(".tga", StringComparison.OrdinalIgnoreCase))
                Image = TargaImage.LoadTargaImage(FileName);
            else
                Image = new Bitmap(FileName);
            // Rotate180 plus FlipX only reverses the row order, which puts the image's bottom row
            // first, as GL expects for texture row zero.
            Image.RotateFlip(RotateFlipType.Rotate180FlipX);
            // Locked in its own pixel format so no conversion happens; Scan0 must stay valid until
            // TexImage2D has copied the pixels, so unlocking waits until after the upload.
            System.Drawing.Imaging.BitmapData ImageData = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, Image.PixelFormat);
            switch (Image.PixelFormat)
            {
                // GDI+ stores 24bpp pixels as blue, green, red bytes with rows padded to four
                // bytes, which matches GL's default unpack alignment, so Bgr reads them directly.
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb, Image.Width, Image.Height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Bgr, PixelType.UnsignedByte, ImageData.Scan0);
                    break;
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, Image.Width, Image.Height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, ImageData.Scan0);
                    break;
                default:
                    // On an unsupported format the generated texture name is deleted, as the
                    // caller only gets -1.
                    GL.DeleteTexture(Result);
                    Result = -1;
                    break;
            }
            if (Result != -1)
            {
                GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            }
            Image.UnlockBits(ImageData);
            Image.Dispose();
            return Result;
        }

        protected override void OnLoad(EventArgs e)
        {
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Lighting);
            GL.Enable(EnableCap.Light0);
            GL.Enable(EnableCap.Texture2D);
            GL.Enable(EnableCap.Multisample);
            GL.Hint(HintTarget.PointSmoothHint, HintMode.Nicest);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Hint(HintTarget.PolygonSmoothHint, HintMode.Nicest);
            GL.Hint(HintTarget.PerspectiveCorrectionHint, HintMode.Nicest);
            // A fragment passes only when it is strictly nearer than the stored depth, so for two
            // fragments at equal depth the first one drawn wins.
            GL.DepthFunc(DepthFunction.Less);
            GL.ClearColor(0.5f, 0.5f, 0.5f, 1f);
            // OnResize does nothing while no context is current, so it is called here, once the
            // context exists, to build the first projection.
            OnResize(new EventArgs());
            // cmd[0] is the program path, so cmd[1] is the first argument; only an existing file
            // ending in .msh, .grp or .mdl, compared case-sensitively, is opened.
            var cmd = Environment.GetCommandLineArgs();
            if (cmd.Length > 1)
                if (File.Exists(cmd[1]))
                {
                    if (cmd[1].EndsWith(".msh"))
                        Program.MainForm.OpenMesh(cmd[1]);
                    else if (cmd[1].EndsWith(".grp"))
                        Program.MainForm.OpenGroup(cmd[1]);
                    else if (cmd[1].EndsWith(".mdl"))
                        Program.MainForm.OpenModel(cmd[1]);
                }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (OpenTK.Graphics.GraphicsContext.CurrentContext == null)
                return;

            GL.Viewport(0, 0, Width, Height);
            GL.MatrixMode(MatrixMode.Projection);
            // A 90-degree vertical field of view with depth running from 0.1 to 1000; an 800x600
            // control gives an aspect of 800/600 = 1.33.
            Matrix4 Mtx = Matrix4.CreatePerspectiveFieldOfView(OpenTK.MathHelper.PiOver2, (float)Width / Height, 0.1f, 1000f);
            GL.LoadMatrix(ref Mtx);
            GL.MatrixMode(MatrixMode.Modelview);

        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Start values are captured once per press, because OnMouseMove computes the new
            // angles from them instead of adding up per-event deltas.
            if (!dragging)
                if (e.Button == MouseButtons.Left)
                {
                    dragging = true;
                    dragStartH = Camera.HAngle;
                    dragStartV = Camera.VAngle;
                    dragStartX = e.X;
                    dragStartY = e.Y;
                }
            if (!zooming)
                if (e.Button == MouseButtons.Right)
                {
                    zooming = true;
                    zoomStart = Camera.Zoom;
                    zoomStartY = e.Y;
                }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                dragging = false;
            if (e.Button == MouseButtons.Right)
                zooming = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                int dX = e.X - dragStartX;
                int dY = e.Y - dragStartY;
                // Angles come from the press values, not from the previous move: dragging 200 px
                // right leaves HAngle at dragStartH - 1.0.
                Camera.HAngle = dragStartH - dX * 0.005f;
                Camera.VAngle = dragStartV - dY * 0.005f;
                Invalidate();
            }
            if (zooming)
            {
                int dY = e.Y - zoomStartY;
                // 0.05 zoom units per pixel, so moving down 100 px adds 5 to Zoom, which the camera
                // holds between 1 and 50.
                Camera.Zoom = zoomStart + dY * 0.05f;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            Matrix4 Mtx = Camera.ViewMatrix;
            // LoadMatrix replaces the modelview outright, so no transform from a previous paint
            // carries into this frame.
            GL.LoadMatrix(ref Mtx);

            if (DrawOrigin)
            {
                // The axes are unlit and untextured, so they show in flat colour; texturing is
                // turned back on afterwards, but lighting stays off until a mesh sets it.
                GL.Disable(EnableCap.Lighting);
                GL.Disable(EnableCap.Texture2D);
                GL.Color3(1f, 1f, 0.5f);
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(-1f, 0, 0);
                GL.Vertex3(1f, 0, 0);
                GL.Vertex3(0, -1f, 0);
                GL.Vertex3(0, 1f, 0);
                GL.Vertex3(0, 0, -1f);
                GL.Vertex3(0, 0, 1f);
                GL.End();
                GL.Enable(EnableCap.Texture2D);
            }

            foreach (ITFMesh Mesh in Meshes)
                Mesh.Draw(Mode);

            SwapBuffers();
        }

        /// <summary>
        /// TFMesh draws filled triangles for Solid, three edge lines per triangle for Wireframe,
        /// and both, with black edges, for SolidWireframe.
        /// </summary>
        public enum DrawingMode
        {
            Solid, Wireframe, SolidWireframe
        }
    }
}
