/*
 * Console converter: reads input files after -i and an optional output after -o, imports each
 * file, joins meshes, and exports. Files ending ".msh" go through the TrainFever importer and
 * exporter, others through Assimp. Animation-free meshes merge into one; if more than one mesh
 * remains, each is written to its own numbered file. Assimp's log goes to the console while
 * running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using Assimp;

namespace TFMC {
    public static class Program {
        /// <summary>
        /// Held in a static field so the attached stream stays alive until it is detached at the
        /// end.
        /// </summary>
        private static LogStream log;
        private static LoggingCallback g;

        enum ArgsParseMode {
            Default,
            InputFileNames
        }

        static void Main(string[] Args) {
            if (Args.Length == 0) {
                Console.WriteLine("Usage: TFMC -i <input files> -o <output file>");
                Console.ReadKey(true);
                return;
            }

            List<string> inputFiles = new List<string>();
            string outputFile = "";

            ArgsParseMode mode = ArgsParseMode.Default;
            for (int i = 0; i < Args.Length; i++) {
                if (mode == ArgsParseMode.Default) {
                    // A flag as the last argument is ignored, since -o needs a following value;
                    // other arguments outside a -i list are skipped.
                    if (i < Args.Length - 1) {
                        if (Args[i] == "-i") {
                            mode = ArgsParseMode.InputFileNames;
                        } else if (Args[i] == "-o") {
                            // The next argument is taken as the output name even if it starts with
                            // "-".
                            i += 1;
                            outputFile = Args[i];
                        }
                    }
                } else if (mode == ArgsParseMode.InputFileNames) {
                    // An argument starting with "-" ends the input list; stepping i back makes the
                    // default branch read it again. "-i a.obj b.obj -o out.msh" gives inputs a.obj
                    // and b.obj and output out.msh.
                    if (Args[i].StartsWith("-")) {
                        mode = ArgsParseMode.Default;
                        i--;
                    } else {
                        inputFiles.Add(Args[i]);
                    }
                }
            }

            if (inputFiles.Count == 0) {
                Console.WriteLine("Input file not specified");
                Console.ReadKey(true);
                return;
            }

            if (outputFile == "") {
                // With no -o, "models/a.obj" as first input gives "models/a.msh".
                outputFile = Path.Combine(Path.GetDirectoryName(inputFiles[0]), Path.GetFileNameWithoutExtension(inputFiles[0]) + ".msh");
            }

            Program.log = new LogStream((message, userdata) => { Console.Write("[{0}] [ASSIMP] {1}", DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), message); });
            Program.log.Attach();

            AssImpImporter ai = new AssImpImporter();
            AssImpExporter ae = new AssImpExporter();

            TrainFeverImporter ti = new TrainFeverImporter();
            TrainFeverExporter te = new TrainFeverExporter();

            var opt = new MeshOptimizer();

            List<TFlib.Mesh> meshes = new List<TFlib.Mesh>();
            foreach (string inputFile in inputFiles) {
                Console.WriteLine("[{0}] Importing {1}", DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), inputFile);
                // The test is case-sensitive, so "A.MSH" goes to Assimp.
                if (inputFile.EndsWith(".msh")) meshes.AddRange(ti.Import(inputFile));
                else meshes.AddRange(ai.Import(inputFile));
            }

            // Animated meshes come back unchanged, then the joined static mesh last.
            meshes = opt.Optimize(meshes).ToList();

            if (meshes.Count == 1) {
                Console.WriteLine("[{0}] Exporting {1}", DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), outputFile);
                if (outputFile.EndsWith(".msh")) te.Export(outputFile, meshes[0]);
                else ae.Export(outputFile, meshes[0]);
            } else {
                for (int i = 0; i < meshes.Count; i++) {
                    // For three meshes, "out.msh" becomes "out_0.msh", "out_1.msh" and
                    // "out_2.msh"; with none, nothing is written.
                    string outputFileActual = Path.Combine(Path.GetDirectoryName(outputFile), Path.GetFileNameWithoutExtension(outputFile) + "_" + i + Path.GetExtension(outputFile));
                    Console.WriteLine("[{0}] Exporting {1}", DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), outputFileActual);
                    if (outputFileActual.EndsWith(".msh")) te.Export(outputFileActual, meshes[i]);
                    else ae.Export(outputFileActual, meshes[i]);
                }
            }

            // The stream is detached from Assimp before it is disposed.
            Program.log.Detach();
            Program.log.Dispose();

            Console.WriteLine("[{0}] Done", DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
            Console.ReadKey(true);
        }
    }
}
