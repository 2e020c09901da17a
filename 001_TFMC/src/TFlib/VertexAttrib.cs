using System;

namespace TFlib
{
    /// <summary>
    /// The vertex attributes a mesh or submesh holds; UV0 to UV7 are the texture coordinate
    /// channels and UV all of them.
    /// </summary>
    [Flags]
    public enum VertexAttrib
    {
        None = 0,
        Position = 1,
        Normal = 2,
        Tangent = 4,
        UV0 = 8,
        UV1 = 16,
        UV2 = 32,
        UV3 = 64,
        UV4 = 128,
        UV5 = 256,
        UV6 = 512,
        UV7 = 1024,
        UV = UV0 | UV1 | UV2 | UV3 | UV4 | UV5 | UV6 | UV7
    }
}
