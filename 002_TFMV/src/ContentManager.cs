/*
 * Loads Lua-described model, group, mesh and material files into TFModel, TFGroup, TFMesh and
 * TFMaterial objects, resolving referenced ids against a resource directory. Each description file
 * runs in a fresh Lua state with some globals removed, and the table returned by its global data
 * function is read through the LuaUtils path helpers. LoadModel and LoadGroup walk child lists and
 * call LoadGroup or LoadMesh; LoadMesh reads binary arrays from a sibling .blob file and calls
 * LoadMaterial, which asks the renderer for a texture. FindResDir must run first so that ResDir is
 * set for the Find helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NLua;
using System.Windows.Forms;
using OpenTK;
using System.Text.RegularExpressions;
using OpenTK.Graphics.OpenGL;

namespace TFMV
{
    class ContentManager
    {
        /// <summary>
        /// These byte sizes and component counts are the strides used when walking the blob: 4
        /// bytes per index, 12 per position or normal, and 8 per texture coordinate.
        /// </summary>
        const int indexSize = sizeof(int);
        const int positionSize = sizeof(float);
        const int positionComp = 3;
        const int normalSize = sizeof(float);
        const int normalComp = 3;
        const int texCoordSize = sizeof(float);
        const int texCoordComp = 2;

        /// <summary>
        /// Only materials created with a renderer texture handle are added here, and Clear deletes
        /// those textures.
        /// </summary>
        public List<TFMaterial> Materials = new List<TFMaterial>();

        /// <summary>
        /// Every LoadMesh call appends its result, so a mesh referenced twice appears here twice.
        /// </summary>
        public List<ITFMesh> Meshes = new List<ITFMesh>();

        /// <summary>
        /// Deletes the GL textures of the registered materials and forgets all meshes and
        /// materials. ResDir keeps its value.
        /// </summary>
        public void Clear()
        {
            foreach (TFMaterial mat in Materials)
                GL.DeleteTexture(mat.TextureHandle);
            Materials.Clear();
            Meshes.Clear();
        }

        string ResDir = "";

        /// <summary>
        /// This Lua runs before each description file. It sets os, io, debug, luanet, import and
        /// the file-loading functions to nil and removes native library loading from package, so
        /// description code runs without those globals.
        /// </summary>
        const string luaEnvironmentSetup =
            "os = nil io = nil debug = nil luanet = nil import = nil " +
            "dofile = nil loadfile = nil load = nil loadstring = nil " +
            "if package then " +
            "package.loadlib = nil package.cpath = '' " +
            "if package.loaded then package.loaded.os = nil package.loaded.io = nil package.loaded.debug = nil package.loaded.luanet = nil end " +
            "end";

        /// <summary>
        /// Each load gets its own Lua state, so globals such as data and __result from one file do
        /// not carry into the next. Callers dispose the state when done.
        /// </summary>
        private static Lua CreateLua()
        {
            Lua lua = new Lua();
            lua.DoString(luaEnvironmentSetup, "setup");
            return lua;
        }

        /// <summary>
        /// Reads the bounding box and levels of detail. Each lod's children are resolved by id,
        /// loaded as a mesh or group and paired with their transform matrix, and the lods are then
        /// sorted by ascending VisibleFrom.
        /// </summary>
        public TFModel LoadModel(string FileName)
        {
            if (!File.Exists(FileName))
                Logger.Warning("Model file {0} not found", FileName);

            TFModel result = new TFModel();

            //load
            string fileContents = File.ReadAllText(FileName) + "\r\n" + "__result = data()";
            // Rewrites every "_(" as "(", so a call such as _("x") becomes the plain parenthesized
            // value ("x") before Lua runs it. The group, mesh and material loaders skip this step.
            fileContents = Regex.Replace(fileContents, "_\\(", "(");
            Lua luaWrapper = CreateLua();
            // The line appended above makes the chunk call the file's global data function and
            // store the returned table in __result, which GetTable then fetches.
            luaWrapper.DoString(fileContents, "chunk");
            LuaTable data = luaWrapper.GetTable("__result");

            // Both corners come from the first three numeric entries of the boundingInfo tables.
            result.BBMin = data.GetValue("boundingInfo.bbMin").ToVector3();            
            result.BBMax = data.GetValue("boundingInfo.bbMax").ToVector3();

            //lods
            LuaTable lods = data.GetValue("lods");
            // Lua arrays are 1-based, so lod iLod is read as entry iLod + 1.
            for (int iLod = 0; iLod < lods.Values.Count; iLod++)
            {
                TFModel.Lod lod = new TFModel.Lod();
                LuaTable children = lods.GetValue(iLod + 1, "children");
                lod.VisibleFrom = (float)lods.GetValue<double>(iLod + 1, "visibleFrom");
                lod.VisibleTo = (float)lods.GetValue<double>(iLod + 1, "visibleTo");

                //children
                for (int iChild = 0; iChild < children.Values.Count; iChild++)
                {
                    string childType = children.GetValue<string>(iChild + 1, "type");
                    // An id that FindMesh cannot resolve yields "", and that child is skipped
                    // entirely.
                    string childId = FindMesh(children.GetValue<string>(iChild + 1, "id"));
                    if (childId == "") continue;
                    Matrix4 childTransf = children.GetValue(iChild + 1, "transf").ToMatrix4();

                    ITFMesh childMesh = null;
                    // Only MESH and GROUP load anything. Any other type still adds its transform,
                    // paired with a null mesh.
                    if (childType == "MESH")
                        childMesh = LoadMesh(childId);
                    else if (childType == "GROUP")
                        childMesh = LoadGroup(childId);

                    lod.Meshes.Add(new System.Collections.Generic.KeyValuePair<Matrix4, ITFMesh>(childTransf, childMesh));
                }

                result.Lods.Add(lod);
            }

            //free lua resources
            data.Dispose();
            luaWrapper.Dispose();

            result.Lods.Sort(delegate(TFModel.Lod a, TFModel.Lod b)
            {
                return a.VisibleFrom < b.VisibleFrom ? -1 : 1;
            });

            return result;
        }


        /// <summary>
        /// Performs the same child walk as LoadModel over one flat children list. A GROUP child
        /// recurses into LoadGroup, so nested groups build a tree of transforms and meshes, each
        /// named after its file name without extension.
        /// </summary>
        public TFGroup LoadGroup(string FileName)
        {
            if (!File.Exists(FileName))
                Logger.Warning("Group file {0} not found", FileName);

            TFGroup result = new TFGroup();
            result.Name = Path.GetFileNameWithoutExtension(FileName);

            //load
            string fileContents = File.ReadAllText(FileName) + "\r\n" + "__result = data()";
            Lua luaWrapper = CreateLua();
            luaWrapper.DoString(fileContents, "chunk");
            LuaTable data = luaWrapper.GetTable("__result");

            LuaTable children = data.GetValue("children");
            for (int iChild = 0; iChild < children.Values.Count; iChild++)
            {
                string childType = children.GetValue<string>(iChild + 1, "type");
                string childId = FindMesh(children.GetValue<string>(iChild + 1, "id"));
                if (childId == "") continue;
                Matrix4 childTransf = children.GetValue(iChild + 1, "transf").ToMatrix4();

                ITFMesh childMesh = null;
                if (childType == "MESH")
                    childMesh = LoadMesh(childId);
                else if (childType == "GROUP")
                    childMesh = LoadGroup(childId);

                result.Meshes.Add(new System.Collections.Generic.KeyValuePair<Matrix4,ITFMesh>(childTransf, childMesh));
            }

            //free lua resources
            data.Dispose();
            luaWrapper.Dispose();

            return result;
        }


        /// <summary>
        /// Reads only the first submesh's index ranges and first material, plus the vertex
        /// attribute ranges. Byte offsets and lengths from the description locate each array inside
        /// FileName + ".blob".
        /// </summary>
        public TFMesh LoadMesh(string FileName)
        {
            if (!File.Exists(FileName))
                Logger.Warning("Mesh file {0} not found", FileName);

            //load blob
            string blobFileName = FileName + ".blob";

            //load mesh
            string fileContents = File.ReadAllText(FileName) + "\r\n" + "__result = data()";
            Lua luaWrapper = CreateLua();
            luaWrapper.DoString(fileContents, "chunk");
            LuaTable data = luaWrapper.GetTable("__result");

            //get indices from mesh
            int positionIndicesOffset = (int)data.GetValue<double>("subMeshes.1.indices.position.offset");
            // The count fields are byte lengths. Index counts divide by 4, positions and normals
            // by 12 (three floats), and uv0 by 8 (two floats); for example, a position count of
            // 120 gives 10 vertices.
            int positionIndicesCount = (int)data.GetValue<double>("subMeshes.1.indices.position.count") / sizeof(int);
            int normalIndicesOffset = (int)data.GetValue<double>("subMeshes.1.indices.normal.offset");
            int normalIndicesCount = (int)data.GetValue<double>("subMeshes.1.indices.normal.count") / sizeof(int);
            int texCoordIndicesOffset = (int)data.GetValue<double>("subMeshes.1.indices.uv0.offset");
            int texCoordIndicesCount = (int)data.GetValue<double>("subMeshes.1.indices.uv0.count") / sizeof(int);
            int positionOffset = (int)data.GetValue<double>("vertexAttr.position.offset");
            int positionCount = (int)data.GetValue<double>("vertexAttr.position.count") / 12;
            int normalOffset = (int)data.GetValue<double>("vertexAttr.normal.offset");
            int normalCount = (int)data.GetValue<double>("vertexAttr.normal.count") / 12;
            int texCoordOffset = (int)data.GetValue<double>("vertexAttr.uv0.offset");
            int texCoordCount = (int)data.GetValue<double>("vertexAttr.uv0.count") / 8;

            // An unresolved material name reaches LoadMaterial as "", which then returns an
            // untextured material with handle 0.
            string materialFile = FindMaterial(data.GetValue<string>("subMeshes.1.materials.1"));

            //get indices from blob
            int[] indices, positionIndices, normalIndices, texCoordIndices;
            Vector3[] positions, normals;
            Vector2[] texCoords;
            LoadMeshBlob(blobFileName,
                        positionIndicesCount, normalIndicesCount, texCoordIndicesCount,
                        positionIndicesOffset, normalIndicesOffset, texCoordIndicesOffset,
                        positionCount, normalCount, texCoordCount,
                        positionOffset, normalOffset, texCoordOffset,
                        out positionIndices, out normalIndices, out texCoordIndices,
                        out positions, out normals, out texCoords);

            TFMaterial mat = LoadMaterial(materialFile);

            TFMesh result = new TFMesh(positionIndices, normalIndices, texCoordIndices,
                                       positions, normals, texCoords, mat);


            result.Name = Path.GetFileNameWithoutExtension(FileName);

            // The mesh is registered before its animations are parsed.
            Meshes.Add(result);

            LuaTable animations = data.GetValue("animations");
            // Animations are optional. Each entry's key is its name, and its params.keyframes
            // array supplies the timed frames.
            if (animations != null)
                foreach (System.Collections.Generic.KeyValuePair<object, object> kvp in animations.GetKeyValuePairs())
                {
                    KeyFrameAnimation animation = new KeyFrameAnimation();
                    string name = (string)kvp.Key;

                    LuaTable param = (kvp.Value as LuaTable).GetValue("params");
                    string animtype = (kvp.Value as LuaTable).GetValue<string>("type");

                    Vector3 origin = param.GetValue("origin").ToVector3();

                    LuaTable keyFrames = param.GetValue("keyframes");

                    for (int iFrame = 0; iFrame < keyFrames.Keys.Count; iFrame++)
                    {
                        LuaTable frame = keyFrames[iFrame + 1] as LuaTable;
                        int time = (int)frame.GetValue<double>("time");
                        Vector3 rot = Vector3.Zero;
                        Vector3 transl = Vector3.Zero;
                        // KEYFRAME stores Euler angles and translation directly. Any type other
                        // than the two handled here leaves both at zero.
                        if (animtype == "KEYFRAME")
                        {
                            rot = frame.GetValue("rot").ToVector3();
                            transl = frame.GetValue("transl").ToVector3();
                        }
                        else if (animtype == "KEYFRAME_MATRIX")
                        {
                            Matrix4 transf = frame.GetValue("transf").ToMatrix4();
                            Quaternion quat = transf.ExtractRotation();
                            float W = quat.W;
                            float X = quat.X;
                            float Y = quat.Y;
                            float Z = quat.Z;

                            // Converts the quaternion to Euler angles in degrees, negated. rot.Z
                            // holds the X-axis angle and rot.X the Z-axis angle, which matches the
                            // swapped, negated axes KeyFrame.ToMatrix4 uses to rebuild the matrix.
                            rot.Z = (float)(Math.Atan2(2 * (W * X + Y * Z), 1 - 2 * (X * X + Y * Y))) * (180 / (float)Math.PI)*-1;//pitch
                            rot.Y = (float)Math.Asin(2 * (W * Y - Z * X)) * (180 / (float)Math.PI)*-1; //yaw
                            rot.X = (float)Math.Atan2(2 * (W * Z + X * Y), 1 - 2 * (Y * Y + Z * Z)) * (180 / (float)Math.PI)*-1;//roll   
                            // KeyFrame.ToMatrix4 takes the translation as it is, so it is not swapped.
                            transl = transf.ExtractTranslation();
                        }
                        // Frames are appended in file order, and KeyFrameAnimation relies on that
                        // order being ascending in time.
                        animation.AddFrame(new KeyFrame(time, rot, transl));
                    }

                    result.Animations.Add(name, animation);
                }

            //free lua resources
            data.Dispose();
            luaWrapper.Dispose();

            return result;
        }

        /// <summary>
        /// Decodes fixed-size records from the whole blob held in memory. Each array starts at its
        /// byte offset and advances by its record size; for example, with PositionOffset 100 the
        /// third position is read from bytes 124 to 135. BitConverter reads values in the machine's
        /// byte order.
        /// </summary>
        public void LoadMeshBlob(string FileName,
                                 int PositionIndicesCount,
                                 int NormalIndicesCount,
                                 int TexCoordIndicesCount,
                                 int PositionIndicesOffset,
                                 int NormalIndicesOffset,
                                 int TexCoordIndicesOffset,
                                 int PositionCount,
                                 int NormalCount,
                                 int TexCoordCount,
                                 int PositionOffset,
                                 int NormalOffset,
                                 int TexCoordOffset,
                                 out int[] PositionIndices,
                                 out int[] NormalIndices,
                                 out int[] TexCoordIndices,
                                 out Vector3[] Positions,
                                 out Vector3[] Normals,
                                 out Vector2[] TexCoords)
        {
            if (!File.Exists(FileName))
                Logger.Warning("Mesh blob file {0} not found", FileName);

            byte[] meshBlob = File.ReadAllBytes(FileName);

            // The output arrays are sized from the counts alone, so a count of zero gives an empty
            // array and reads nothing.
            PositionIndices = new int[PositionIndicesCount];
            NormalIndices = new int[NormalIndicesCount];
            TexCoordIndices = new int[TexCoordIndicesCount];

            Positions = new Vector3[PositionCount];
            Normals = new Vector3[NormalCount];
            TexCoords = new Vector2[TexCoordCount];

            //indices
            int offset = PositionIndicesOffset;
            for (int iVert = 0; iVert < PositionIndicesCount; offset += indexSize, iVert++)
                PositionIndices[iVert] = BitConverter.ToInt32(meshBlob, offset);

            offset = NormalIndicesOffset;
            for (int iVert = 0; iVert < NormalIndicesCount; offset += indexSize, iVert++)
                NormalIndices[iVert] = BitConverter.ToInt32(meshBlob, offset);

            offset = TexCoordIndicesOffset;
            for (int iVert = 0; iVert < TexCoordIndicesCount; offset += indexSize, iVert++)
                TexCoordIndices[iVert] = BitConverter.ToInt32(meshBlob, offset);

            //vertex attrs
            offset = PositionOffset;
            for (int iVert = 0; iVert < PositionCount; offset += positionSize * positionComp, iVert++)
                Positions[iVert] = new Vector3(BitConverter.ToSingle(meshBlob, offset), BitConverter.ToSingle(meshBlob, offset + sizeof(float)), BitConverter.ToSingle(meshBlob, offset + sizeof(float) * 2));

            offset = NormalOffset;
            for (int iVert = 0; iVert < NormalCount; offset += normalSize * normalComp, iVert++)
                Normals[iVert] = new Vector3(BitConverter.ToSingle(meshBlob, offset), BitConverter.ToSingle(meshBlob, offset + sizeof(float)), BitConverter.ToSingle(meshBlob, offset + sizeof(float) * 2));

            offset = TexCoordOffset;
            for (int iVert = 0; iVert < TexCoordCount; offset += texCoordSize * texCoordComp, iVert++)
                TexCoords[iVert] = new Vector2(BitConverter.ToSingle(meshBlob, offset), BitConverter.ToSingle(meshBlob, offset + sizeof(float)));
        }

        /// <summary>
        /// Takes the texture from params.map_color_reflect, falling back to params.map_color_alpha.
        /// A material name that does not resolve, or a material with neither map, returns an
        /// unregistered TFMaterial with handle 0.
        /// </summary>
        public TFMaterial LoadMaterial(string FileName)
        {
            FileName = FindMaterial(FileName);
            if (FileName == "")
                return new TFMaterial(0);

            //load
            if (!File.Exists(FileName))
                Logger.Warning("Material file {0} not found", FileName);

            string fileContents = File.ReadAllText(FileName) + "\r\n" + "__result = data()";
            Lua luaWrapper = CreateLua();
            luaWrapper.DoString(fileContents, "chunk");
            LuaTable data = luaWrapper.GetTable("__result");

            string textureName = data.GetValue<string>("params.map_color_reflect.fileName");
            if (textureName == null)
                textureName = data.GetValue<string>("params.map_color_alpha.fileName");
            if (textureName == null)
            {
                // Lua resources are released here as well because this path returns before the
                // common cleanup below.
                data.Dispose();
                luaWrapper.Dispose();
                return new TFMaterial(0);
            }

            textureName = FindTexture(textureName);

            //free lua resources
            data.Dispose();
            luaWrapper.Dispose();

            // The texture is created by the main form's renderer, which must already exist when
            // this runs.
            int textureHandle = Program.MainForm.Renderer.LoadTexture(textureName);

            TFMaterial result = new TFMaterial(textureHandle);
            Materials.Add(result);

            return result;
        }

        /// <summary>
        /// Walks up from the file's folder to the nearest ancestor named res, or to the file system
        /// root if there is none, and stores it for the Find helpers. For example,
        /// /data/res/models/model/a.mdl gives /data/res.
        /// </summary>
        public string FindResDir(string FileName)
        {
            DirectoryInfo dir = Directory.GetParent(Path.GetFullPath(FileName));
            while (dir.Name != "res" && dir.Parent != null)
                dir = dir.Parent;

            ResDir = dir.FullName;
            return ResDir;
        }

        /// <summary>
        /// Tries the name as given, then res/models/mesh, then res/models/group. It returns the
        /// first full path that exists, or "" if none does.
        /// </summary>
        string FindMesh(string FileName)
        {
            if (File.Exists(FileName)) 
                return FileName;

            if (File.Exists(Path.GetFullPath(Path.Combine(ResDir, "models", "mesh", FileName))))
                return Path.GetFullPath(Path.Combine(ResDir, "models", "mesh", FileName));

            if (File.Exists(Path.GetFullPath(Path.Combine(ResDir, "models", "group", FileName))))
                return Path.GetFullPath(Path.Combine(ResDir, "models", "group", FileName));

            return "";
                        
        }

        /// <summary>
        /// Tries the name as given, then res/models/material. An empty string means the file was
        /// not found.
        /// </summary>
        string FindMaterial(string FileName)
        {
            if (File.Exists(FileName))
                return FileName;            

            if (File.Exists(Path.GetFullPath(Path.Combine(ResDir, "models", "material", FileName))))
                return Path.GetFullPath(Path.Combine(ResDir, "models", "material", FileName));

            return "";
        }

        /// <summary>
        /// Tries the name as given, then res/textures. An empty string means the file was not
        /// found.
        /// </summary>
        string FindTexture(string FileName)
        {
            if (File.Exists(FileName))
                return FileName;

            if (File.Exists(Path.GetFullPath(Path.Combine(ResDir, "textures", FileName))))
                return Path.GetFullPath(Path.Combine(ResDir, "textures", FileName));

            return "";
        }
    }
}
