// Stand-in for Unity's UnityEngine.Object: the base of every engine object. A destroyed object
// compares equal to null and converts to false, as in Unity.
namespace UnityEngine
{
    public class Object
    {
        bool _destroyed;

        public string name { get; set; } = string.Empty;

        internal bool IsDestroyed => _destroyed;

        internal void MarkDestroyed()
        {
            _destroyed = true;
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

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;
    }
}
