/*
 * Holds keyframes in insertion order and gives a transform for any time by linear interpolation
 * between the pair of frames around it.
 */
using System;
using String = System.String;
using System.Collections.Generic;
using System.Linq;

namespace TFMV
{
    class KeyFrameAnimation
    {
        public void AddFrame(KeyFrame Frame)
        {
            Frames.Add(Frame);
        }

        List<KeyFrame> Frames = new List<KeyFrame>();

        public int Duration
        {
            get
            {
                if (Frames.Count == 0)
                    return 0;

                // Uses the last added frame's time, so frames must be added in ascending time
                // order.
                return Frames.Last().Time;
            }
        }

        public OpenTK.Matrix4 GetTransform(int Time)
        {
            if (Frames.Count == 0)
                return OpenTK.Matrix4.Identity;
            if (Frames.Count == 1)
                return Frames[0].ToMatrix4();

            // Before the first frame, or at or after the last, no pair matches and the identity is
            // returned. Two frames with equal times never match, so dt is never zero.
            for (int i = 0; i < Frames.Count - 1; i++)
            {
                if (Frames[i].Time <= Time && Frames[i + 1].Time > Time)
                {
                    int dt = Frames[i + 1].Time - Frames[i].Time;
                    // For example, frames at 0 and 100 with Time 25 give a factor of 0.25. Angles
                    // are blended component by component.
                    float factor = (float)(Time - Frames[i].Time) / dt;

                    OpenTK.Vector3 transl = Frames[i].Translation + (factor * (Frames[i + 1].Translation - Frames[i].Translation));
                    OpenTK.Vector3 rot = Frames[i].Rotation + (factor * (Frames[i + 1].Rotation - Frames[i].Rotation));

                    return new KeyFrame(Time, rot, transl).ToMatrix4();
                }
            }
            return OpenTK.Matrix4.Identity;
        }
    }
}
