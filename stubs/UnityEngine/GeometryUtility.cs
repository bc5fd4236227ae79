// Stand-in for Unity's Plane, GeometryUtility and GL as the game calls them. There is no GPU: the
// GPU projection matrix is the projection itself, and the frustum planes are left open, so every
// box counts as visible.
namespace UnityEngine
{
    public struct Plane
    {
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => true;
    }

    public sealed class GL
    {
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
