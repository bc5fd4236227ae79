// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer, Material and RenderSettings:
// plain data. A renderer's world bounds come from its mesh bounds (or a unit cube, the primitives'
// size) through its transform; the stand-in renderer fills them flat in the material's colour.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            enableInstancing = source.enableInstancing;
            foreach (var pair in source._values)
            {
                _values[pair.Key] = pair.Value;
            }
            _keywords.UnionWith(source._keywords);
        }

        // A placeholder asset (Resources.Load) has no shader.
        internal Material()
        {
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        // Any property may be set on the stand-in's plain materials.
        public bool HasProperty(string name) => true;

        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }

        // The colour the flat renderer fills with: the URP base colour, else the legacy one.
        internal bool TryGetColor(out Color color) => TryColor(_values, out color);

        internal static bool TryColor(Dictionary<string, object> values, out Color color)
        {
            foreach (var key in new[] { "_BaseColor", "_Color" })
            {
                if (values.TryGetValue(key, out var value) && value is Color c)
                {
                    color = c;
                    return true;
                }
            }
            color = default;
            return false;
        }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        Material _instance;
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
                _instance = null;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value == null ? new Material[0] : (Material[])value.Clone();
                _instance = null;
            }
        }

        // The first read gives the renderer its own copy of the shared material, as in Unity.
        public Material material
        {
            get
            {
                if (_instance == null)
                {
                    var shared = sharedMaterial;
                    var copy = shared != null ? new Material(shared) { name = shared.name + " (Instance)" } : new Material((Shader)null);
                    sharedMaterial = copy;
                    _instance = copy;
                }
                return _instance;
            }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties;
        }

        // Fills the block with what was set on this renderer.
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) return;
            properties.values.Clear();
            if (_block == null) return;
            foreach (var pair in _block.values)
            {
                properties.values[pair.Key] = pair.Value;
            }
        }

        // Mesh bounds (or a unit cube) through the transform, as an axis-aligned world box.
        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                var t = transform;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z);
                    var world = t.TransformPoint(corner);
                    min = i == 0 ? world : Vector3.Min(min, world);
                    max = i == 0 ? world : Vector3.Max(max, world);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        // The colour the flat renderer fills with: a property block's colour, else the material's,
        // else a light grey.
        internal Color FlatColor
        {
            get
            {
                if (_block != null && Material.TryColor(_block.values, out var blockColor)) return blockColor;
                var shared = sharedMaterial;
                if (shared != null && shared.TryGetColor(out var color)) return color;
                return new Color(0.75f, 0.75f, 0.75f, 1f);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class RenderSettings : Object
    {
        public static Material skybox { get; set; }
    }
}
