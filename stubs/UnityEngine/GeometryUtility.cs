// Stand-in for Unity's Plane, GeometryUtility and GL as the game calls them. There is no GPU: the
// GPU projection matrix is the projection itself, and the frustum planes are left open, so every
// box counts as visible.
namespace UnityEngine
{
    public struct Plane
    {
        // A default plane (zero normal) keeps every point on its inner side.
        internal Vector3 normal;
        internal float distance;
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null) return;
            for (int i = 0; i < planes.Length; i++) planes[i] = default;
        }

        // A box is outside when it lies wholly behind one plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            if (planes == null) return true;
            foreach (var p in planes)
            {
                var far = new Vector3(
                    p.normal.x >= 0 ? bounds.max.x : bounds.min.x,
                    p.normal.y >= 0 ? bounds.max.y : bounds.min.y,
                    p.normal.z >= 0 ? bounds.max.z : bounds.min.z);
                if (p.normal.x * far.x + p.normal.y * far.y + p.normal.z * far.z + p.distance < 0) return false;
            }
            return true;
        }
    }

    public sealed class GL
    {
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
