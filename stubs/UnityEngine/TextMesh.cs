// Stand-in for Unity's TextMesh: a world-space text label kept as plain data; its text is read back
// by the game (localisation, QA reports). As in Unity, it draws through a MeshRenderer on the same
// GameObject.
namespace UnityEngine
{
    public enum TextAlignment
    {
        Left,
        Center
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public bool richText { get; set; } = true;
    }
}
