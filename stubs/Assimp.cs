// Stand-in for AssimpNet, which no package registry here serves: only the members that TFMC calls,
// handing the real work on to Debian's libassimp5 (libassimp.so.5) through P/Invoke. The native
// layouts follow libassimp-dev's headers (scene.h, mesh.h, types.h, cimport.h, cexport.h).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Assimp
{
    /// <summary>
    /// Values of assimp's aiPostProcessSteps (postprocess.h).
    /// </summary>
    [Flags]
    public enum PostProcessSteps : uint
    {
        CalculateTangentSpace = 0x1,
        Triangulate = 0x8,
        GenerateNormals = 0x20,
        SortByPrimitiveType = 0x8000,
        GenerateUVCoords = 0x40000,
        OptimizeGraph = 0x400000
    }

    public enum PrimitiveType
    {
        Triangle = 4
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3D
    {
        public float X, Y, Z;

        public Vector3D(float X, float Y, float Z)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }
    }

    /// <summary>
    /// Rows are letters and columns digits, laid out as aiMatrix4x4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix4x4
    {
        public float A1, A2, A3, A4, B1, B2, B3, B4, C1, C2, C3, C4, D1, D2, D3, D4;

        public static Matrix4x4 Identity
        {
            get { return new Matrix4x4 { A1 = 1, B2 = 1, C3 = 1, D4 = 1 }; }
        }
    }

    public struct Quaternion
    {
        public float W, X, Y, Z;
    }

    public class Material
    {
        public string Name = "";
    }

    public class Mesh
    {
        public string Name;
        public PrimitiveType PrimitiveType;
        public int MaterialIndex;
        public List<Vector3D> Vertices = new List<Vector3D>();
        public List<Vector3D> Normals = new List<Vector3D>();
        public List<Vector3D> Tangents = new List<Vector3D>();
        public List<Vector3D>[] TextureCoordinateChannels = Enumerable.Range(0, Native.MaxChannels).Select(i => new List<Vector3D>()).ToArray();
        internal List<int[]> Faces = new List<int[]>();

        public Mesh(string Name, PrimitiveType PrimitiveType)
        {
            this.Name = Name;
            this.PrimitiveType = PrimitiveType;
        }

        /// <summary>
        /// The channels in use, counted from the first.
        /// </summary>
        public int TextureCoordinateChannelCount
        {
            get { return TextureCoordinateChannels.TakeWhile(channel => channel.Count > 0).Count(); }
        }

        /// <summary>
        /// The indexes of all faces, one face after another.
        /// </summary>
        public int[] GetIndices()
        {
            return Faces.SelectMany(face => face).ToArray();
        }

        public void SetIndices(int[] Indices, int IndicesPerFace)
        {
            Faces = Enumerable.Range(0, Indices.Length / IndicesPerFace).Select(i => Indices.Skip(i * IndicesPerFace).Take(IndicesPerFace).ToArray()).ToList();
        }
    }

    public class Node
    {
        public Matrix4x4 Transform = Matrix4x4.Identity;
        public List<Node> Children = new List<Node>();
        public List<int> MeshIndices = new List<int>();

        public bool HasChildren
        {
            get { return Children.Count > 0; }
        }

        public bool HasMeshes
        {
            get { return MeshIndices.Count > 0; }
        }
    }

    public class Scene
    {
        public Node RootNode = new Node();
        public List<Mesh> Meshes = new List<Mesh>();
        public List<Material> Materials = new List<Material>();

        public int MaterialCount
        {
            get { return Materials.Count; }
        }
    }

    public delegate void LoggingCallback(string Message, string UserData);

    /// <summary>
    /// Hands every message of assimp's log to the callback while attached.
    /// </summary>
    public class LogStream : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void NativeCallback([MarshalAs(UnmanagedType.LPStr)] string Message, IntPtr User);

        // Kept referenced so the function pointer that assimp holds stays valid.
        readonly NativeCallback callback;
        Native.AiLogStream stream;
        bool attached;

        public LogStream(LoggingCallback Callback)
        {
            // The user data argument is always null here, while AssimpNet's LogStream passes its
            // UserData string to the callback.
            callback = (message, user) => Callback(message, null);
            stream.Callback = Marshal.GetFunctionPointerForDelegate(callback);
        }

        public void Attach()
        {
            Native.aiAttachLogStream(ref stream);
            attached = true;
        }

        public void Detach()
        {
            if (attached)
                Native.aiDetachLogStream(ref stream);
            attached = false;
        }

        public void Dispose()
        {
            Detach();
        }
    }

    public class ExportFormatDescription
    {
        public string FormatId;
        public string FileExtension;
    }

    public class AssimpContext : IDisposable
    {
        public ExportFormatDescription[] GetSupportedExportFormats()
        {
            return Enumerable.Range(0, (int)Native.aiGetExportFormatCount()).Select(i =>
            {
                // aiExportFormatDesc holds the id, a description and the file extension.
                IntPtr description = Native.aiGetExportFormatDescription((UIntPtr)i);
                var format = new ExportFormatDescription
                {
                    FormatId = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(description)),
                    FileExtension = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(description, 2 * IntPtr.Size))
                };
                Native.aiReleaseExportFormatDescription(description);
                return format;
            }).ToArray();
        }

        public Scene ImportFile(string FileName, PostProcessSteps Steps)
        {
            return Native.ReadScene(Native.aiImportFile(FileName, (uint)Steps));
        }

        public Scene ImportFileFromStream(Stream Stream, string FormatHint)
        {
            var memory = new MemoryStream();
            Stream.CopyTo(memory);
            byte[] buffer = memory.ToArray();
            return Native.ReadScene(Native.aiImportFileFromMemory(buffer, (uint)buffer.Length, 0, FormatHint));
        }

        /// <summary>
        /// FormatId is one of assimp's export format ids, such as "obj" or "collada".
        /// </summary>
        public bool ExportFile(Scene Scene, string FileName, string FormatId, PostProcessSteps Steps)
        {
            // A failed export throws with assimp's error text, where AssimpNet's ExportFile
            // returns false, so this stub returns true only on success.
            using (var writer = new Native.Writer())
                if (Native.aiExportScene(writer.WriteScene(Scene), FormatId, FileName, (uint)Steps) != 0)
                    throw new Exception("Assimp export as " + FormatId + " failed: " + Marshal.PtrToStringAnsi(Native.aiGetErrorString()));
            return true;
        }

        public void Dispose()
        {
        }
    }

    static class Native
    {
        const string Library = "libassimp.so.5";
        internal const int MaxChannels = 8;

        [DllImport(Library)] internal static extern IntPtr aiImportFile(string File, uint Flags);
        [DllImport(Library)] internal static extern IntPtr aiImportFileFromMemory(byte[] Buffer, uint Length, uint Flags, string Hint);
        [DllImport(Library)] internal static extern void aiReleaseImport(IntPtr Scene);
        [DllImport(Library)] internal static extern IntPtr aiGetErrorString();
        [DllImport(Library)] internal static extern int aiExportScene(IntPtr Scene, string FormatId, string FileName, uint Preprocessing);
        [DllImport(Library)] internal static extern UIntPtr aiGetExportFormatCount();
        [DllImport(Library)] internal static extern IntPtr aiGetExportFormatDescription(UIntPtr Index);
        [DllImport(Library)] internal static extern void aiReleaseExportFormatDescription(IntPtr Description);
        [DllImport(Library)] internal static extern int aiGetMaterialString(IntPtr Material, string Key, uint Type, uint Index, out AiString Result);
        [DllImport(Library)] internal static extern void aiAttachLogStream(ref AiLogStream Stream);
        [DllImport(Library)] internal static extern int aiDetachLogStream(ref AiLogStream Stream);

        [StructLayout(LayoutKind.Sequential)]
        internal struct AiLogStream
        {
            public IntPtr Callback, User;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct AiString
        {
            public uint Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)] public byte[] Data;

            public AiString(string Text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Text ?? "");
                Length = (uint)Math.Min(bytes.Length, 1023);
                Data = new byte[1024];
                Array.Copy(bytes, Data, Length);
            }

            public override string ToString()
            {
                return Encoding.UTF8.GetString(Data, 0, (int)Length);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct AiNode
        {
            public AiString Name;
            public Matrix4x4 Transformation;
            public IntPtr Parent;
            public uint NumChildren;
            public IntPtr Children;
            public uint NumMeshes;
            public IntPtr Meshes;
            public IntPtr MetaData;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct AiFace
        {
            public uint NumIndices;
            public IntPtr Indices;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct AiMesh
        {
            public uint PrimitiveTypes, NumVertices, NumFaces;
            public IntPtr Vertices, Normals, Tangents, Bitangents;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxChannels)] public IntPtr[] Colors;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxChannels)] public IntPtr[] TextureCoords;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxChannels)] public uint[] NumUVComponents;
            public IntPtr Faces;
            public uint NumBones;
            public IntPtr Bones;
            public uint MaterialIndex;
            public AiString Name;
            public uint NumAnimMeshes;
            public IntPtr AnimMeshes;
            public uint Method;
            public Vector3D AABBMin, AABBMax;
            public IntPtr TextureCoordsNames;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct AiMaterial
        {
            public IntPtr Properties;
            public uint NumProperties, NumAllocated;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct AiScene
        {
            public uint Flags;
            public IntPtr RootNode;
            public uint NumMeshes;
            public IntPtr Meshes;
            public uint NumMaterials;
            public IntPtr Materials;
            public uint NumAnimations;
            public IntPtr Animations;
            public uint NumTextures;
            public IntPtr Textures;
            public uint NumLights;
            public IntPtr Lights;
            public uint NumCameras;
            public IntPtr Cameras;
            public IntPtr MetaData;
            public AiString Name;
            public uint NumSkeletons;
            public IntPtr Skeletons;
            public IntPtr Private;
        }

        static T Read<T>(IntPtr Pointer, int Index = 0)
        {
            return (T)Marshal.PtrToStructure(Pointer + Index * Marshal.SizeOf(typeof(T)), typeof(T));
        }

        static IntPtr ReadPointer(IntPtr Array, int Index)
        {
            return Marshal.ReadIntPtr(Array, Index * IntPtr.Size);
        }

        static List<Vector3D> ReadVectors(IntPtr Array, uint Count)
        {
            var result = new List<Vector3D>();
            if (Array != IntPtr.Zero)
                for (int i = 0; i < Count; i++)
                    result.Add(Read<Vector3D>(Array, i));
            return result;
        }

        /// <summary>
        /// Copies a scene that assimp returned, then releases it; a null scene throws with
        /// assimp's error text.
        /// </summary>
        internal static Scene ReadScene(IntPtr Pointer)
        {
            // A failed import throws a plain Exception here, where AssimpNet throws its
            // AssimpException.
            if (Pointer == IntPtr.Zero)
                throw new Exception("Assimp import failed: " + Marshal.PtrToStringAnsi(aiGetErrorString()));
            try
            {
                var native = Read<AiScene>(Pointer);
                // Animations, textures, lights and cameras are neither read nor written by this
                // stub, unlike AssimpNet's Scene, which carries them.
                var scene = new Scene();
                scene.RootNode = ReadNode(native.RootNode);
                for (int i = 0; i < native.NumMeshes; i++)
                    scene.Meshes.Add(ReadMesh(Read<AiMesh>(ReadPointer(native.Meshes, i))));
                for (int i = 0; i < native.NumMaterials; i++)
                {
                    AiString name;
                    // Only each material's name is copied, while AssimpNet's Material also holds
                    // colors, textures and the other material properties.
                    bool named = aiGetMaterialString(ReadPointer(native.Materials, i), "?mat.name", 0, 0, out name) == 0;
                    scene.Materials.Add(new Material { Name = named ? name.ToString() : "" });
                }
                return scene;
            }
            finally
            {
                aiReleaseImport(Pointer);
            }
        }

        static Node ReadNode(IntPtr Pointer)
        {
            var native = Read<AiNode>(Pointer);
            // Node names, parents and metadata are not read, unlike AssimpNet's Node, which
            // carries them.
            var node = new Node { Transform = native.Transformation };
            for (int i = 0; i < native.NumChildren; i++)
                node.Children.Add(ReadNode(ReadPointer(native.Children, i)));
            for (int i = 0; i < native.NumMeshes; i++)
                node.MeshIndices.Add(Marshal.ReadInt32(native.Meshes, i * sizeof(int)));
            return node;
        }

        static Mesh ReadMesh(AiMesh Native)
        {
            var mesh = new Mesh(Native.Name.ToString(), (PrimitiveType)Native.PrimitiveTypes);
            mesh.MaterialIndex = (int)Native.MaterialIndex;
            mesh.Vertices = ReadVectors(Native.Vertices, Native.NumVertices);
            mesh.Normals = ReadVectors(Native.Normals, Native.NumVertices);
            mesh.Tangents = ReadVectors(Native.Tangents, Native.NumVertices);
            for (int channel = 0; channel < MaxChannels; channel++)
                mesh.TextureCoordinateChannels[channel] = ReadVectors(Native.TextureCoords[channel], Native.NumVertices);
            for (int i = 0; i < Native.NumFaces; i++)
            {
                var face = Read<AiFace>(Native.Faces, i);
                int[] indices = new int[face.NumIndices];
                Marshal.Copy(face.Indices, indices, 0, indices.Length);
                mesh.Faces.Add(indices);
            }
            return mesh;
        }

        /// <summary>
        /// Builds a native aiScene in memory of its own, all freed on Dispose.
        /// </summary>
        internal class Writer : IDisposable
        {
            readonly List<IntPtr> blocks = new List<IntPtr>();

            IntPtr Allocate(int Size)
            {
                IntPtr block = Marshal.AllocHGlobal(Math.Max(1, Size));
                blocks.Add(block);
                return block;
            }

            IntPtr Write<T>(IList<T> Items)
            {
                if (Items.Count == 0)
                    return IntPtr.Zero;
                int size = Marshal.SizeOf(typeof(T));
                IntPtr block = Allocate(size * Items.Count);
                for (int i = 0; i < Items.Count; i++)
                    Marshal.StructureToPtr(Items[i], block + i * size, false);
                return block;
            }

            /// <summary>
            /// The scene gets one empty material when it holds none, since exporters such as
            /// OBJ's read the material of every mesh; materials are written without properties.
            /// </summary>
            public IntPtr WriteScene(Scene Scene)
            {
                var materials = Enumerable.Range(0, Math.Max(1, Scene.MaterialCount)).Select(i => Write(new[] { new AiMaterial() })).ToList();
                var native = new AiScene
                {
                    RootNode = WriteNode(Scene.RootNode, IntPtr.Zero),
                    NumMeshes = (uint)Scene.Meshes.Count,
                    Meshes = Write(Scene.Meshes.Select(WriteMesh).ToList()),
                    NumMaterials = (uint)materials.Count,
                    Materials = Write(materials),
                    Name = new AiString("")
                };
                return Write(new[] { native });
            }

            IntPtr WriteNode(Node Node, IntPtr Parent)
            {
                IntPtr pointer = Allocate(Marshal.SizeOf(typeof(AiNode)));
                // Nodes are written with empty names, whatever the imported file named them, since
                // this stub's Node keeps no name.
                var native = new AiNode
                {
                    Name = new AiString(""),
                    Transformation = Node.Transform,
                    Parent = Parent,
                    NumChildren = (uint)Node.Children.Count,
                    Children = Write(Node.Children.Select(child => WriteNode(child, pointer)).ToList()),
                    NumMeshes = (uint)Node.MeshIndices.Count,
                    Meshes = Write(Node.MeshIndices)
                };
                Marshal.StructureToPtr(native, pointer, false);
                return pointer;
            }

            IntPtr WriteMesh(Mesh Mesh)
            {
                // Vertex colors, bitangents and bones are not exported, and every filled UV
                // channel is written with two components, whereas AssimpNet writes the component
                // count that each channel of the mesh has.
                var native = new AiMesh
                {
                    PrimitiveTypes = (uint)Mesh.PrimitiveType,
                    NumVertices = (uint)Mesh.Vertices.Count,
                    NumFaces = (uint)Mesh.Faces.Count,
                    Vertices = Write(Mesh.Vertices),
                    Normals = Write(Mesh.Normals),
                    Tangents = Write(Mesh.Tangents),
                    Colors = new IntPtr[MaxChannels],
                    TextureCoords = Mesh.TextureCoordinateChannels.Select(channel => Write(channel)).ToArray(),
                    NumUVComponents = Mesh.TextureCoordinateChannels.Select(channel => channel.Count > 0 ? 2u : 0u).ToArray(),
                    Faces = Write(Mesh.Faces.Select(face => new AiFace { NumIndices = (uint)face.Length, Indices = Write(face) }).ToList()),
                    MaterialIndex = (uint)Mesh.MaterialIndex,
                    Name = new AiString(Mesh.Name)
                };
                return Write(new[] { native });
            }

            public void Dispose()
            {
                blocks.ForEach(Marshal.FreeHGlobal);
            }
        }
    }
}
