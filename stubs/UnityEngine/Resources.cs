// Stand-in for Unity's Resources: there are no packed assets, so Load gives the host's asset
// or a blank engine placeholder; the game's own data assets come back null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Resources
    {
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        static Object Load(string path, Type type)
        {
            var provided = EngineHost.ResourceProvider?.Invoke(path, type);
            if (provided != null)
            {
                return provided;
            }
            // Game data (ScriptableObjects of the game) holds authored content no blank copy has.
            if (type.Assembly != typeof(Resources).Assembly)
            {
                return null;
            }
            string name = path.Substring(path.LastIndexOf('/') + 1);
            if (type == typeof(GameObject))
            {
                return new GameObject(name, true, null);
            }
            var placeholder = CreateBlank(type);
            if (placeholder != null)
            {
                placeholder.name = name;
            }
            return placeholder;
        }

        static Object CreateBlank(Type type)
        {
            try
            {
                return (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                // No parameterless constructor (e.g. a texture): the smallest one, given 1s and defaults.
                var ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).FirstOrDefault();
                if (ctor == null)
                {
                    return null;
                }
                var args = ctor.GetParameters().Select(p => p.ParameterType == typeof(int) ? 1 : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                return (Object)ctor.Invoke(args);
            }
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.AllLiveObjects())
            {
                if (o is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }
    }
}
