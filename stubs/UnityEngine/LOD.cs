// Stand-in for Unity's LOD and LODGroup: the levels of detail are stored; every renderer stays
// drawn.
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        public void SetLODs(LOD[] lods) => _lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();

        public void RecalculateBounds()
        {
        }
    }
}
