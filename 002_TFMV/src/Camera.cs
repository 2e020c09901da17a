/*
 * Keeps an orbit camera around the origin as a horizontal angle, a polar angle measured from +Z
 * and a distance, and turns them into a look-at view matrix with +Z as up.
 */
using System;
using System.Linq;
using OpenTK.Graphics.OpenGL;
using OpenTK;

namespace TFMV
{
    class Camera
    {
        float hAngle = (float)(Math.PI * 0.5);

        public float HAngle
        {
            get
            {
                return hAngle;
            }
            set
            {
                hAngle = value;
            }
        }

        float vAngle = (float)(Math.PI * 0.5);

        public float VAngle
        {
            get
            {
                return vAngle;
            }
            set
            {
                // The angle is clamped strictly between 0 and π, so the eye never sits on the Z
                // axis, where the UnitZ up vector would be parallel to the view direction.
                vAngle = Math.Min((float)(Math.PI - 0.01), Math.Max(0.01f, value));
            }
        }

        float zoom = 15;

        public float Zoom
        {
            get
            {
                return zoom;
            }
            set
            {
                zoom = Math.Min(50, Math.Max(1, value));
            }
        }

        public Matrix4 ViewMatrix
        {
            get
            {
                // This converts spherical to Cartesian coordinates. With the defaults hAngle =
                // vAngle = π/2 and zoom 15, the eye sits at about (0, 15, 0).
                float x = (float)(zoom * Math.Sin(vAngle) * Math.Cos(hAngle));
                float y = (float)(zoom * Math.Sin(vAngle) * Math.Sin(hAngle));
                float z = (float)(zoom * Math.Cos(vAngle));

                return Matrix4.LookAt(new Vector3(x, y, z), Vector3.Zero, Vector3.UnitZ);
            }
        }
    }
}
