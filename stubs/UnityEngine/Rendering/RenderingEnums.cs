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
        Null,
        // The stand-in's own flat renderer (StandInRenderer), which draws the frames that are
        // captured; Unity has no member for it, and it is not Null (no device, nothing drawn).
        StandInFlatRenderer
    }
}
