using System.Collections.Generic;
using System.Linq;
using OpenTK;

namespace TFlib
{
    /// <summary>
    /// Vertex attribute lists shared by all submeshes, which index into them, and the mesh's
    /// animations.
    /// </summary>
    public class Mesh
    {
        public Vector3[] Position = new Vector3[0];
        public Vector3[] Normal = new Vector3[0];
        public Vector4[] Tangent = new Vector4[0];
        /// <summary>
        /// One coordinate list per UV channel.
        /// </summary>
        public List<Vector2[]> UV = new List<Vector2[]>();
        public List<SubMesh> SubMeshes = new List<SubMesh>();
        public List<Animation> Animations = new List<Animation>();

        public Mesh()
        {
        }

        public Mesh(IEnumerable<Vector3> Position, IEnumerable<Vector3> Normal, IEnumerable<Vector2[]> UV, IEnumerable<Vector4> Tangent, IEnumerable<SubMesh> SubMeshes, IEnumerable<Animation> Animations)
        {
            this.Position = Position.ToArray();
            this.Normal = Normal.ToArray();
            this.UV = UV.ToList();
            this.Tangent = Tangent.ToArray();
            this.SubMeshes = SubMeshes.ToList();
            this.Animations = Animations.ToList();
        }

        /// <summary>
        /// The attributes that have values.
        /// </summary>
        public VertexAttrib ActiveVertexAttribs
        {
            get { return Active(Position.Length, Normal.Length, Tangent.Length, UV.Select(uv => uv.Length)); }
        }

        /// <summary>
        /// Names each attribute whose length is above zero; UV channel i gives UV0 shifted by i.
        /// </summary>
        internal static VertexAttrib Active(int Positions, int Normals, int Tangents, IEnumerable<int> UVs)
        {
            VertexAttrib result = VertexAttrib.None;
            if (Positions > 0) result |= VertexAttrib.Position;
            if (Normals > 0) result |= VertexAttrib.Normal;
            if (Tangents > 0) result |= VertexAttrib.Tangent;
            int channel = 0;
            foreach (int length in UVs)
            {
                if (length > 0) result |= (VertexAttrib)((int)VertexAttrib.UV0 << channel);
                channel++;
            }
            return result;
        }
    }
}
