/*
 * Builds the viewer window: a GLRenderer filling the form, a left panel with animation and LOD
 * lists, a menu for opening files and switching render options, and a timer that drives animation.
 * Each Open method clears the renderer and the content manager, passes the chosen file to
 * FindResDir, loads one root object into Renderer.Meshes, empties both side lists and requests a
 * repaint. Only OpenModel refills the lists, using GetAnimations to collect animation names
 * recursively. Selecting an animation starts the timer, and each tick hands the selected name to
 * every mesh; selecting a LOD sets CurrentLod on every TFModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace TFMV
{
	class MainForm : Form
	{
		public GLRenderer Renderer;
		public ListBox Lods;
		public ListBox Animations;

		OpenFileDialog openModel;
		OpenFileDialog openGroup;
		OpenFileDialog openMesh;

		/// <summary>
		/// A Windows Forms timer, so its Tick handler runs on the UI thread along with the list and
		/// menu events.
		/// </summary>
		Timer animationTimer;

		public MainForm()
		{
			SuspendLayout();

			Text = "Train Fever Model Viewer 0.3.2 by Fenbetia";
			Width = 800;
			Height = 600;
			WindowState = FormWindowState.Maximized;

			Renderer = new GLRenderer();
			Renderer.Dock = DockStyle.Fill;
			// Added before the side panel and menu so that, when docking is laid out, the Fill
			// control takes only the space they leave.
			Controls.Add(Renderer);

			openModel = new OpenFileDialog();
			openModel.CheckFileExists = true;
			openModel.AddExtension = true;
			openModel.DefaultExt = "mdl";
			openModel.Filter = "Train Fever Model (*.mdl)|*.mdl|All files (*.*)|*.*";
			// Loading runs inside FileOk, after the user confirms a file, so the menu handlers
			// ignore what ShowDialog returns.
			openModel.FileOk += (sender, e) => OpenModel(openModel.FileName);

			openGroup = new OpenFileDialog();
			openGroup.CheckFileExists = true;
			openGroup.AddExtension = true;
			openGroup.DefaultExt = "grp";
			openGroup.Filter = "Train Fever Group (*.grp)|*.grp|All files (*.*)|*.*";
			openGroup.FileOk += (sender, e) => OpenGroup(openGroup.FileName);

			openMesh = new OpenFileDialog();
			openMesh.CheckFileExists = true;
			openMesh.AddExtension = true;
			openMesh.DefaultExt = "msh";
			openMesh.Filter = "Train Fever Mesh (*.msh)|*.msh|All files (*.*)|*.*";
			openMesh.FileOk += (sender, e) => OpenMesh(openMesh.FileName);

			Panel pSide = new Panel();
			pSide.Dock = DockStyle.Left;
			pSide.Width = 300;
			pSide.Padding = new Padding(10);

			GroupBox gAnim = new GroupBox();
			gAnim.Text = Strings.Animations;
			gAnim.Dock = DockStyle.Top;
			gAnim.Height = 200;
			gAnim.Padding = new Padding(10);

			Animations = new ListBox();
			Animations.Dock = DockStyle.Fill;
			// An empty selection stops the timer and any selection starts it. The timer is only
			// created further down the constructor, but this handler runs only on user input after
			// construction.
			Animations.SelectedIndexChanged += (sender, e) =>
			{
				if (Animations.SelectedIndices.Count == 0)
					animationTimer.Stop();
				else
					animationTimer.Start();
			};
			gAnim.Controls.Add(Animations);

			pSide.Controls.Add(gAnim);

			GroupBox gLods = new GroupBox();
			gLods.Text = Strings.Lods;
			gLods.Dock = DockStyle.Top;
			gLods.Height = 200;
			gLods.Padding = new Padding(10);

			Lods = new ListBox();
			Lods.Dock = DockStyle.Fill;
			// Single selection keeps SelectedIndex equal to one LOD index, which matches the order
			// in which OpenModel adds entries from model.Lods.
			Lods.SelectionMode = SelectionMode.One;
			Lods.SelectedIndexChanged += (sender, e) =>
			{
				if (Lods.SelectedIndices.Count == 0)
					return;
				// The same index goes to every TFModel in the renderer; group and mesh roots are
				// skipped.
				foreach (ITFMesh mesh in Renderer.Meshes)
					if (mesh is TFModel)
						(mesh as TFModel).CurrentLod = Lods.SelectedIndex;
				Renderer.Invalidate();
			};
			gLods.Controls.Add(Lods);

			pSide.Controls.Add(gLods);

			Controls.Add(pSide);

			MenuStrip mMenu = new MenuStrip();
			ToolStripMenuItem mFile = (ToolStripMenuItem)mMenu.Items.Add(Strings.File);
			mFile.DropDownItems.Add(Strings.OpenModel, null, (sender, e) => openModel.ShowDialog());
			mFile.DropDownItems.Add(Strings.OpenGroup, null, (sender, e) => openGroup.ShowDialog());
			mFile.DropDownItems.Add(Strings.OpenMesh, null, (sender, e) => openMesh.ShowDialog());
			mFile.DropDownItems.Add(new ToolStripSeparator());
			mFile.DropDownItems.Add(Strings.Exit, null, (sender, e) => Application.Exit());

			ToolStripMenuItem mRendering = (ToolStripMenuItem)mMenu.Items.Add(Strings.Rendering);

			ToolStripMenuItem mDrawMode = (ToolStripMenuItem)mRendering.DropDownItems.Add(Strings.Mode, null);

			ToolStripMenuItem mDrawWire = (ToolStripMenuItem)mDrawMode.DropDownItems.Add(Strings.Wireframe, null);
			ToolStripMenuItem mDrawSolid = (ToolStripMenuItem)mDrawMode.DropDownItems.Add(Strings.Solid, null);
			ToolStripMenuItem mDrawSolidWire = (ToolStripMenuItem)mDrawMode.DropDownItems.Add(Strings.SolidWireframe, null);
			// The three mode items behave as a radio group: each click checks its own item and
			// clears the other two before setting Renderer.Mode.
			mDrawWire.Click += (sender, e) =>
			{
				mDrawWire.Checked = true;
				mDrawSolid.Checked = false;
				mDrawSolidWire.Checked = false;
				Renderer.Mode = GLRenderer.DrawingMode.Wireframe;
				Renderer.Invalidate();
			};
			mDrawSolid.Click += (sender, e) =>
			{
				mDrawWire.Checked = false;
				mDrawSolid.Checked = true;
				mDrawSolidWire.Checked = false;
				Renderer.Mode = GLRenderer.DrawingMode.Solid;
				Renderer.Invalidate();
			};
			mDrawSolidWire.Click += (sender, e) =>
			{
				mDrawWire.Checked = false;
				mDrawSolid.Checked = false;
				mDrawSolidWire.Checked = true;
				Renderer.Mode = GLRenderer.DrawingMode.SolidWireframe;
				Renderer.Invalidate();
			};
			// Only the check mark is set here; Renderer.Mode keeps whatever value GLRenderer
			// starts with.
			mDrawSolid.Checked = true;

			mRendering.DropDownItems.Add(new ToolStripSeparator());

			ToolStripMenuItem mDrawOrigin = (ToolStripMenuItem)mRendering.DropDownItems.Add(Strings.DrawOrigin, null);
			mDrawOrigin.Click += (sender, e) =>
			{
				mDrawOrigin.Checked = !mDrawOrigin.Checked;
				Renderer.DrawOrigin = !Renderer.DrawOrigin;
				Renderer.Invalidate();
			};
			mDrawOrigin.Checked = true;
			ToolStripMenuItem mDrawBB = (ToolStripMenuItem)mRendering.DropDownItems.Add(Strings.DrawBB, null);
			mDrawBB.Click += (sender, e) =>
			{
				mDrawBB.Checked = !mDrawBB.Checked;
				Renderer.DrawBB = !Renderer.DrawBB;
				Renderer.Invalidate();
			};
			mDrawBB.Checked = true;
			ToolStripMenuItem mLighting = (ToolStripMenuItem)mRendering.DropDownItems.Add(Strings.Lighting, null);
			mLighting.Click += (sender, e) =>
			{
				mLighting.Checked = !mLighting.Checked;
				Renderer.Lighting = !Renderer.Lighting;
				Renderer.Invalidate();
			};
			mLighting.Checked = true;

			Controls.Add(mMenu);

			animationTimer = new Timer();
			animationTimer.Interval = 33; // roughly 30 FPS
			animationTimer.Tick += (sender, e) =>
			{
				foreach (ITFMesh mesh in Renderer.Meshes)
					mesh.SetCurrentAnimation(Animations.Text, animationTimer.Interval);

				Renderer.Invalidate();
			};

			// Passing true lays out the docked controls added while layout was suspended.
			ResumeLayout(true);
		}

		public void OpenMesh(string FileName)
		{
			// The old root object is dropped and the content cache cleared before FindResDir and
			// the load run.
			Program.MainForm.Renderer.ClearMeshes();
			Program.ContentManager.Clear();
			Program.ContentManager.FindResDir(FileName);
			Program.MainForm.Renderer.Meshes.Add(Program.ContentManager.LoadMesh(FileName));

			// Mesh and group files have no LOD or animation entries, so both lists stay empty
			// after this load.
			Lods.Items.Clear();
			Animations.Items.Clear();

			Renderer.Invalidate();
		}

		public void OpenGroup(string FileName)
		{
			Program.MainForm.Renderer.ClearMeshes();
			Program.ContentManager.Clear();
			Program.ContentManager.FindResDir(FileName);
			Program.MainForm.Renderer.Meshes.Add(Program.ContentManager.LoadGroup(FileName));

			Lods.Items.Clear();
			Animations.Items.Clear();

			Renderer.Invalidate();
		}

		public void OpenModel(string FileName)
		{
			Program.MainForm.Renderer.ClearMeshes();
			Program.ContentManager.Clear();
			Program.ContentManager.FindResDir(FileName);
			TFModel model = Program.ContentManager.LoadModel(FileName);
			Program.MainForm.Renderer.Meshes.Add(model);

			Lods.Items.Clear();
			Animations.Items.Clear();
			// Each entry shows a LOD's visibility range. For example, VisibleFrom 0 and VisibleTo
			// 500 give "0 - 500 " followed by Strings.LodMeters.
			foreach (TFModel.Lod lod in model.Lods)
			{
				Lods.Items.Add(String.Format("{0} - {1} {2}", lod.VisibleFrom, lod.VisibleTo, Strings.LodMeters));
				// Contains skips names already listed, so an animation that appears in several
				// LODs shows up only once.
				foreach (string s in GetAnimations(lod))
					if (!Animations.Items.Contains(s))
						Animations.Items.Add(s);
			}

			Renderer.Invalidate();
		}

		/// <summary>
		/// Lazily walks the object tree: a TFModel yields from its Lods, a Lod or TFGroup yields
		/// from each child mesh, and a TFMesh yields its Animations keys. Names can repeat, and
		/// other types yield nothing.
		/// </summary>
		public IEnumerable<string> GetAnimations(ITFMesh Mesh)
		{
			if (Mesh is TFModel)
			{
				TFModel model = Mesh as TFModel;
				foreach (TFModel.Lod lod in model.Lods)
					foreach (string s in GetAnimations(lod))
						yield return s;
			}
			else if (Mesh is TFModel.Lod)
			{
				TFModel.Lod lod = Mesh as TFModel.Lod;
				// The Matrix4 key is the child's transform; only the child mesh is needed to
				// collect names.
				foreach(KeyValuePair<Matrix4, ITFMesh> kvp in lod.Meshes)
					foreach (string s in GetAnimations(kvp.Value))
						yield return s;
			}
			else if (Mesh is TFGroup)
			{
				TFGroup group = Mesh as TFGroup;
				foreach (KeyValuePair<Matrix4, ITFMesh> kvp in group.Meshes)
					foreach (string s in GetAnimations(kvp.Value))
						yield return s;
			}
			else if (Mesh is TFMesh)
			{
				TFMesh mesh = Mesh as TFMesh;
				foreach (string s in mesh.Animations.Keys)
					yield return s;
			}
		}

		public void PopulateModelGraph(TreeNode Node, ITFMesh Model)
		{
		}
	}
}
