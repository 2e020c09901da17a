/*
 * Extension helpers that read NLua tables by key paths and convert numeric tables into OpenTK
 * vectors and matrices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLua;
using OpenTK;

namespace TFMV
{
    static class LuaUtils
    {
        /// <summary>
        /// Walks one key per nesting level. A null table at any level, or a null leaf, yields
        /// default(T), and a long leaf is converted to T with Convert.ChangeType.
        /// </summary>
        public static T GetValue<T>(this LuaTable Table, params object[] Key)
        {
            if (Table == null)
                return default(T);
            if (Key.Length == 1)
                return Table[Key.First()] == null ? default(T) : (T)(Table[Key.First()] is long ? Convert.ChangeType(Table[Key.First()], typeof(T)) : Table[Key.First()]);
            else
                return (Table[Key.First()] as LuaTable).GetValue<T>(Key.Skip(1).ToArray());
        }

        public static LuaTable GetValue(this LuaTable Table, params object[] Key)
        {
            return GetValue<LuaTable>(Table, Key);
        }

        public static T GetValue<T>(this LuaTable Table, string Key)
        {
            int n;
            // Splits a dotted path and turns numeric segments into int keys, so
            // "subMeshes.1.indices" becomes "subMeshes", 1, "indices".
            object[] keys = Key.Split('.').Select(str => int.TryParse(str, out n) ? n : (object)str).ToArray();
            return GetValue<T>(Table, keys);
        }

        public static LuaTable GetValue(this LuaTable Table, string Key)
        {
            return GetValue<LuaTable>(Table, Key);
        }

        public static Vector3 ToVector3(this LuaTable Table)
        {
            Vector3 result = Vector3.Zero;
            // Reads entries 1 to 3, and any missing entry becomes 0.
            for (int i = 0; i < 3; i++)
                result[i] = (float)GetValue<double>(Table, i + 1);
            return result;
        }

        public static Matrix4 ToMatrix4(this LuaTable Table)
        {
            Matrix4 result = Matrix4.Identity;
            for (int r = 0, i = 0; r < 4; r++)
                for (int c = 0; c < 4; c++, i++)
                    result[r, c] = (float)GetValue<double>(Table, i + 1);
            return result;
        }

        public static IEnumerable<KeyValuePair<object, object>> GetKeyValuePairs(this LuaTable Table)
        {
            // The pairs are read from the table lazily, only as the caller enumerates them.
            foreach (var key in Table.Keys)
                yield return new KeyValuePair<object,object>(key, Table[key]);
            yield break;
        }
    }
}
