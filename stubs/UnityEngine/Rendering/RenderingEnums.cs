// Stand-ins for Unity's UnityEngine.Rendering enums: shadow casting of a renderer and the kind of
// graphics device (SystemInfo.graphicsDeviceType).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum GraphicsDeviceType
    {
        Null
    }
}
