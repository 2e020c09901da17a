/*
 * Writes a TFlib mesh to any file format Assimp can export. Export gets a scene from the Assimp
 * context, turns each submesh into an Assimp triangle mesh through a fixed axis matrix, then picks
 * the export format from the file name's extension. The context lives from the constructor until
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Assimp;
using TFlib;

namespace TFMC {
    public class AssImpExporter : IExporter, IDisposable {
        private AssimpContext context;
        private OpenTK.Matrix4 baseTransform;

        public AssImpExporter() {
            this.context = new AssimpContext();
            // The matrix only swaps and negates axes, so its transpose is its inverse; transposed,
            // it undoes the axis change the importer makes with the same numbers.
            this.baseTransform = new OpenTK.Matrix4(0, -1, 0, 0,
                                                    0, 0, 1, 0,
                                                    -1, 0, 0, 0,
                                                    0, 0, 0, 1);
            this.baseTransform.Transpose();
        }

        public void Export(string FileName, TFlib.Mesh Mesh) {
            // Importing a two-line OBJ text from memory yields a Scene from the context; its root
            // node is replaced below.
            Stream fake_input = new System.IO.MemoryStream(Encoding.Unicode.GetBytes("g 1\r\ng\r\n"));
            Scene scene = this.context.ImportFileFromStream(fake_input, "obj");
            fake_input.Dispose();

            int unnamed = 0;

            scene.RootNode = new Node();
            for (int i = 0; i < Mesh.SubMeshes.Count; i++) {
                SubMesh subMesh = Mesh.SubMeshes[i];

                Assimp.Mesh aiMesh;
                // Null or blank names become "0", "1" and so on, counting only unnamed submeshes.
                if (subMesh.Name != null && subMesh.Name.Trim() != "") aiMesh = new Assimp.Mesh(subMesh.Name, PrimitiveType.Triangle);
                else aiMesh = new Assimp.Mesh((unnamed++).ToString(), PrimitiveType.Triangle);

                if (subMesh.ActiveVertexAttribs.HasFlag(TFlib.VertexAttrib.Position)) {
                    // Each submesh gets the whole mesh's vertex lists, which its indexes point
                    // into; positions take w 1 as points, normals w 0 as directions.
                    foreach (var vertex in Mesh.Position) aiMesh.Vertices.Add(Conversion.ToVector3D(OpenTK.Vector4.Transform(new OpenTK.Vector4(vertex, 1), this.baseTransform).Xyz));

                    // UV channel n fills Assimp channel n, with Z set to 0.
                    for (int uv = 0; uv < Mesh.UV.Count; uv++) foreach (var vertex in Mesh.UV[uv]) aiMesh.TextureCoordinateChannels[uv].Add(Conversion.ToVector3D(vertex, 0));

                    foreach (var normal in Mesh.Normal) aiMesh.Normals.Add(Conversion.ToVector3D(OpenTK.Vector4.Transform(new OpenTK.Vector4(normal, 0), this.baseTransform).Xyz));
                    foreach (var tang in Mesh.Tangent) aiMesh.Tangents.Add(Conversion.ToVector3D(OpenTK.Vector4.Transform(tang, this.baseTransform).Xyz));
                }

                // Faces are read from PositionIndexes three at a time.
                if (subMesh.ActiveVertexAttribs.HasFlag(TFlib.VertexAttrib.Position)) aiMesh.SetIndices(subMesh.PositionIndexes, 3);

                scene.Meshes.Add(aiMesh);
                scene.RootNode.MeshIndices.Add(i);
            }

            // The extension without its dot picks the Assimp export format, so "a.obj" exports as
            // "obj", and one that is no format id picks the format writing it, so "a.dae" exports
            // as "collada"; a name with no extension fails at Substring.
            string extension = Path.GetExtension(FileName).Substring(1);
            // Exact format-id matches sort first, since false orders before true, so they win over
            // a file-extension match; First throws if nothing matches.
            string format = this.context.GetSupportedExportFormats().OrderBy(f => f.FormatId != extension).First(f => f.FormatId == extension || f.FileExtension == extension).FormatId;
            this.context.ExportFile(scene, FileName, format, PostProcessSteps.Triangulate);
        }

        public void Dispose() {
            this.context.Dispose();
        }
    }
}
