/*
 * Common draw-and-animate contract for meshes, groups, models and levels of detail.
 */
namespace TFMV
{
    interface ITFMesh
    {
        void Draw(GLRenderer.DrawingMode Mode);
        void SetCurrentAnimation(string Animation, int ElapsedTime = 0);
    }
}
