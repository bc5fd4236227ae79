// Stand-in for Unity's Light: its settings are stored; the stand-in renderer draws no lighting.
namespace UnityEngine
{
    public enum LightType
    {
        Point
    }

    public enum LightShadows
    {
        None
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}
