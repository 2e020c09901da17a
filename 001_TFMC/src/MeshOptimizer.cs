using System;
using System.Collections.Generic;
using System.Linq;
using TFlib;

namespace TFMC {
    public class MeshOptimizer {
        /// <summary>
        /// Either mesh may be null and the other is returned unchanged; two nulls throw. B's
        /// submeshes are changed in place, so B must not be used after joining.
        /// </summary>
        public Mesh Join(Mesh A, Mesh B) {
            if (A == null && B == null) throw new ArgumentException();
            else if (A == null && B != null) return B;
            else if (A != null && B == null) return A;

            Mesh mesh = new Mesh(A.Position.Concat(B.Position), A.Normal.Concat(B.Normal), A.UV.Concat(B.UV), A.Tangent.Concat(B.Tangent),
                                 A.SubMeshes.Concat(B.SubMeshes.Select(subMesh => {
                // B's indexes are offset by the length of A's lists, so with 10 positions in A,
                // B's index 0 becomes 10.
                subMesh.PositionIndexes = subMesh.PositionIndexes.Select(i => i + A.Position.Length).ToArray();
                subMesh.NormalIndexes = subMesh.NormalIndexes.Select(i => i + A.Normal.Length).ToArray();
                subMesh.UVIndexes = subMesh.UVIndexes.Select(uvChannel => uvChannel.Select(i => i + A.UV.Count).ToArray()).ToList();
                subMesh.TangentIndexes = subMesh.TangentIndexes.Select(i => i + A.Tangent.Length).ToArray();
                return subMesh;
            })),
                                 A.Animations.Concat(B.Animations));

            return mesh;
        }

        public IEnumerable<Mesh> Optimize(IEnumerable<Mesh> Meshes) {
            Mesh joined = null;
            foreach(var mesh in Meshes) {
                // Only meshes without animations are merged into one; animated meshes pass through
                // unchanged ahead of the merged mesh, which comes last.
                if (mesh.Animations.Count == 0) {
                    joined = this.Join(joined, mesh);
                } else {
                    yield return mesh;
                }
            }

            if (joined != null) yield return joined;
        }
    }
}
