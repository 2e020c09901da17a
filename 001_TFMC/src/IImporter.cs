/*
 * Contract for reading one file into a sequence of meshes.
 */
using System.Collections.Generic;
using TFlib;

namespace TFMC
{
    public interface IImporter
    {
        IEnumerable<Mesh> Import(string FileName);
    }
}
