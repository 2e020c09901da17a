/*
 * Stores one animation pose (a time, Euler angles in degrees and a translation) and builds its
 * transform matrix.
 */
using System;
using OpenTK;

namespace TFMV
{
    class KeyFrame
    {
        public int Time = 0;

        public Vector3 Rotation = Vector3.Zero;

        public Vector3 Translation = Vector3.Zero;

        public KeyFrame(int Time, Vector3 Rotation, Vector3 Translation)
        {
            this.Time = Time;
            this.Rotation = Rotation;
            this.Translation = Translation;
        }

        public static Matrix4 ToMatrix4(KeyFrame Frame)
        {
            // Applies the X, Y and Z rotations, taken from Rotation.Z, Rotation.Y and Rotation.X
            // negated and converted to radians, and then the translation, in OpenTK's row-vector
            // order.
            return    (Matrix4.CreateRotationX(Frame.Rotation.Z * (float)Math.PI/180*-1) *
                       Matrix4.CreateRotationY(Frame.Rotation.Y * (float)Math.PI/180*-1) *
                       Matrix4.CreateRotationZ(Frame.Rotation.X * (float)Math.PI/180*-1)) *
                       Matrix4.CreateTranslation(Frame.Translation);
                      
        }

        public Matrix4 ToMatrix4()
        {
            return ToMatrix4(this);
        }
    }
}
