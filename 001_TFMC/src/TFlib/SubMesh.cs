using System.Collections.Generic;
using System.Linq;

namespace TFlib
{
    /// <summary>
    /// One part of a mesh: a triangle list with its own index list for each vertex attribute.
    /// </summary>
    public class SubMesh
    {
        public int[] PositionIndexes = new int[0];
        public int[] NormalIndexes = new int[0];
        public int[] TangentIndexes = new int[0];
        /// <summary>
        /// One index list per UV channel.
        /// </summary>
        public List<int[]> UVIndexes = new List<int[]>();
        public Dictionary<string, string> MetaData = new Dictionary<string, string>();

        public SubMesh()
        {
        }

        /// <summary>
        /// Gives the same index list to every attribute that Attribs names, one copy per UV
        /// channel, as a mesh with one index per vertex has.
        /// </summary>
        public SubMesh(VertexAttrib Attribs, int[] Indexes, int UVChannelCount, string Name)
        {
            if (Attribs.HasFlag(VertexAttrib.Position))
                PositionIndexes = Indexes.ToArray();
            if (Attribs.HasFlag(VertexAttrib.Normal))
                NormalIndexes = Indexes.ToArray();
            if (Attribs.HasFlag(VertexAttrib.Tangent))
                TangentIndexes = Indexes.ToArray();
            for (int uv = 0; uv < UVChannelCount; uv++)
                if (Attribs.HasFlag((VertexAttrib)((int)VertexAttrib.UV0 << uv)))
                    UVIndexes.Add(Indexes.ToArray());
            this.Name = Name;
        }

        /// <summary>
        /// The same value as MetaData["Name"]; null while that entry is missing.
        /// </summary>
        public string Name
        {
            get { return MetaData.ContainsKey("Name") ? MetaData["Name"] : null; }
            set { MetaData["Name"] = value; }
        }

        /// <summary>
        /// The attributes that have indexes.
        /// </summary>
        public VertexAttrib ActiveVertexAttribs
        {
            get { return Mesh.Active(PositionIndexes.Length, NormalIndexes.Length, TangentIndexes.Length, UVIndexes.Select(uv => uv.Length)); }
        }
    }
}
