/*
 * Extension methods convert vectors, matrices and quaternions between Assimp and OpenTK, write
 * vectors and matrices as Lua table text, and turn quaternions into three angles in degrees.
 */
using System;
using System.Globalization;
using System.Linq;
using Assimp;
using OpenTK;

namespace TFMC {
    public static class Conversion {
        public static Vector3D ToVector3D(this Vector3 Vector) {
            return new Vector3D(Vector.X, Vector.Y, Vector.Z);
        }

        /// <summary>
        /// Z fills the third coordinate, as when 2D UVs go out as 3D vectors with Z 0.
        /// </summary>
        public static Vector3D ToVector3D(this Vector2 Vector, float Z) {
            return new Vector3D(Vector.X, Vector.Y, Z);
        }

        public static Vector3 ToVector3(this Vector3D Vector) {
            return new Vector3(Vector.X, Vector.Y, Vector.Z);
        }
        
        /// <summary>
        /// Pass W 1 for points so translation applies, W 0 for directions so it doesn't.
        /// </summary>
        public static Vector4 ToVector4(this Vector3D Vector, float W) {
            return new Vector4(Vector.X, Vector.Y, Vector.Z, W);
        }

        /// <summary>
        /// Each OpenTK row is built from one Assimp column, a transpose that suits OpenTK's
        /// row-vector Transform; Assimp's translation A4, B4, C4 lands in Row3.
        /// </summary>
        public static Matrix4 ToMatrix4(this Matrix4x4 Matrix) {
            return new Matrix4(Matrix.A1, Matrix.B1, Matrix.C1, Matrix.D1,
                               Matrix.A2, Matrix.B2, Matrix.C2, Matrix.D2,
                               Matrix.A3, Matrix.B3, Matrix.C3, Matrix.D3,
                               Matrix.A4, Matrix.B4, Matrix.C4, Matrix.D4);
        }

        /// <summary>
        /// Writes a Lua table such as "{ 1, 2.5, -3, }", numbers in the invariant culture.
        /// </summary>
        public static string ToLuaTableString(this Vector3 Vector) {
            return ToLuaTableString(new[] { Vector.X, Vector.Y, Vector.Z });
        }

        /// <summary>
        /// The 16 values row by row, as the viewer's LuaUtils.ToMatrix4 reads them back.
        /// </summary>
        public static string ToLuaTableString(this Matrix4 Matrix) {
            // Rows come in order Row0 to Row3, each X, Y, Z, W, giving 16 values.
            return ToLuaTableString(new[] { Matrix.Row0, Matrix.Row1, Matrix.Row2, Matrix.Row3 }.SelectMany(row => new[] { row.X, row.Y, row.Z, row.W }));
        }

        private static string ToLuaTableString(System.Collections.Generic.IEnumerable<float> Values) {
            // "R" formatting round-trips each float, and the invariant culture keeps '.' as the
            // decimal sign; every value, the last too, is followed by ", ".
            return "{ " + string.Concat(Values.Select(value => value.ToString("R", CultureInfo.InvariantCulture) + ", ")) + "}";
        }

        /// <summary>
        /// OpenTK's constructor takes X, Y, Z, W in the same order as Assimp's fields.
        /// </summary>
        public static OpenTK.Quaternion ToOpenTKQuaternion(this Assimp.Quaternion Quat) {
            return new OpenTK.Quaternion(Quat.X, Quat.Y, Quat.Z, Quat.W);
        }

        /// <summary>
        /// Returns degrees, taken from xy + zw. Near ±0.5 the general formula breaks down, so the
        /// pole cases take the first angle from atan2(x, w) and set the third to 0. A 90° turn
        /// about Z, (0, 0, 0.7071, 0.7071), gives test 0.5 and so (0, 90, 0); identity gives (0, 0,
        /// 0).
        /// </summary>
        public static Vector3 ToEulerAngles(this Assimp.Quaternion Quat) {
            float test = Quat.X * Quat.Y + Quat.Z * Quat.W;
            if (test > 0.499) { // singularity at north pole
                return new Vector3(MathHelper.RadiansToDegrees(2 * (float)Math.Atan2(Quat.X, Quat.W)),
                                   MathHelper.RadiansToDegrees((float)(Math.PI / 2)),
                                   0);
            }
            if (test < -0.499) { // singularity at south pole
                return new Vector3(MathHelper.RadiansToDegrees(-2 * (float)Math.Atan2(Quat.X, Quat.W)),
                                   MathHelper.RadiansToDegrees((float)-(Math.PI / 2)),
                                   0);
            }
            float sqx = Quat.X * Quat.X;
            float sqy = Quat.Y * Quat.Y;
            float sqz = Quat.Z * Quat.Z;
            // X comes from atan2(2yw − 2xz, 1 − 2y² − 2z²), Y from asin(2·test), Z from atan2(2xw
            // − 2yz, 1 − 2x² − 2z²).
            return new Vector3(MathHelper.RadiansToDegrees((float)Math.Atan2(2 * Quat.Y * Quat.W - 2 * Quat.X * Quat.Z, 1 - 2 * sqy - 2 * sqz)),
                               MathHelper.RadiansToDegrees((float)Math.Asin(2 * test)),
                               MathHelper.RadiansToDegrees((float)Math.Atan2(2 * Quat.X * Quat.W - 2 * Quat.Y * Quat.Z, 1 - 2 * sqx - 2 * sqz)));
        }

        /// <summary>
        /// Same math as the Assimp overload; change both together.
        /// </summary>
        public static Vector3 ToEulerAngles(this OpenTK.Quaternion Quat) {
            float test = Quat.X * Quat.Y + Quat.Z * Quat.W;
            if (test > 0.499) { // singularity at north pole
                return new Vector3(MathHelper.RadiansToDegrees(2 * (float)Math.Atan2(Quat.X, Quat.W)),
                                   MathHelper.RadiansToDegrees((float)(Math.PI / 2)),
                                   0);
            }
            if (test < -0.499) { // singularity at south pole
                return new Vector3(MathHelper.RadiansToDegrees(-2 * (float)Math.Atan2(Quat.X, Quat.W)),
                                   MathHelper.RadiansToDegrees((float)-(Math.PI / 2)),
                                   0);
            }
            float sqx = Quat.X * Quat.X;
            float sqy = Quat.Y * Quat.Y;
            float sqz = Quat.Z * Quat.Z;
            return new Vector3(MathHelper.RadiansToDegrees((float)Math.Atan2(2 * Quat.Y * Quat.W - 2 * Quat.X * Quat.Z, 1 - 2 * sqy - 2 * sqz)),
                               MathHelper.RadiansToDegrees((float)Math.Asin(2 * test)),
                               MathHelper.RadiansToDegrees((float)Math.Atan2(2 * Quat.X * Quat.W - 2 * Quat.Y * Quat.Z, 1 - 2 * sqx - 2 * sqz)));
        }
    }
}
