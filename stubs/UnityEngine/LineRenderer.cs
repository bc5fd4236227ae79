// Stand-in for Unity's LineRenderer: the line's points and look are stored as plain data.
namespace UnityEngine
{
    public enum LineAlignment
    {
        View
    }

    public enum LineTextureMode
    {
        Stretch
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value < 0 ? 0 : value);
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        // An index outside the line is ignored.
        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < _positions.Length) _positions[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            for (int i = 0; i < positions.Length && i < _positions.Length; i++) _positions[i] = positions[i];
        }
    }
}
