// Stand-in for Unity's UnityEngine.Object: the base of every engine object. A destroyed object
// compares equal to null and converts to false, as in Unity.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        static readonly object s_mark = new object();
        // Every live engine object, for Resources.FindObjectsOfTypeAll; weak, so garbage still goes.
        static ConditionalWeakTable<Object, object> s_all = new ConditionalWeakTable<Object, object>();

        readonly int _instanceId;
        bool _destroyed;
        string _name = string.Empty;

        public Object()
        {
            // IDs here count up from 1, so they are always positive. Unity gives negative IDs to
            // objects created at run time.
            _instanceId = Interlocked.Increment(ref s_nextId);
            s_all.AddOrUpdate(this, s_mark);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        internal bool IsDestroyed => _destroyed;

        internal void MarkDestroyed()
        {
            _destroyed = true;
            s_all.Remove(this);
        }

        internal static IEnumerable<Object> AllLiveObjects()
        {
            foreach (var pair in s_all)
            {
                if (!pair.Key._destroyed)
                {
                    yield return pair.Key;
                }
            }
        }

        internal static void ResetAll()
        {
            s_all = new ConditionalWeakTable<Object, object>();
        }

        static bool IsNull(Object o) => o is null || o._destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => _instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destruction happens after the current update loop, as in Unity.
        public static void Destroy(Object obj)
        {
            EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                // Here a child marks its whole root as kept. Unity keeps only root objects and
                // warns for a child.
                go.transform.root.gameObject.KeptAcrossLoads = true;
            }
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in EngineLoop.FindObjects(typeof(T), false))
            {
                return (T)o;
            }
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in EngineLoop.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include))
            {
                list.Add((T)o);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)EngineLoop.Clone(original, parent, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)EngineLoop.Clone(original, parent, position, rotation);
        }
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0
    }
}
