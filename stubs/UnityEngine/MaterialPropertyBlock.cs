// Stand-in for Unity's MaterialPropertyBlock: per-renderer material overrides kept by property
// name.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, properties are set by name only, never by integer ID.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => values[name] = value;

        public void SetFloat(string name, float value) => values[name] = value;

        public void SetVector(string name, Vector4 value) => values[name] = value;

        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;

        public void SetTexture(string name, Texture value) => values[name] = value;
    }
}
