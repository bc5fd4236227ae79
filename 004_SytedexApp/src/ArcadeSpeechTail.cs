/*
 * Draws a speech-bubble tail from the bottom edge of a GUI panel toward a head point, tinted with
 * the given colour. It uses a 32-pixel wedge texture that is built once and then reused.
 */
using UnityEngine;

namespace Sytedex.App
{
    public static class ArcadeSpeechTail
    {
        private static Texture2D _triangle;

        public static void Draw(Rect panel, Vector2 head, Color color)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (_triangle == null)
            {
                _triangle = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                        _triangle.SetPixel(x, y, new Color(1f, 1f, 1f,
                            Mathf.Clamp01((y + .5f) * .5f - Mathf.Abs(x - 15.5f))));
                _triangle.Apply();
            }
            // The tail base follows head.x but stays 24 px inside the panel's sides and 2 px above
            // its bottom. A head above that base draws nothing.
            var b = new Vector2(Mathf.Clamp(head.x, panel.x + 24, panel.xMax - 24), panel.yMax - 2);
            var d = head - b;
            if (d.y < 0) return;
            var original = GUI.matrix;
            var originalColor = GUI.color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - 90, b);
            GUI.color = color;
            GUI.DrawTexture(new Rect(b.x - 10, b.y, 20, Mathf.Clamp(d.magnitude, 12, 36)), _triangle);
            GUI.matrix = original;
            GUI.color = originalColor;
        }
    }
}
