/*
 * Draws speech bubbles with Unity's immediate-mode GUI over two characters in an ambient exchange,
 * plus a status badge at the top of the screen. A caller opens an exchange with ShowOpening, which
 * shows the second speaker as "Listening..." until ShowResponse supplies a reply. ShowJoined
 * briefly swaps the badge text, and Clear hides everything. OnGUI runs every frame. It skips
 * drawing during a phase transition or pause, hides any speaker who is occluded or off screen, and
 * moves overlapping bubbles apart. Styles, font and texture are built on first draw and released
 * in OnDestroy.
 */
using UnityEngine;

namespace Sytedex.App
{
    public sealed class AmbientSocialHud : MonoBehaviour
    {
        private string _firstName = string.Empty;
        private string _secondName = string.Empty;
        private string _firstText = string.Empty;
        private string _secondText = string.Empty;
        private Camera _camera;
        private Transform _firstAnchor;
        private Transform _secondAnchor;
        private GUIStyle _bubbleStyle;
        private GUIStyle _textStyle;
        private GUIStyle _nameStyle;
        private GUIStyle _badgeStyle;
        private Texture2D _bubbleTexture;
        private Font _hudFont;
        private float _joinedUntil;
        private SytedexPhaseTransitionController _phaseTransition;
        private ReleaseShellController _releaseShell;
        /// <summary>
        /// Reused by every raycast, so occlusion checks allocate nothing. Hits beyond 16 are
        /// dropped.
        /// </summary>
        private readonly RaycastHit[] _occlusionHits = new RaycastHit[16];

        public bool IsVisible { get; private set; }
        public bool HasCompleteExchange { get; private set; }

        public void Initialize(Camera camera)
        {
            _camera = camera;
        }

        public void ShowOpening(string firstName, Transform firstAnchor, string firstText, string secondName, Transform secondAnchor)
        {
            _firstName = firstName ?? string.Empty;
            _secondName = secondName ?? string.Empty;
            _firstAnchor = firstAnchor;
            _secondAnchor = secondAnchor;
            _firstText = firstText ?? string.Empty;
            _secondText = "Listening...";
            IsVisible = true;
            HasCompleteExchange = false;
        }

        public void ShowResponse(string response)
        {
            // A null or blank reply shows a fallback line. Any other reply is trimmed.
            _secondText = string.IsNullOrWhiteSpace(response) ? "I need a moment to answer." : response.Trim();
            HasCompleteExchange = true;
        }

        public void ShowJoined()
        {
            // Unscaled time keeps the badge up for 3.5 real seconds even when the time scale is
            // changed or zero.
            _joinedUntil = Time.unscaledTime + 3.5f;
        }

        public void Clear()
        {
            IsVisible = false;
            HasCompleteExchange = false;
            _firstAnchor = null;
            _secondAnchor = null;
        }

        private void OnGUI()
        {
            if (!IsVisible || _firstAnchor == null || _secondAnchor == null) return;
            // Both controllers are found lazily and cached. While none exists, the scene search
            // repeats on every OnGUI call.
            if (_phaseTransition == null) _phaseTransition = Object.FindFirstObjectByType<SytedexPhaseTransitionController>();
            if (_releaseShell == null) _releaseShell = Object.FindFirstObjectByType<ReleaseShellController>();
            if ((_phaseTransition != null && _phaseTransition.IsTransitionVisible)
                || (_releaseShell != null && _releaseShell.IsPaused))
            {
                return;
            }
            // Falls back to the main camera if Initialize was never called or its camera was
            // destroyed.
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return;
            EnsureStyles();
            // The offsets of -110 and +110 push the first bubble left of its anchor and the second
            // to the right.
            bool firstVisible = TryBuildBubbleRect(_firstAnchor, _firstText, -110f, out Rect first);
            bool secondVisible = TryBuildBubbleRect(_secondAnchor, _secondText, 110f, out Rect second);
            if (firstVisible && secondVisible && first.Overlaps(second))
            {
                // If both bubbles fit side by side with 24-pixel gaps, they are placed in a row
                // centred on the midpoint of their centres. For example, on a 1920-wide screen
                // each bubble is 520 wide, the total is 1064, and left is clamped to between 12
                // and 844.
                float totalWidth = first.width + second.width + 24f;
                if (totalWidth <= Screen.width - 24f)
                {
                    float left = Mathf.Clamp((first.center.x + second.center.x - totalWidth) * 0.5f,
                                             12f, Screen.width - totalWidth - 12f);
                    // The left-to-right order of the bubbles follows the characters' order on
                    // screen, not the first/second order.
                    bool firstOnLeft = _camera.WorldToScreenPoint(_firstAnchor.position).x <= _camera.WorldToScreenPoint(_secondAnchor.position).x;
                    first.x = firstOnLeft ? left : left + second.width + 24f;
                    second.x = firstOnLeft ? left + first.width + 24f : left;
                    // GUI y grows downward, so Min aligns both bubbles to the higher one.
                    first.y = second.y = Mathf.Min(first.y, second.y);
                }
                else
                {
                    // When they are too wide for one row, the second bubble goes 10 pixels below
                    // the first, capped 145 pixels above the screen bottom. If they still overlap,
                    // the first bubble is lifted above the second, but no higher than 92.
                    second.y = Mathf.Min(first.yMax + 10f, Screen.height - second.height - 145f);
                    if (first.Overlaps(second)) first.y = Mathf.Max(92f, second.y - first.height - 10f);
                }
            }
            if (firstVisible)
            {
                DrawBubble(first, _firstName, _firstText, new Color(0.025f, 0.27f, 0.31f, 0.96f));
                DrawTail(first, _firstAnchor, new Color(0.04f, 0.48f, 0.54f, 0.85f));
            }
            if (secondVisible)
            {
                DrawBubble(second, _secondName, _secondText, new Color(0.32f, 0.13f, 0.035f, 0.96f));
                DrawTail(second, _secondAnchor, new Color(0.55f, 0.24f, 0.07f, 0.85f));
            }
            if (!firstVisible && !secondVisible) return;

            // The joined window takes priority. Otherwise the badge shows whether the reply has
            // arrived yet.
            string badge = Time.unscaledTime < _joinedUntil
                ? "JOINED  //  PERSPECTIVES ADDED TO REASONING TRACE"
                : (HasCompleteExchange ? "AMBIENT SOCIAL EXCHANGE" : "AGENT IS FORMULATING A RESPONSE");
            Color oldColor = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.02f, 0.12f, 0.16f, 0.76f);
            LocalizedGUI.Label(new Rect(Screen.width * 0.5f - 165f, 66f, 330f, 28f), badge, _badgeStyle);
            GUI.backgroundColor = oldColor;
        }

        private bool TryBuildBubbleRect(Transform anchor, string text, float horizontalOffset, out Rect panel)
        {
            panel = default(Rect);
            if (!IsVisibleFromCamera(anchor)) return false;
            // WorldToScreenPoint measures y from the bottom. A z of 0 or less means the point is
            // behind the camera. Anchors more than 80 pixels off screen are culled.
            Vector3 anchorPoint = _camera.WorldToScreenPoint(ToyCharacterVisual.SpeechAnchor(anchor, 2.05f));
            if (anchorPoint.z <= 0f || anchorPoint.x < -80f || anchorPoint.x > Screen.width + 80f || anchorPoint.y < -80f || anchorPoint.y > Screen.height + 80f)
                return false;
            // Bubble width is 30% of screen width, clamped to 360..520. For example, a 1280-wide
            // screen gives 384.
            float width = Mathf.Clamp(Screen.width * 0.30f, 360f, 520f);
            float nameHeight = Mathf.Max(30f, _nameStyle.lineHeight + 10f);
            // The text is measured at width minus 40, matching the 20-pixel side insets in
            // DrawBubble. The name row and 32 pixels of padding are added, and the result is
            // clamped to at least 118 and at most the screen height minus 260.
            float height = Mathf.Clamp(_textStyle.CalcHeight(new GUIContent(text), width - 40f) + nameHeight + 32f,
                                       118f, Screen.height - 260f);
            float x = Mathf.Clamp(anchorPoint.x - width * 0.5f + horizontalOffset, 12f, Screen.width - width - 12f);
            // Screen.height - anchorPoint.y converts to GUI coordinates, and the bubble's bottom
            // edge sits 18 pixels above the anchor. The y value is kept between 92 and 160 pixels
            // above the screen bottom.
            float y = Mathf.Clamp(Screen.height - anchorPoint.y - height - 18f, 92f, Screen.height - height - 160f);
            panel = new Rect(x, y, width, height);
            return true;
        }

        private void DrawTail(Rect panel, Transform actor, Color color)
        {
            // The tail points at a lower spot on the character (height 1.7) than the bubble's
            // anchor (2.05). Its y is flipped into GUI coordinates.
            Vector3 actorPoint = _camera.WorldToScreenPoint(ToyCharacterVisual.SpeechAnchor(actor, 1.7f));
            ArcadeSpeechTail.Draw(panel, new Vector2(actorPoint.x, Screen.height - actorPoint.y), color);
        }

        private bool IsVisibleFromCamera(Transform anchor)
        {
            if (anchor == null) return false;
            Vector3 from = _camera.transform.position;
            Vector3 to = ToyCharacterVisual.SpeechAnchor(anchor, 1.45f) - Vector3.up * 0.20f;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Characters farther than 9.5 units are hidden. The lower bound also guards the
            // division by distance below.
            if (distance > 9.5f || distance <= 0.01f) return false;
            // The ray stops 0.12 short of the target. The mask leaves out layer 2, Unity's Ignore
            // Raycast layer, and trigger colliders are ignored.
            int hitCount = Physics.RaycastNonAlloc(from, delta / distance, _occlusionHits, distance - 0.12f,
                                                   ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
            {
                Transform hit = _occlusionHits[index].transform;
                // Hits on the camera's own hierarchy or on the anchor's children do not block. Any
                // other hit hides the bubble.
                if (hit == null || hit.root == _camera.transform.root || hit.IsChildOf(anchor)) continue;
                return false;
            }
            return true;
        }

        private void DrawBubble(Rect panel, string speaker, string text, Color background)
        {
            float x = panel.x;
            float y = panel.y;
            float width = panel.width;
            float height = panel.height;
            Color oldColor = GUI.backgroundColor;
            GUI.backgroundColor = background;
            LocalizedGUI.Box(panel, GUIContent.none, _bubbleStyle);
            GUI.backgroundColor = oldColor;
            // Uses the same name-row formula as TryBuildBubbleRect, so the drawn layout matches
            // the measured height.
            float nameHeight = Mathf.Max(30f, _nameStyle.lineHeight + 10f);
            LocalizedGUI.Label(new Rect(x + 20f, y + 12f, width - 40f, nameHeight), speaker.ToUpperInvariant(), _nameStyle);
            LocalizedGUI.Label(new Rect(x + 20f, y + 16f + nameHeight, width - 40f, height - nameHeight - 30f), text, _textStyle);
        }

        private void EnsureStyles()
        {
            // All four styles are created together, so one null check covers them all. Font sizes
            // are fixed from Screen.height at the first draw. For example, a 1080-high screen
            // gives 1080/42 ≈ 25.7, which rounds to 26, within the 20..27 range.
            if (_bubbleStyle != null) return;
            _bubbleTexture = CreateRoundedTexture(64, 13f);
            _bubbleTexture.name = "Ambient Rounded Bubble Backdrop";
            _bubbleTexture.hideFlags = HideFlags.HideAndDontSave;
            _hudFont = SytedexHudTypography.CreateDynamicFont("NotoSansUI-Dialogue");
            _bubbleStyle = new GUIStyle(GUI.skin.box)
            {
                font = _hudFont,
                normal = { background = _bubbleTexture, textColor = new Color(0.96f, 0.99f, 1f) },
                border = new RectOffset(16, 16, 16, 16),
                fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 42f), 20, 27),
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(14, 14, 10, 10)
            };
            _nameStyle = new GUIStyle(GUI.skin.label)
            {
                font = _hudFont,
                fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 48f), 18, 24),
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.85f, 0.48f) }
            };
            _textStyle = new GUIStyle(GUI.skin.label)
            {
                font = _hudFont,
                fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 42f), 20, 27),
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                normal = { textColor = new Color(0.96f, 0.99f, 1f) },
                padding = new RectOffset(0, 0, 0, 0)
            };
            _badgeStyle = new GUIStyle(GUI.skin.box)
            {
                font = _hudFont,
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { background = _bubbleTexture, textColor = Color.white },
                border = new RectOffset(16, 16, 16, 16)
            };
            // Prewarms the font at every size the styles use.
            SytedexHudTypography.Prewarm(_hudFont, new[] { _bubbleStyle.fontSize, _nameStyle.fontSize,
                                         _textStyle.fontSize, _badgeStyle.fontSize });
        }

        private void OnDestroy()
        {
            if (_bubbleTexture != null) Destroy(_bubbleTexture);
            SytedexHudTypography.ReleaseRuntimeFont(_hudFont);
        }

        private static Texture2D CreateRoundedTexture(int size, float radius)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are the distances past the inner corner square, and are zero along
                    // the straight edges. This gives alpha 1 inside and a one-pixel fade at the
                    // rounded rim. For example, with size 64 and radius 13, pixel (0,0) has a
                    // distance of about 18.4, so its alpha clamps to 0.
                    float dx = Mathf.Max(new[] { radius - x, x - (size - 1f - radius), 0f });
                    float dy = Mathf.Max(new[] { radius - y, y - (size - 1f - radius), 0f });
                    float alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 1f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }
    }
}
