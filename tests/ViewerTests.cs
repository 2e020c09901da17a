/*
 * Exercises the viewer's main window end to end against a small res tree that the static
 * constructor writes once into a unique temp folder and all tests share. Each test gets a fresh
 * MainForm and ContentManager through the static Program fields, with the renderer's GL context
 * made current on the test thread. Tests then drive the form by its public open methods, list
 * selections, menu clicks and mouse handlers called by reflection, and check the result through
 * the renderer's objects and through pixels read back from the GL buffer. The last three tests
 * call animation and content-manager methods directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using TFlib;
using TFMV;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The viewer at work on a res tree written by the converter's exporter: a textured quad facing
    /// the camera with a KEYFRAME and a KEYFRAME_MATRIX animation, a group placing it twice apart,
    /// off the middle of the view, and a model with two detail levels, given out of order, the
    /// first visible from 0 by default, and a child that does not exist.
    /// </summary>
    public class ViewerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per run keeps runs from colliding; the field is static, so every test reads
        /// the same files.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "tfmv-tests-" + Guid.NewGuid());
        static readonly string Res = Path.Combine(Root, "res");
        /// <summary>
        /// Only the first three rows of a 4x4 transf; each use appends a translation row, which the
        /// group test reads back through ExtractTranslation.
        /// </summary>
        static readonly string Identity = "1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, ";

        static ViewerTests()
        {
            foreach (string dir in new[] { "models/mesh", "models/group", "models/model", "models/material", "textures" })
                Directory.CreateDirectory(Path.Combine(Res, dir));
            string mesh = Path.Combine(Res, "models/mesh/quad.msh");
            // Written where a decimal comma is the custom, which the Lua tables must not take.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // The quad has size 5 and the converter tests' animations, so Positions[2] is (5, 0,
            // 5) and anim0 and anim1 exist.
            new TFMC.TrainFeverExporter().Export(mesh, ConverterTests.Quad(5, ConverterTests.Animations()));
            // Afterwards the thread runs under the invariant culture, not whatever culture it had
            // before.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // The exporter leaves the material name empty; pointing it at quad.mtl lets the mesh
            // load the red texture through the material below.
            File.WriteAllText(mesh, File.ReadAllText(mesh).Replace("materials = { \"\" }", "materials = { \"quad.mtl\" }"));
            File.WriteAllText(Path.Combine(Res, "models/material/quad.mtl"), "function data() return { params = { map_color_reflect = { fileName = \"red.tga\" } } } end");
            // A 2x2 uncompressed 24-bit Targa, every pixel red (BGR).
            File.WriteAllBytes(Path.Combine(Res, "textures/red.tga"), new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 2, 0, 2, 0, 24, 0 }.Concat(Enumerable.Repeat(new byte[] { 0, 0, 255 }, 4).SelectMany(p => p)).ToArray());
            File.WriteAllText(Path.Combine(Res, "models/group/pair.grp"), "function data() return { children = { " +
                "{ type = \"MESH\", id = \"quad.msh\", transf = { " + Identity + "-10, 0, 0, 1 } }, " +
                "{ type = \"MESH\", id = \"quad.msh\", transf = { " + Identity + "10, 0, 0, 1 } } } } end");
            // The near level has no visibleFrom and comes second; the model test expects it listed
            // first as "0 - 500 m".
            File.WriteAllText(Path.Combine(Res, "models/model/x.mdl"), "function data() return { boundingInfo = { bbMin = { -15, -1, -5 }, bbMax = { 15, 1, 5 } }, lods = { " +
                "{ visibleFrom = 500, visibleTo = 2000, children = { { type = \"MESH\", id = \"quad.msh\", transf = { " + Identity + "0, 0, 0, 1 } } } }, " +
                "{ visibleTo = 500, children = { { type = \"GROUP\", id = \"pair.grp\", transf = { " + Identity + "0, 0, 0, 1 } }, " +
                "{ type = \"MESH\", id = \"missing.msh\", transf = { " + Identity + "0, 0, 0, 1 } } } } } } end");
        }

        readonly MainForm form;

        /// <summary>
        /// Each test gets its own window, set up as Program.Main sets it up.
        /// </summary>
        public ViewerTests()
        {
            // Both are static globals, so each test replaces what the previous one left.
            Program.ContentManager = new ContentManager();
            Program.MainForm = form = new MainForm();
            form.Show();
            // Pumps pending messages so the shown window is created and painted before GL calls
            // use it.
            Application.DoEvents();
            // Binds the renderer's context to this thread so GL.ReadPixels in Pixel reads this
            // window.
            form.Renderer.MakeCurrent();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        static string File_(string name)
        {
            return Path.Combine(Res, "models", name);
        }

        ToolStripMenuItem Menu(params string[] path)
        {
            // Single throws unless the form has exactly one menu strip; each level likewise
            // requires exactly one item with the given text. An empty path returns null.
            IEnumerable<ToolStripItem> items = form.Controls.OfType<MenuStrip>().Single().Items.Cast<ToolStripItem>();
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
                items = item.DropDownItems.Cast<ToolStripItem>();
            }
            return item;
        }

        /// <summary>
        /// Paints the view now and reads the pixel a little off its centre, inside the quad but
        /// off the origin axes, from the buffer it was drawn in.
        /// </summary>
        Color Pixel()
        {
            // Refresh paints synchronously, so the back buffer holds this frame when it is read.
            form.Renderer.Refresh();
            byte[] rgb = new byte[3];
            GL.ReadBuffer(ReadBufferMode.Back);
            // GL counts rows from the bottom, so +20 in y is above the centre on screen.
            GL.ReadPixels(form.Renderer.Width / 2 + 20, form.Renderer.Height / 2 + 20, 1, 1, OpenTK.Graphics.OpenGL.PixelFormat.Rgb, PixelType.UnsignedByte, rgb);
            return Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }

        void Mouse(string handler, MouseButtons button, int x, int y)
        {
            // Calls the renderer's non-public handlers directly with one click and no wheel delta,
            // without any real window messages.
            typeof(GLRenderer).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Renderer, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        [Fact]
        public void StartShowsTheMainWindowAndFileExitEndsIt()
        {
            // Main builds its own window, so the fixture's form is not used here.
            form.Dispose();
            string[] menus = null;
            var thread = new Thread(() =>
            {
                EventHandler idle = null;
                // Runs on each idle pass until Main's window is visible, then unhooks itself so it
                // acts once, records the top-level menus and clicks Exit under the first menu.
                idle = (sender, e) =>
                {
                    if (Program.MainForm == null || !Program.MainForm.Visible)
                        return;
                    Application.Idle -= idle;
                    MenuStrip menu = Program.MainForm.Controls.OfType<MenuStrip>().Single();
                    menus = menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
                    ((ToolStripMenuItem)menu.Items[0]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == Strings.Exit).PerformClick();
                };
                // Cleared so the visibility check waits for the window Main creates and does not
                // see a stale one.
                Program.MainForm = null;
                Application.Idle += idle;
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            });
            // Windows Forms needs a single-threaded apartment for its message loop.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A 30-second limit turns a window that never closes into a failure instead of a hang.
            Assert.True(thread.Join(30000), "Main did not return after File > Exit");
            Assert.Equal(new[] { Strings.File, Strings.Rendering }, menus);
        }

        [Fact]
        public void OpenMeshDrawsItWithItsTargaTexture()
        {
            form.OpenMesh(File_("mesh/quad.msh"));

            TFMesh mesh = (TFMesh)form.Renderer.Meshes.Single();
            // Six indices: two triangles for the quad.
            Assert.Equal(6, mesh.IndexCount);
            Assert.Equal(new Vector3(5, 0, 5), mesh.Positions[2]);
            Assert.True(mesh.Material.TextureHandle > 0);
            Color lit = Pixel();
            Assert.True(lit.R > 150 && lit.G < 60 && lit.B < 60, "not red: " + lit);
            // A bare mesh has no detail levels to list.
            Assert.Empty(form.Lods.Items);
        }

        [Fact]
        public void OpenGroupPlacesItsChildrenByTheirTransf()
        {
            form.OpenGroup(File_("group/pair.grp"));

            TFGroup group = (TFGroup)form.Renderer.Meshes.Single();
            // Key is each child's transf and Value the loaded object.
            Assert.Equal(new[] { new Vector3(-10, 0, 0), new Vector3(10, 0, 0) }, group.Meshes.Select(child => child.Key.ExtractTranslation()));
            Assert.All(group.Meshes, child => Assert.IsType<TFMesh>(child.Value));
        }

        [Fact]
        public void OpenModelListsSortedDetailLevelsAndAnimationsAndSkipsMissingChildren()
        {
            form.OpenModel(File_("model/x.mdl"));

            TFModel model = (TFModel)form.Renderer.Meshes.Single();
            Assert.Equal(new Vector3(15, 1, 5), model.BBMax);
            Assert.Equal(new[] { "0 - 500 m", "500 - 2000 m" }, form.Lods.Items.Cast<string>());
            // Sorted first, since the list order of animations is not asserted.
            Assert.Equal(new[] { "anim0", "anim1" }, form.Animations.Items.Cast<string>().OrderBy(s => s));
            // Level 0, the near one, holds only the group: Single fails if missing.msh left an
            // entry.
            Assert.IsType<TFGroup>(model.Lods[0].Meshes.Single().Value);
            Assert.IsType<TFMesh>(model.Lods[1].Meshes.Single().Value);
        }

        [Fact]
        public void SelectingADetailLevelSwitchesTheModel()
        {
            form.OpenModel(File_("model/x.mdl"));
            // Near level: the two quads sit 10 apart on either side of the centre.
            Color near = Pixel();

            form.Lods.SelectedIndex = 1;

            Assert.Equal(1, ((TFModel)form.Renderer.Meshes.Single()).CurrentLod);
            // The far level's single quad at the origin must change the sampled pixel.
            Assert.NotEqual(near, Pixel());
        }

        [Fact]
        public void SelectingAnAnimationPlaysItOnTheTimer()
        {
            form.OpenModel(File_("model/x.mdl"));
            form.Lods.SelectedIndex = 1;
            TFMesh mesh = (TFMesh)((TFModel)form.Renderer.Meshes.Single()).Lods[1].Meshes.Single().Value;

            form.Animations.SelectedItem = "anim1";
            var until = DateTime.Now.AddSeconds(5);
            // Pumps messages so the form's timer can advance the clock, giving up after 5 seconds.
            while (mesh.AnimationTime < 200 && DateTime.Now < until)
                Application.DoEvents();

            Assert.Equal("anim1", mesh.CurrentAnimation);
            Assert.True(mesh.AnimationTime >= 200);
            form.Animations.ClearSelected();
        }

        [Fact]
        public void RenderingMenuSetsTheModeAndToggles()
        {
            form.OpenMesh(File_("mesh/quad.msh"));
            Color solid = Pixel();

            Menu(Strings.Rendering, Strings.Mode, Strings.Wireframe).PerformClick();
            Assert.Equal(GLRenderer.DrawingMode.Wireframe, form.Renderer.Mode);
            // Wireframe must leave exactly mid grey at the sampled point inside the quad.
            Assert.Equal(Color.FromArgb(128, 128, 128), Pixel());

            Menu(Strings.Rendering, Strings.Mode, Strings.SolidWireframe).PerformClick();
            Assert.Equal(solid, Pixel());
            // Choosing one mode unchecks the others.
            Assert.False(Menu(Strings.Rendering, Strings.Mode, Strings.Wireframe).Checked);

            Menu(Strings.Rendering, Strings.Lighting).PerformClick();
            Assert.NotEqual(solid, Pixel());
            foreach (string toggle in new[] { Strings.DrawOrigin, Strings.DrawBB })
                Menu(Strings.Rendering, toggle).PerformClick();
            // Each switch is clicked once and all three end off, so all three start on.
            Assert.False(form.Renderer.Lighting || form.Renderer.DrawOrigin || form.Renderer.DrawBB);
            Assert.False(Menu(Strings.Rendering, Strings.DrawBB).Checked);
        }

        [Fact]
        public void DraggingOrbitsAndZoomsWithinTheCameraLimits()
        {
            Camera camera = form.Renderer.Camera;
            float h = camera.HAngle;

            // A left drag of 200 pixels must turn HAngle by exactly -1, while the huge vertical
            // move must stop VAngle at 0.01.
            Mouse("OnMouseDown", MouseButtons.Left, 100, 100);
            Mouse("OnMouseMove", MouseButtons.Left, 300, 10000);
            Mouse("OnMouseUp", MouseButtons.Left, 300, 10000);
            Mouse("OnMouseDown", MouseButtons.Right, 100, 100);
            // A right drag zooms; 9900 pixels down pins Zoom at 50, and the same distance up pins
            // it at 1.
            Mouse("OnMouseMove", MouseButtons.Right, 100, 10000);

            Assert.Equal(h - 1, camera.HAngle, 4);
            Assert.Equal(0.01f, camera.VAngle, 4);
            Assert.Equal(50, camera.Zoom);
            Mouse("OnMouseMove", MouseButtons.Right, 100, -10000);
            Assert.Equal(1, camera.Zoom);
        }

        [Fact]
        public void KeyFramesOfBothKindsBlendAndTheClockWraps()
        {
            TFMesh mesh = Program.ContentManager.LoadMesh(File_("mesh/quad.msh"));

            // As ConverterTests.Animations: anim0 turns 90 degrees and rises 2 by 1000 ms, anim1
            // turns 90 degrees about Z, then moves 2.5 along X.
            Matrix4 keyFrame = mesh.Animations["anim0"].GetTransform(500);
            // Half of anim0 at 500 ms: a 45-degree turn and a rise of 1. Only rows 0 and 3 are
            // compared, within 1e-4.
            Matrix4 expected = Matrix4.CreateRotationZ(-MathHelper.PiOver4) * Matrix4.CreateTranslation(0, 0, 1);
            Assert.True((keyFrame.Row0 - expected.Row0).Length + (keyFrame.Row3 - expected.Row3).Length < 1e-4, keyFrame.ToString());
            Matrix4 matrixFrame = mesh.Animations["anim1"].GetTransform(1000);
            expected = Matrix4.CreateRotationZ(MathHelper.PiOver2) * Matrix4.CreateTranslation(2.5f, 0, 0);
            Assert.True((matrixFrame.Row0 - expected.Row0).Length + (matrixFrame.Row3 - expected.Row3).Length < 1e-4, matrixFrame.ToString());
            // Halfway through anim1's move: 2.5 / 2 = 1.25 along X.
            Assert.Equal(new Vector3(1.25f, 0, 0), mesh.Animations["anim1"].GetTransform(500).ExtractTranslation());
            // At 2000 ms anim1 gives back no transform at all.
            Assert.Equal(Matrix4.Identity, mesh.Animations["anim1"].GetTransform(2000));

            mesh.SetCurrentAnimation("anim1", 1500);
            mesh.SetCurrentAnimation("anim1", 1500);
            // The expected 1000 is below the 1500 passed, so the clock must wrap rather than keep
            // the raw value.
            Assert.Equal(1000, mesh.AnimationTime);
        }

        [Fact]
        public void FindResDirWalksUpToResOrTheRoot()
        {
            var content = new ContentManager();
            // Walks up from the mesh file to the folder named res.
            Assert.Equal(Res, content.FindResDir(File_("mesh/quad.msh")));
            // With no res folder above the path, the search ends at the drive root.
            Assert.Equal(Path.GetPathRoot(Root), content.FindResDir(Path.Combine(Root, "x.msh")));
        }
    }
}
