// Stand-in for Unity's AI Navigation package (Unity.AI.Navigation): BuildNavMesh registers one
// NavMesh data at the surface; nothing is baked, since the stand-in NavMesh is walkable
// everywhere. NavMeshModifier settings are stored.
namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;

    public enum CollectObjects
    {
        All
    }

    public class NavMeshSurface : MonoBehaviour
    {
        NavMeshDataInstance _instance;

        public CollectObjects collectObjects { get; set; }
        public NavMeshCollectGeometry useGeometry { get; set; }

        public void BuildNavMesh()
        {
            RemoveData();
            _instance = NavMesh.AddNavMeshData(new NavMeshData { bounds = new Bounds(transform.position, Vector3.zero) });
        }

        public void RemoveData()
        {
            if (_instance.valid) _instance.Remove();
            _instance = default;
        }
    }

    public class NavMeshModifier : MonoBehaviour
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool applyToChildren { get; set; } = true;
    }
}
