/*
 * Builds test meshes in memory or as OBJ text, converts them by starting the built TFMC.exe under
 * Mono, and checks the written files by reading them back with TrainFeverImporter or as text. Quad
 * and Animations supply the meshes, and TestFile places every file in a temporary directory of the
 * test's own. Run fails the test on a nonzero exit code or after 60 seconds. The later tests call
 * TrainFeverExporter and MeshOptimizer directly to pin down the byte counts and offsets in the
 * .msh text, how Join offsets indexes, and how Optimize treats animated meshes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OpenTK;
using TFlib;
using TFMC;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The converter run as users run it, the built TFMC.exe under Mono, then the rules its work
    /// rests on.
    /// </summary>
    public class ConverterTests
    {
        /// <summary>
        /// A new directory under the temp path with a GUID in its name; xUnit builds a new instance
        /// for each test, so each test writes into its own directory.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tfmc-tests-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Two groups, each with its own texture coordinates.
        /// </summary>
        const string TwoGroups = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 2 0 0\nv 3 0 0\nv 3 1 0\n" +
                                 "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nvt 0.25 0.25\nvt 0.75 0.25\nvt 0.75 0.75\nvn 0 0 1\n" +
                                 "g first\nf 1/1/1 2/2/1 3/3/1\nf 1/1/1 3/3/1 4/4/1\ng second\nf 5/5/1 6/6/1 7/7/1\n";

        /// <summary>
        /// Runs TFMC.exe with a closed standard input, as Main ends with Console.ReadKey.
        /// </summary>
        static string Run(params string[] Args)
        {
            // Each argument is wrapped in double quotes so a path with spaces stays one argument;
            // the assembly of TFMC.Program is the executable that Mono runs.
            var start = new ProcessStartInfo("mono", "\"" + typeof(TFMC.Program).Assembly.Location + "\" " + string.Join(" ", Args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Close();
                // Standard output is read to its end before the wait, so the process cannot stall
                // on a full output pipe.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                // On a nonzero exit code, the captured output becomes the failure message.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        string TestFile(string Name)
        {
            return Path.Combine(dir, Name);
        }

        /// <summary>
        /// A square in the XZ plane facing +Y, two triangles, with one UV channel.
        /// </summary>
        public static TFlib.Mesh Quad(float Size, params Animation[] Animations)
        {
            // Corners lie at plus or minus Size on X and Z, all at Y = 0, so Quad(2) spans 4 units
            // a side.
            var positions = new[] { new Vector3(-Size, 0, -Size), new Vector3(Size, 0, -Size), new Vector3(Size, 0, Size), new Vector3(-Size, 0, Size) };
            var uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            // The same six indexes, triangles 0-1-2 and 0-2-3, go to the position, normal and UV0
            // lists; the empty tangent array leaves TangentIndexes empty, so no tangent attribute
            // is active.
            var subMesh = new SubMesh(VertexAttrib.Position | VertexAttrib.Normal | VertexAttrib.UV0, new[] { 0, 1, 2, 0, 2, 3 }, 1, "quad");
            return new TFlib.Mesh(positions, Enumerable.Repeat(Vector3.UnitY, 4), new[] { uv }, new Vector4[0], new[] { subMesh }, Animations);
        }

        /// <summary>
        /// A KEYFRAME animation turning 90 degrees and rising 2 by 1000 ms, and a KEYFRAME_MATRIX
        /// one turning 90 degrees about Z, then moving 2.5 along X by then; both are back at rest
        /// at 2000 ms.
        /// </summary>
        public static Animation[] Animations()
        {
            var keyFrame = new KeyFrameAnimation();
            keyFrame.Frames.Add(new KeyFrameAnimationFrame { Time = 0 });
            keyFrame.Frames.Add(new KeyFrameAnimationFrame { Time = 1000, Rotation = new Vector3(90, 0, 0), Translation = new Vector3(0, 0, 2) });
            keyFrame.Frames.Add(new KeyFrameAnimationFrame { Time = 2000 });
            var matrix = new Animation { AnimationType = "KEYFRAME_MATRIX" };
            foreach (int time in new[] { 0, 1000, 2000 })
                matrix.Frames.Add(new KeyFrameMatrixAnimationFrame { Time = time, Transformation = time == 1000 ? Matrix4.CreateRotationZ(MathHelper.PiOver2) * Matrix4.CreateTranslation(2.5f, 0, 0) : Matrix4.Identity });
            return new[] { keyFrame, matrix };
        }

        [Fact]
        public void NoArgumentsPrintsTheUsage()
        {
            Assert.Contains("Usage: TFMC -i <input files> -o <output file>", Run());
        }

        [Fact]
        public void NoInputFilePrintsInputFileNotSpecified()
        {
            Assert.Contains("Input file not specified", Run("-i"));
        }

        [Fact]
        public void ObjBecomesOneMshNextToItWithEachGroupsUVs()
        {
            File.WriteAllText(TestFile("two.obj"), TwoGroups);

            // A trailing -o names nothing, so the output goes beside the input.
            string output = Run("-i", TestFile("two.obj"), "-o");

            Assert.Contains("[ASSIMP] Info", output);
            TFlib.Mesh mesh = new TrainFeverImporter().Import(TestFile("two.msh")).Single();
            Assert.Equal(2, mesh.SubMeshes.Count);
            // Submesh 1 is group second; its UV indexes must lead to the fifth to seventh vt
            // values, not to those of the first group.
            Assert.Equal(new[] { new Vector2(0.25f, 0.25f), new Vector2(0.75f, 0.25f), new Vector2(0.75f, 0.75f) }, mesh.SubMeshes[1].UVIndexes[0].Select(i => mesh.UV[0][i]));
            // The importer turns the file's Y up into the game's Z up.
            Assert.Equal(new Vector3(0, -3, 1), mesh.Position[mesh.SubMeshes[1].PositionIndexes[2]]);
        }

        [Fact]
        public void MshBecomesObjAndDaeByTheOutputsExtension()
        {
            new TrainFeverExporter().Export(TestFile("quad.msh"), Quad(1));

            Run("-i", TestFile("quad.msh"), "-o", TestFile("quad.obj"));
            Run("-i", TestFile("quad.msh"), "-o", TestFile("quad.dae"));

            string obj = File.ReadAllText(TestFile("quad.obj"));
            Assert.Contains("vt 1 1 0", obj);
            // Two triangles give two face lines in the OBJ and a polylist of count 2 in the DAE.
            Assert.Equal(2, obj.Split('\n').Count(line => line.StartsWith("f ")));
            Assert.Contains("<polylist count=\"2\"", File.ReadAllText(TestFile("quad.dae")));
        }

        [Fact]
        public void MshBecomesTheSameMsh()
        {
            new TrainFeverExporter().Export(TestFile("a.msh"), Quad(1));

            Run("-i", TestFile("a.msh"), "-o", TestFile("b.msh"));

            // Reading a .msh and writing it back must reproduce its binary blob byte for byte.
            Assert.Equal(File.ReadAllBytes(TestFile("a.msh.blob")), File.ReadAllBytes(TestFile("b.msh.blob")));
        }

        [Fact]
        public void SeveralInputsAreJoinedIntoOneMesh()
        {
            File.WriteAllText(TestFile("two.obj"), TwoGroups);
            new TrainFeverExporter().Export(TestFile("quad.msh"), Quad(1));

            Run("-i", TestFile("two.obj"), TestFile("quad.msh"), "-o", TestFile("all.msh"));

            TFlib.Mesh mesh = new TrainFeverImporter().Import(TestFile("all.msh")).Single();
            Assert.Equal(3, mesh.SubMeshes.Count);
            // Nine positions come from the OBJ's two groups and four from the quad.
            Assert.Equal(9 + 4, mesh.Position.Length);
        }

        [Fact]
        public void ExportWritesByteCountsAndOffsetsThatImportReadsBack()
        {
            TFlib.Mesh quad = Quad(1);

            new TrainFeverExporter().Export(TestFile("q.msh"), quad);

            string text = File.ReadAllText(TestFile("q.msh"));
            // Six indexes of 4 bytes make each index list 24 bytes, with position's at 0 and uv0's
            // at 48. Vertex data follows at 72: 4 positions of 3 floats take 48 bytes, and uv0, 4
            // pairs of floats, takes 32 bytes at 168, ending at 200, the blob's full length.
            Assert.Contains("position = { count = 24, offset = 0, }", text);
            Assert.Contains("uv0 = { count = 24, offset = 48, }", text);
            Assert.Contains("position = { count = 48, numComp = 3, offset = 72, }", text);
            Assert.Contains("uv0 = { count = 32, numComp = 2, offset = 168, }", text);
            Assert.DoesNotContain("tangent", text);
            Assert.Equal(200, new FileInfo(TestFile("q.msh.blob")).Length);
            TFlib.Mesh read = new TrainFeverImporter().Import(TestFile("q.msh")).Single();
            Assert.Equal(quad.Position, read.Position);
            Assert.Equal(quad.UV[0], read.UV[0]);
            Assert.Equal(quad.SubMeshes[0].NormalIndexes, read.SubMeshes[0].NormalIndexes);
            Assert.Equal(VertexAttrib.Position | VertexAttrib.Normal | VertexAttrib.UV0, read.SubMeshes[0].ActiveVertexAttribs);
        }

        [Fact]
        public void JoinOffsetsEachIndexByTheLengthOfItsListAndChannel()
        {
            Func<TFlib.Mesh> withoutUV = () => { TFlib.Mesh mesh = Quad(1); mesh.UV.Clear(); return mesh; };

            // joined is Quad(1), then Quad(2), then a quad without UVs: 4 + 4 + 4 positions, but
            // only 4 + 4 UVs.
            TFlib.Mesh joined = new MeshOptimizer().Join(new MeshOptimizer().Join(Quad(1), Quad(2)), withoutUV());
            TFlib.Mesh uvLast = new MeshOptimizer().Join(withoutUV(), Quad(2));

            Assert.Equal(12, joined.Position.Length);
            Assert.Equal(8, joined.UV.Single().Length);
            // Quad(2)'s indexes move past Quad(1)'s 4 positions and 4 UVs; the third quad's normal
            // indexes move past 8 normals.
            Assert.Equal(new[] { 4, 5, 6, 4, 6, 7 }, joined.SubMeshes[1].PositionIndexes);
            Assert.Equal(new[] { 4, 5, 6, 4, 6, 7 }, joined.SubMeshes[1].UVIndexes.Single());
            Assert.Equal(new[] { 8, 9, 10, 8, 10, 11 }, joined.SubMeshes[2].NormalIndexes);
            // When the mesh without UVs comes first, 0 UVs precede those of Quad(2), so its UV
            // indexes stay unchanged.
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, uvLast.SubMeshes[1].UVIndexes.Single());
            Assert.Equal(4, uvLast.UV.Single().Length);
        }

        [Fact]
        public void OptimizeJoinsMeshesWithoutAnimationsAndPassesAnimatedOnesApart()
        {
            TFlib.Mesh animated = Quad(3, Animations());

            var meshes = new MeshOptimizer().Optimize(new[] { Quad(1), animated, Quad(2) }).ToList();

            // The animated quad comes out unchanged and first, followed by one mesh that joins
            // Quad(1) and Quad(2) with their two submeshes.
            Assert.Same(animated, meshes[0]);
            Assert.Equal(2, meshes[1].SubMeshes.Count);
            Assert.Equal(2, meshes.Count);
        }
    }
}
