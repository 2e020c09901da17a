using System.Collections.Generic;
using OpenTK;

namespace TFlib
{
    /// <summary>
    /// An animation of a whole mesh; AnimationType says how its frames are read ("KEYFRAME",
    /// "KEYFRAME_MATRIX").
    /// </summary>
    public class Animation
    {
        public string AnimationType = "";
        public List<AnimationFrame> Frames = new List<AnimationFrame>();
    }

    /// <summary>
    /// A "KEYFRAME" animation: its frames are KeyFrameAnimationFrames around Origin.
    /// </summary>
    public class KeyFrameAnimation : Animation
    {
        public Vector3 Origin = Vector3.Zero;

        public KeyFrameAnimation()
        {
            AnimationType = "KEYFRAME";
        }
    }

    public abstract class AnimationFrame
    {
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int Time;
    }

    public class KeyFrameAnimationFrame : AnimationFrame
    {
        public Vector3 Translation = Vector3.Zero;
        public Vector3 Rotation = Vector3.Zero;
        public Vector3 Scale = Vector3.One;
    }

    /// <summary>
    /// A frame of a "KEYFRAME_MATRIX" animation.
    /// </summary>
    public class KeyFrameMatrixAnimationFrame : AnimationFrame
    {
        public Matrix4 Transformation = Matrix4.Identity;
    }
}
