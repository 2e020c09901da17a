/*
 * Contract for writing a Mesh out to a named file.
 */
using TFlib;

namespace TFMC
{
    public interface IExporter
    {
        void Export(string FileName, Mesh Mesh);
    }
}
