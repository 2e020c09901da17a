/*
 * Reads a model through Assimp and yields one TFlib mesh per mesh that a scene node references.
 * Import loads the file with steps that triangulate and fill in normals, tangents and UVs, then
 * walks the node tree, folding each node's transform into its parent's, with the axis matrix at
 * the root. The walk is lazy and runs only as the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using Assimp;
using TFlib;

namespace TFMC {
    public class AssImpImporter : IImporter, IDisposable {
        private AssimpContext context;
        /// <summary>
        /// With OpenTK's row-vector Transform, a point (1, 2, 3) becomes (-3, -1, 2); the
        /// exporter's transposed copy maps it back.
        /// </summary>
        private readonly Matrix4 baseTransform = new Matrix4(0, -1, 0, 0,
                                                             0, 0, 1, 0,
                                                             -1, 0, 0, 0,
                                                             0, 0, 0, 1);

        public AssImpImporter() {
            this.context = new AssimpContext();
        }

        private TFlib.Mesh ImportMesh(Scene Scene, Assimp.Mesh Mesh, Matrix4 Transform) {
            // One submesh covers the whole mesh and flags all four attributes; its name and
            // material go into MetaData.
            SubMesh subMesh = new SubMesh(VertexAttrib.Position | VertexAttrib.Normal | VertexAttrib.UV | VertexAttrib.Tangent, Mesh.GetIndices(), Mesh.TextureCoordinateChannelCount, "");
            subMesh.MetaData["Name"] = Mesh.Name;
            // The material name is stored only when MaterialIndex lies within the scene's
            // materials.
            if (Mesh.MaterialIndex >= 0 && Mesh.MaterialIndex < Scene.MaterialCount) subMesh.MetaData["Material"] = Scene.Materials[Mesh.MaterialIndex].Name;
            // Positions transform with w 1, normals with w 0; tangents transform as directions,
            // then get w 1.
            return new TFlib.Mesh(Mesh.Vertices.Select(v => Vector4.Transform(v.ToVector4(1), Transform).Xyz),
                                  Mesh.Normals.Select(v => Vector4.Transform(v.ToVector4(0), Transform).Xyz),
                                  Enumerable.Range(0, Mesh.TextureCoordinateChannelCount).Select(i => Mesh.TextureCoordinateChannels[i].Select(v => v.ToVector3().Xy).ToArray()),
                                  Mesh.Tangents.Select(v => new Vector4(Vector4.Transform(v.ToVector4(0), Transform).Xyz, 1)),
                                  new [] { subMesh },
                                  new TFlib.Animation[0]);
        }

        private IEnumerable<TFlib.Mesh> Import(Scene Scene, Node Node, Matrix4 Transform) {
            // The node's own transform comes first in the product, so it applies before its
            // parents' transforms and the axis matrix.
            Transform = Node.Transform.ToMatrix4() * Transform;

            // Meshes under child nodes are yielded before this node's own meshes.
            if (Node.HasChildren) foreach (Node node in Node.Children) foreach (TFlib.Mesh mesh in this.Import(Scene, node, Transform)) yield return mesh;

            if (Node.HasMeshes) foreach (Assimp.Mesh mesh in Node.MeshIndices.Select(i => Scene.Meshes[i])) yield return this.ImportMesh(Scene, mesh, Transform);
        }

        public IEnumerable<TFlib.Mesh> Import(string FileName) {
            // OptimizeGraph may merge nodes, which changes how meshes group.
            Scene scene = this.context.ImportFile(FileName,
                                                  PostProcessSteps.CalculateTangentSpace |
                                                  PostProcessSteps.Triangulate |
                                                  PostProcessSteps.GenerateNormals |
                                                  PostProcessSteps.SortByPrimitiveType |
                                                  PostProcessSteps.GenerateUVCoords |
                                                  PostProcessSteps.OptimizeGraph);
            return this.Import(scene, scene.RootNode, this.baseTransform);
        }

        public void Dispose() {
            this.context.Dispose();
        }
    }
}
