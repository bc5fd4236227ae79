// Stand-in for Unity's Shader: a name only. Find returns the same named shader for each name.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Shaders.TryGetValue(name, out var shader) || shader == null)
            {
                shader = new Shader { name = name };
                Shaders[name] = shader;
            }
            return shader;
        }
    }
}
