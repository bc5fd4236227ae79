// Stand-in for Unity's Rect: an axis-aligned 2D rectangle (GUI coordinates, y down).
using System;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        float _x;
        float _y;
        float _width;
        float _height;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _width; set => _width = value; }
        public float height { get => _height; set => _height = value; }
        public Vector2 position { get => new Vector2(_x, _y); set { _x = value.x; _y = value.y; } }
        public Vector2 size { get => new Vector2(_width, _height); set { _width = value.x; _height = value.y; } }
        public Vector2 center => new Vector2(_x + _width / 2f, _y + _height / 2f);
        /// <summary>
        /// With a negative width this gives the smaller edge, so Contains and Overlaps treat
        /// inverted rects like normal ones, whereas in Unity xMin is just x, xMax is x plus width,
        /// and both have setters.
        /// </summary>
        public float xMin => Math.Min(_x, _x + _width);
        public float xMax => Math.Max(_x, _x + _width);
        public float yMin => Math.Min(_y, _y + _height);
        public float yMax => Math.Max(_y, _y + _height);

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect a, Rect b) => a._x == b._x && a._y == b._y && a._width == b._width && a._height == b._height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) => this == other;
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(_x, _y, _width, _height);

        public override string ToString()
        {
            return $"(x:{Format.F(_x)}, y:{Format.F(_y)}, width:{Format.F(_width)}, height:{Format.F(_height)})";
        }
    }
}
