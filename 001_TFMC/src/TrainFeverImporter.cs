/*
 * Reads a mesh stored as a Lua description file plus a sibling ".blob" binary file. The Lua script
 * is run and returns a table. Its "subMeshes" entries hold index ranges, and its "vertexAttr"
 * entry holds vertex attribute ranges, each range giving a byte offset and a byte count into the
 * blob. Index ranges become 32-bit ints on each SubMesh, and attribute ranges become float vectors
 * on the shared Mesh. Script or read failures inside the try block are printed to the console and
 * end the sequence without a mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TFlib;
using OpenTK;
using MoonSharp.Interpreter;

namespace TFMC
{
    public class TrainFeverImporter : IImporter
    {
        /// <summary>
        /// Runs as an iterator, so no file is read until the caller starts enumerating the result.
        /// </summary>
        public IEnumerable<Mesh> Import(string FileName)
        {
            Mesh mesh = new Mesh();

            // The binary data sits next to the description file, so "model.lua" pairs with
            // "model.lua.blob". A missing blob throws here, outside the try block, so the handlers
            // below do not catch it.
            string blobFile = FileName + ".blob";
            byte[] blob = File.ReadAllBytes(blobFile);
            // Appending a call to data() makes DoString return that function's result, so the file
            // must define a global data function. The line break keeps the appended statement off
            // the file's last line.
            string program = File.ReadAllText(FileName) + "\r\nreturn data()";
            try
            {
                // The soft sandbox preset restricts which Lua core modules the script can reach.
                var script = new Script(CoreModules.Preset_SoftSandbox);
                // If the script returns no table, Table is null and the Get calls that follow
                // throw, which the general handler below reports.
                var result = script.DoString(program).Table;
                var subMeshes = result.Get("subMeshes").Table;
                // Each sub-mesh entry reads its own index arrays, and an absent key leaves the
                // matching array unset.
                foreach (var submesh in subMeshes.Pairs)
                {
                    var subMesh = new SubMesh();
                    var indices = submesh.Value.Table.Get("indices").Table;
                    if (indices.Get("position").IsNotNil())
                    {
                        // Offsets are byte positions in the blob.
                        int offset = (int)indices.Get("position").Table.Get("offset").Number;
                        // The count is in bytes, so dividing by 4 gives the number of 32-bit
                        // indices. A count of 24 yields 6 indices, read at offset, offset+4, and
                        // so on up to offset+20, in BitConverter's host byte order.
                        int count = (int)indices.Get("position").Table.Get("count").Number / 4;
                        subMesh.PositionIndexes = new int[count];
                        for (int i = 0; i < count; i++)
                            subMesh.PositionIndexes[i] = BitConverter.ToInt32(blob, offset + i * 4);
                    }
                    if (indices.Get("normal").IsNotNil())
                    {
                        int offset = (int)indices.Get("normal").Table.Get("offset").Number;
                        int count = (int)indices.Get("normal").Table.Get("count").Number / 4;
                        subMesh.NormalIndexes = new int[count];
                        for (int i = 0; i < count; i++)
                            subMesh.NormalIndexes[i] = BitConverter.ToInt32(blob, offset + i * 4);
                    }
                    if (indices.Get("uv0").IsNotNil())
                    {
                        int offset = (int)indices.Get("uv0").Table.Get("offset").Number;
                        int count = (int)indices.Get("uv0").Table.Get("count").Number / 4;
                        // Only the first UV channel is read: its array is appended and then filled
                        // through element 0.
                        subMesh.UVIndexes.Add(new int[count]);
                        for (int i = 0; i < count; i++)
                            subMesh.UVIndexes[0][i] = BitConverter.ToInt32(blob, offset + i * 4);
                    }
                    if (indices.Get("tangent").IsNotNil())
                    {
                        int offset = (int)indices.Get("tangent").Table.Get("offset").Number;
                        int count = (int)indices.Get("tangent").Table.Get("count").Number / 4;
                        subMesh.TangentIndexes = new int[count];
                        for (int i = 0; i < count; i++)
                            subMesh.TangentIndexes[i] = BitConverter.ToInt32(blob, offset + i * 4);
                    }
                    mesh.SubMeshes.Add(subMesh);
                }

                // Vertex attributes live on the mesh and are shared by all sub-meshes, which refer
                // to them through the index arrays read above.
                var attribs = result.Get("vertexAttr").Table;
                if (attribs.Get("position").IsNotNil())
                {
                    int offset = (int)attribs.Get("position").Table.Get("offset").Number;
                    // Divide the byte count by 4 bytes per float and by 3 components. A count of
                    // 36 bytes gives 3 positions, with the second starting at offset+12.
                    int count = (int)attribs.Get("position").Table.Get("count").Number / 4 / 3;
                    mesh.Position = new Vector3[count];
                    for (int i = 0; i < count; i++)
                        mesh.Position[i] = new Vector3(BitConverter.ToSingle(blob, offset + 3 * i * 4), BitConverter.ToSingle(blob, offset + (3 * i + 1) * 4), BitConverter.ToSingle(blob, offset + (3 * i + 2) * 4));
                }
                if (attribs.Get("normal").IsNotNil())
                {
                    int offset = (int)attribs.Get("normal").Table.Get("offset").Number;
                    int count = (int)attribs.Get("normal").Table.Get("count").Number / 4 / 3;
                    mesh.Normal = new Vector3[count];
                    for (int i = 0; i < count; i++)
                        mesh.Normal[i] = new Vector3(BitConverter.ToSingle(blob, offset + 3 * i * 4), BitConverter.ToSingle(blob, offset + (3 * i + 1) * 4), BitConverter.ToSingle(blob, offset + (3 * i + 2) * 4));
                }
                if (attribs.Get("uv0").IsNotNil())
                {
                    int offset = (int)attribs.Get("uv0").Table.Get("offset").Number;
                    // Two floats per UV, so 16 bytes give 2 coordinates.
                    int count = (int)attribs.Get("uv0").Table.Get("count").Number / 4 / 2;
                    mesh.UV.Add(new Vector2[count]);
                    for (int i = 0; i < count; i++)
                        mesh.UV[0][i] = new Vector2(BitConverter.ToSingle(blob, offset + 2 * i * 4), BitConverter.ToSingle(blob, offset + (2 * i + 1) * 4));
                }
                if (attribs.Get("tangent").IsNotNil())
                {
                    int offset = (int)attribs.Get("tangent").Table.Get("offset").Number;
                    // Four floats per tangent, so 32 bytes give 2 tangents.
                    int count = (int)attribs.Get("tangent").Table.Get("count").Number / 4 / 4;
                    mesh.Tangent = new Vector4[count];
                    for (int i = 0; i < count; i++)
                        mesh.Tangent[i] = new Vector4(BitConverter.ToSingle(blob, offset + 4 * i * 4), BitConverter.ToSingle(blob, offset + (4 * i + 1) * 4), BitConverter.ToSingle(blob, offset + (4 * i + 2) * 4), BitConverter.ToSingle(blob, offset + (4 * i + 3) * 4));
                }
            }
            catch (ScriptRuntimeException ex)
            {
                // DecoratedMessage adds the script location to a Lua runtime error.
                Console.WriteLine("{0}", ex.DecoratedMessage);
                yield break;
            }
            catch (Exception ex)
            {
                // Other failures, such as a missing key or a read past the end of the blob, print
                // only the message and end the sequence.
                Console.WriteLine("{0}", ex.Message);
                yield break;
            }
            // The import yields exactly one mesh, or none when reading failed.
            yield return mesh;
        }
    }
}
