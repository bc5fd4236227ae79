// Stand-in for Unity's rendering of a frame (no Unity counterpart by this name): a plain flat
// renderer. It draws only when a capture asks for a frame: the main camera's clear colour, then each
// enabled mesh renderer's triangles (or, for a mesh without them, its world bounds as a box) through the camera's perspective, filled flat in its
// material's colour with a depth buffer (nearer over farther), then the IMGUI boxes and textures of
// the last Repaint. No lighting, no glyphs. It also keeps the text the last frame showed.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static class StandInRenderer
    {
        static List<GUI.Drawn> s_shown = new List<GUI.Drawn>();

        static readonly Dictionary<PrimitiveType, Mesh> s_primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_defaultMaterial;

        // A primitive gets its shared mesh (the bounds of its shape) and the default material.
        internal static void FinishPrimitive(GameObject go, PrimitiveType type)
        {
            if (!s_primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
            {
                var size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
                mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
                s_primitiveMeshes[type] = mesh;
            }
            if (s_defaultMaterial == null) s_defaultMaterial = new Material((Shader)null) { name = "Default-Material" };
            var filter = go.GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null) renderer.sharedMaterial = s_defaultMaterial;
        }

        // End of the frame's GUI: what the Repaint drew becomes the shown frame.
        internal static void Publish()
        {
            s_shown = new List<GUI.Drawn>(GUI.s_drawn);
        }

        internal static void Reset()
        {
            s_shown.Clear();
        }

        internal static List<(Rect rect, string text)> ScreenText()
        {
            var lines = new List<(Rect, string)>();
            foreach (var d in s_shown)
            {
                if (d.text != null) lines.Add((d.rect, d.text));
            }
            foreach (Text text in Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (!text.isActiveAndEnabled || string.IsNullOrEmpty(text.text)) continue;
                if (TextRect(text, out var rect)) lines.Add((rect, text.text));
            }
            // World text (TextMesh) shows where its point is in view and its renderer is on.
            foreach (TextMesh mesh in Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
            {
                var renderer = mesh.GetComponent<MeshRenderer>();
                if (string.IsNullOrEmpty(mesh.text) || (renderer != null && !renderer.enabled)) continue;
                if (InView(mesh.transform.position, out var rect)) lines.Add((rect, mesh.text));
            }
            return lines;
        }

        static bool InView(Vector3 world, out Rect rect)
        {
            rect = Rect.zero;
            var camera = Camera.main;
            if (camera == null) return false;
            var p = camera.WorldToScreenPoint(world);
            if (p.z <= 0f || p.x < 0f || p.y < 0f || p.x > Screen.width || p.y > Screen.height) return false;
            rect = new Rect(p.x, Screen.height - p.y, 0f, 0f);
            return true;
        }

        // A uGUI text on an overlay canvas is placed by its rect transforms; on a world-space
        // canvas, at its point through the main camera, when that is in view.
        static bool TextRect(Text text, out Rect rect)
        {
            rect = Rect.zero;
            var canvas = text.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.renderMode == RenderMode.WorldSpace) return InView(text.transform.position, out rect);
            var r = LayoutRect(text.transform);
            rect = new Rect(r.x, Screen.height - r.yMax, r.width, r.height);
            return true;
        }

        // A rect transform's rect in screen pixels (origin bottom left) inside its parent's rect.
        static Rect LayoutRect(Transform t)
        {
            var screen = new Rect(0f, 0f, Screen.width, Screen.height);
            if (!(t is RectTransform rt) || t.GetComponent<Canvas>() != null) return screen;
            var parent = t.parent != null ? LayoutRect(t.parent) : screen;
            float x0 = parent.x + parent.width * rt.anchorMin.x, x1 = parent.x + parent.width * rt.anchorMax.x;
            float y0 = parent.y + parent.height * rt.anchorMin.y, y1 = parent.y + parent.height * rt.anchorMax.y;
            float w = x1 - x0 + rt.sizeDelta.x, h = y1 - y0 + rt.sizeDelta.y;
            float px = x0 + (x1 - x0) * rt.pivot.x + rt.anchoredPosition.x, py = y0 + (y1 - y0) * rt.pivot.y + rt.anchoredPosition.y;
            return new Rect(px - w * rt.pivot.x, py - h * rt.pivot.y, w, h);
        }

        // The frame as Unity's textures hold it: row 0 at the bottom.
        internal static Color32[] Render(int width, int height)
        {
            var pixels = new Color32[width * height];
            var camera = Camera.main;
            Array.Fill(pixels, camera != null ? (Color32)Opaque(camera.backgroundColor) : new Color32(0, 0, 0, 255));
            if (camera != null) DrawScene(camera, pixels, width, height);
            foreach (var d in s_shown)
            {
                if (d.fill.a > 0f) FillRect(pixels, width, height, d.rect, d.fill);
            }
            return pixels;
        }

        static Color Opaque(Color c) => new Color(c.r, c.g, c.b, 1f);

        static readonly int[] s_faces =
        {
            0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1,
            2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3
        };

        static void DrawScene(Camera camera, Color32[] pixels, int width, int height)
        {
            // 1/z per pixel: larger is nearer; 0 is empty.
            var depth = new float[width * height];
            float near = Mathf.Max(0.01f, camera.nearClipPlane), far = camera.farClipPlane;
            float tan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = camera.aspect;
            var corners = new Vector3[8];
            var polygon = new List<Vector3>(8);
            foreach (Renderer renderer in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!Drawn(renderer)) continue;
                var b = renderer.bounds;
                bool anyInFront = false;
                for (int i = 0; i < 8; i++)
                {
                    var world = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    corners[i] = camera.ToView(world);
                    anyInFront |= corners[i].z > near && corners[i].z < far;
                }
                if (!anyInFront) continue;
                Color32 color = Opaque(renderer.FlatColor);
                // A mesh built with triangles (ridges, batches) is drawn by its triangles, as Unity
                // draws it; its bounds box would wall the camera in. Other meshes are their box.
                var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                var points = corners;
                var faces = s_faces;
                if (renderer is MeshRenderer && mesh != null && mesh.vertexCount > 0 && mesh.triangles.Length > 0)
                {
                    points = mesh.vertices;
                    for (int i = 0; i < points.Length; i++) points[i] = camera.ToView(renderer.transform.TransformPoint(points[i]));
                    faces = mesh.triangles;
                }
                for (int f = 0; f + 2 < faces.Length; f += 3)
                {
                    polygon.Clear();
                    ClipNear(points[faces[f]], points[faces[f + 1]], points[faces[f + 2]], near, polygon);
                    for (int k = 1; k + 1 < polygon.Count; k++)
                    {
                        Triangle(Project(polygon[0], tan, aspect, width, height), Project(polygon[k], tan, aspect, width, height),
                            Project(polygon[k + 1], tan, aspect, width, height), color, pixels, depth, width, height);
                    }
                }
            }
        }

        // Mesh renderers and skinned meshes are drawn; lines, and the meshes behind world text, are not.
        static bool Drawn(Renderer renderer)
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) return false;
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) return false;
            return renderer.GetComponent<TextMesh>() == null;
        }

        // The part of a camera-space triangle in front of the near plane.
        static void ClipNear(Vector3 a, Vector3 b, Vector3 c, float near, List<Vector3> output)
        {
            var input = new[] { a, b, c };
            for (int i = 0; i < 3; i++)
            {
                var p = input[i];
                var q = input[(i + 1) % 3];
                bool pIn = p.z >= near, qIn = q.z >= near;
                if (pIn) output.Add(p);
                if (pIn != qIn)
                {
                    float t = (near - p.z) / (q.z - p.z);
                    output.Add(p + (q - p) * t);
                }
            }
        }

        // Camera space to pixels (row 0 at the bottom); z becomes 1/z for the depth test.
        static Vector3 Project(Vector3 v, float tan, float aspect, int width, int height)
        {
            return new Vector3((v.x / (v.z * tan * aspect) * 0.5f + 0.5f) * width, (v.y / (v.z * tan) * 0.5f + 0.5f) * height, 1f / v.z);
        }

        // Each row is filled over the span where all three barycentric weights are positive.
        static void Triangle(Vector3 a, Vector3 b, Vector3 c, Color32 color, Color32[] pixels, float[] depth, int width, int height)
        {
            float area = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            if (Mathf.Abs(area) < 1e-6f) return;
            int y0 = Math.Max(0, (int)Math.Floor(Math.Min(a.y, Math.Min(b.y, c.y))));
            int y1 = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(a.y, Math.Max(b.y, c.y))));
            float b0 = (b.y - c.y) / area, b1 = (c.y - a.y) / area, b2 = -b0 - b1;
            for (int y = y0; y <= y1; y++)
            {
                float py = y + 0.5f;
                float a0 = (b.x * (c.y - py) - (b.y - py) * c.x) / area;
                float a1 = (c.x * (a.y - py) - (c.y - py) * a.x) / area;
                float a2 = 1f - a0 - a1;
                float lo = 0f, hi = width;
                if (!Span(a0, b0, ref lo, ref hi) || !Span(a1, b1, ref lo, ref hi) || !Span(a2, b2, ref lo, ref hi)) continue;
                int x0 = Math.Max(0, (int)Math.Ceiling(lo - 0.5f)), x1 = Math.Min(width - 1, (int)Math.Floor(hi - 0.5f));
                int row = y * width;
                for (int x = x0; x <= x1; x++)
                {
                    float px = x + 0.5f;
                    float w0 = a0 + b0 * px, w1 = a1 + b1 * px;
                    float z = w0 * a.z + w1 * b.z + (1f - w0 - w1) * c.z;
                    int i = row + x;
                    if (z <= depth[i]) continue;
                    depth[i] = z;
                    pixels[i] = color;
                }
            }
        }

        // Narrows [lo, hi] to where offset + slope * x >= 0; false when nothing is left.
        static bool Span(float offset, float slope, ref float lo, ref float hi)
        {
            if (Mathf.Abs(slope) < 1e-12f) return offset >= 0f;
            float x = -offset / slope;
            if (slope > 0f) lo = Mathf.Max(lo, x);
            else hi = Mathf.Min(hi, x);
            return lo <= hi;
        }

        // An IMGUI rect (screen pixels, origin top left) blended over the frame.
        static void FillRect(Color32[] pixels, int width, int height, Rect r, Color color)
        {
            int x0 = Math.Max(0, (int)Math.Round(r.xMin)), x1 = Math.Min(width, (int)Math.Round(r.xMax));
            int top = Math.Max(0, (int)Math.Round(r.yMin)), bottom = Math.Min(height, (int)Math.Round(r.yMax));
            float a = Mathf.Clamp01(color.a);
            for (int gy = top; gy < bottom; gy++)
            {
                int row = (height - 1 - gy) * width;
                for (int x = x0; x < x1; x++)
                {
                    var p = pixels[row + x];
                    pixels[row + x] = new Color32(
                        (byte)(p.r + (Mathf.Clamp01(color.r) * 255f - p.r) * a),
                        (byte)(p.g + (Mathf.Clamp01(color.g) * 255f - p.g) * a),
                        (byte)(p.b + (Mathf.Clamp01(color.b) * 255f - p.b) * a),
                        255);
                }
            }
        }
    }
}
