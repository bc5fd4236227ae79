// Stand-in for Unity's JsonUtility, handed on to Newtonsoft.Json with Unity's field rules:
// public fields and [SerializeField] private fields, no properties, [NonSerialized] skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            var serializer = JsonSerializer.Create(s_settings);
            using var writer = new StringWriter();
            using var json = new JsonTextWriter(writer)
            {
                Formatting = prettyPrint ? Formatting.Indented : Formatting.None,
                Indentation = 4
            };
            serializer.Serialize(json, obj);
            json.Flush();
            return writer.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default;
            }
            return JsonConvert.DeserializeObject<T>(json, s_settings);
        }

        sealed class UnityFieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                {
                    // Base-class fields come first, each class in declaration order.
                    int at = 0;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly)
                        {
                            continue;
                        }
                        // Unlike Unity, this does not check the field's type. A field whose class
                        // lacks [Serializable], or a dictionary, is still written here, where
                        // Unity skips it.
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                        {
                            members.Insert(at++, f);
                        }
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }
        }
    }
}
