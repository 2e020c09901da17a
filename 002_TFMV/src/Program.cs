using System;
using System.Windows.Forms;
using System.Reflection;

namespace TFMV
{
	class Program
	{
		public static ContentManager ContentManager;
		public static MainForm MainForm;

		static Program()
		{
			// Dependency assemblies that cannot be found are loaded from an x64 or x86 subfolder
			// chosen by the process bitness, with paths relative to the working directory.
			System.AppDomain.CurrentDomain.AssemblyResolve +=
				(sender, e) =>
				{
					string name = new AssemblyName(e.Name).Name;
					string path;

					if (Environment.Is64BitProcess)
					{
						path = System.IO.Path.Combine("x64", name + ".dll");
						if (System.IO.File.Exists(path))
							return Assembly.LoadFrom(path);
					}
					else
					{
						path = System.IO.Path.Combine("x86", name + ".dll");
						if (System.IO.File.Exists(path))
							return Assembly.LoadFrom(path);
					}

					// Returning null lets the runtime report the assembly as not found.
					return null;
				};
		}

		[STAThread]
		static void Main(string[] Args)
		{
			ContentManager = new ContentManager();
			// The form must be assigned to this static field before it runs, because the open
			// methods reach the renderer through it.
			using (MainForm = new MainForm())
			{
				Application.EnableVisualStyles();
				Application.Run(MainForm);
			}
		}
	}
}
