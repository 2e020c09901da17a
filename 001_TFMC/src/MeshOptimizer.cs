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

            return new Mesh(A.Position.Concat(B.Position), A.Normal.Concat(B.Normal), Enumerable.Range(0, Math.Max(A.UV.Count, B.UV.Count)).Select(uv => (uv < A.UV.Count ? A.UV[uv] : new OpenTK.Vector2[0]).Concat(uv < B.UV.Count ? B.UV[uv] : new OpenTK.Vector2[0]).ToArray()), A.Tangent.Concat(B.Tangent),
                            A.SubMeshes.Concat(B.SubMeshes.Select(subMesh => {
                // B's indexes are offset by the length of A's lists, so with 10 positions in A,
                // B's index 0 becomes 10; UV channels are joined one by one, each index offset by
                // the length of A's list in the same channel.
                subMesh.PositionIndexes = subMesh.PositionIndexes.Select(i => i + A.Position.Length).ToArray();
                subMesh.NormalIndexes = subMesh.NormalIndexes.Select(i => i + A.Normal.Length).ToArray();
                subMesh.UVIndexes = subMesh.UVIndexes.Select((uvChannel, uv) => uvChannel.Select(i => i + (uv < A.UV.Count ? A.UV[uv].Length : 0)).ToArray()).ToList();
                subMesh.TangentIndexes = subMesh.TangentIndexes.Select(i => i + A.Tangent.Length).ToArray();
                return subMesh;
            })),
                            A.Animations.Concat(B.Animations));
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
