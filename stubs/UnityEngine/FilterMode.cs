// Stand-in for Unity's FilterMode: how a texture is sampled; the stand-in renderer ignores it.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear
    }
}
