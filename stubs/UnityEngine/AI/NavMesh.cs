// Stand-in for Unity's UnityEngine.AI navigation. The walkable surface is everywhere: a sampled
// position is the point itself and every path is the straight line between its ends. Built or
// added NavMesh data is only registered, so that the triangulation reports vertices once there is
// some.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathInvalid
    }

    public enum ObstacleAvoidanceType
    {
        HighQualityObstacleAvoidance
    }

    public enum NavMeshObstacleShape
    {
        Box
    }

    public enum NavMeshBuildSourceShape
    {
        Box,
        ModifierBox
    }

    public enum NavMeshCollectGeometry
    {
        PhysicsColliders
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
    }

    public struct NavMeshBuildSettings
    {
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];

        // A path not yet calculated is invalid.
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public sealed class NavMeshData : Object
    {
        internal Bounds bounds;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;

        public bool valid => data != null && NavMesh.Registered.Contains(data);

        public void Remove() => NavMesh.Registered.Remove(data);
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Area 0 is walkable, area 1 is not; other names are unknown (-1).
        static readonly string[] AreaNames = { "Walkable", "Not Walkable" };

        internal static readonly List<NavMeshData> Registered = new List<NavMeshData>();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) return false;
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        // Four corners of each registered data's bounds, at the bottom of the bounds.
        public static NavMeshTriangulation CalculateTriangulation()
        {
            var vertices = new List<Vector3>();
            foreach (var data in Registered)
            {
                Vector3 min = data.bounds.min;
                Vector3 max = data.bounds.max;
                vertices.Add(new Vector3(min.x, min.y, min.z));
                vertices.Add(new Vector3(max.x, min.y, min.z));
                vertices.Add(new Vector3(max.x, min.y, max.z));
                vertices.Add(new Vector3(min.x, min.y, max.z));
            }
            return new NavMeshTriangulation { vertices = vertices.ToArray() };
        }

        public static int GetAreaFromName(string areaName) => System.Array.IndexOf(AreaNames, areaName);

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => default;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default;
            if (!Registered.Contains(navMeshData)) Registered.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }
    }

    public static class NavMeshBuilder
    {
        // The data covers the build bounds placed at the given position; the sources are not
        // baked.
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            return new NavMeshData { bounds = new Bounds(localBounds.center + position, localBounds.size) };
        }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }
}
