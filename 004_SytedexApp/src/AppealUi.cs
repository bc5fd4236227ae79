/*
 * Provides immediate-mode drawing helpers for the Stage 2 screens: shared text styles, a
 * procedurally built rounded panel texture, atlas-based icons and portraits, buttons with hover
 * tooltips, and a virtual 1600×900 canvas. Callers set up scaling with Begin, then draw controls
 * that record the hovered tooltip during Repaint. They finish with Tooltip, which draws that text
 * and clears it. The instance owns a runtime font and the generated texture, and Dispose releases
 * both.
 */
using Sytedex.Scenario;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>Stage 2 retains its authored art but owns native text rendering.</summary>
    internal sealed class AppealUi : System.IDisposable
    {
        /// <summary>
        /// Every style built by Style uses this font, and Dispose hands it back to
        /// SytedexHudTypography.
        /// </summary>
        public readonly Font Font = SytedexHudTypography.CreateDynamicFont("NotoSansUI-Regular");
        public static readonly Color Cyan = new Color(.23f,.89f,.85f), Gold = new Color(1,.73f,.34f), Ink = new Color(.035f,.065f,.105f,1);
        /// <summary>
        /// Any of these atlases may load as null, and Icon and Portrait then draw nothing.
        /// </summary>
        readonly Texture2D _icons = Resources.Load<Texture2D>("Sytedex/UI/HudFeatureIcons-v2"), _actions = Resources.Load<Texture2D>("Sytedex/UI/LearningActionIcons-v2"), _portraits = Resources.Load<Texture2D>("Sytedex/UI/NPC_PortraitAtlas-v2");
        public GUIStyle Title, Heading, Text, Small, Button, Input, DarkText, DarkHeading, Micro;
        /// <summary>
        /// _hoverTip carries the hovered control's tooltip from TrackTooltip to the next Tooltip
        /// call.
        /// </summary>
        GUIStyle _compactButton, _iconHit; string _hoverTip; readonly Texture2D _rounded; readonly GUIStyle _surface;

        /// <summary>
        /// Reads GUI.skin, which Unity permits only inside OnGUI, so the instance has to be
        /// constructed there.
        /// </summary>
        public AppealUi()
        {
            Title = Style(40, Color.white, FontStyle.Bold); Heading = Style(24, Cyan, FontStyle.Bold); Text = Style(21, new Color(.88f, .92f, .96f));
            Small = Style(17, new Color(.65f, .76f, .83f)); Button = Style(20, Color.white, FontStyle.Bold); Button.alignment = TextAnchor.MiddleCenter;
            Button.hover.textColor = Color.white; Button.active.textColor = Gold; Button.focused.textColor = Color.white;
            // The left padding of 52 leaves room for the 34-pixel icon that Action draws at x+10
            // on compact buttons.
            _compactButton = new GUIStyle(Button) { padding = new RectOffset(52, 14, 0, 0) }; _iconHit = new GUIStyle(Button);
            Input = new GUIStyle(GUI.skin.textArea) { font = Font, fontSize = 21, wordWrap = true, padding = new RectOffset(14, 14, 12, 12) };
            DarkText = Style(22, new Color(.08f, .14f, .18f)); DarkHeading = Style(24, new Color(.03f, .35f, .37f), FontStyle.Bold); Micro = Style(15, new Color(.68f, .81f, .85f), FontStyle.Bold);
            _rounded = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // Builds a white mask whose alpha falls off with distance outside the square from 11.5
            // to 19.5. At pixel (0,16) the distance is 11.5, so alpha is 0.5. At the corner (0,0)
            // it is about 16.3, so alpha is 0, which gives corners of radius about 12.
            var pixels = new Color[32 * 32]; for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) { float dx = Mathf.Max(11.5f - x, x - 19.5f, 0), dy = Mathf.Max(11.5f - y, y - 19.5f, 0); pixels[y * 32 + x] = new Color(1, 1, 1, Mathf.Clamp01(12 - Mathf.Sqrt(dx * dx + dy * dy))); }
            // Apply(false, true) drops the CPU copy of the pixels. The 12-pixel border matches the
            // corner radius, so nine-slice stretching keeps the corners round.
            _rounded.SetPixels(pixels); _rounded.Apply(false, true); _surface = new GUIStyle { normal = { background = _rounded }, border = new RectOffset(12, 12, 12, 12) };
        }

        GUIStyle Style(int size, Color color, FontStyle weight = FontStyle.Normal) { return new GUIStyle { font = Font, fontSize = size, fontStyle = weight, wordWrap = true, normal = { textColor = color } }; }
        /// <summary>
        /// Draws only on Repaint. GUI.color tints the white mask and is restored afterwards.
        /// </summary>
        public void Box(Rect r, Color c) { if (Event.current.type != EventType.Repaint) return; var old = GUI.color; GUI.color = c; _surface.Draw(r, GUIContent.none, false, false, false, false); GUI.color = old; }
        public void Fill(Rect r, Color c) { var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
        /// <summary>
        /// The shadow is the same shape offset 2 right and 5 down at 28% black, and it is drawn
        /// first so the card lies over it.
        /// </summary>
        public void Card(Rect r, Color c) { Box(new Rect(r.x + 2, r.y + 5, r.width, r.height), new Color(0, 0, 0, .28f)); Box(r, c); }
        public void Icon(float x, float y, float size, int index, bool action = false)
        {
            // Action icons use a 3×3 grid and feature icons a 2×2 grid. Rows are flipped because
            // texture coordinates start at the bottom: action index 4 is column 1, row 1 from the
            // top, so v = (3-1-1)/3 = 1/3.
            var atlas = action ? _actions : _icons; int n = action ? 3 : 2; float cell = 1f / n;
            if (atlas != null) GUI.DrawTextureWithTexCoords(new Rect(x, y, size, size), atlas, new Rect((index % n) * cell, (n - 1 - index / n) * cell, cell, cell));
        }
        /// <summary>
        /// Portraits form a 2×2 grid in which indices 0 and 1 are the top row and the others the
        /// bottom; index 3 maps to u .5, v 0.
        /// </summary>
        public void Portrait(float x, float y, float size, int index) { if (_portraits != null) GUI.DrawTextureWithTexCoords(new Rect(x, y, size, size), _portraits, new Rect((index % 2) * .5f, index < 2 ? .5f : 0f, .5f, .5f)); }
        /// <summary>
        /// Micro is shared, so its text colour is set for this label only and restored afterwards.
        /// </summary>
        public void Chip(float x, float y, float w, string value, Color color) { Box(new Rect(x, y, w, 28), new Color(color.r*.23f,color.g*.23f,color.b*.23f,1)); var old=Micro.normal.textColor; Micro.normal.textColor=color; LocalizedGUI.Label(new Rect(x+11,y+5,w-22,23),value,Micro); Micro.normal.textColor=old; }
        /// <summary>
        /// Splits width into max equal steps with a 4-pixel gap: width 200 and max 5 give 36-pixel
        /// blocks every 40 pixels, with the first value blocks coloured. A max of 0 draws nothing.
        /// </summary>
        public void Meter(float x, float y, float width, int value, int max, Color color) { for (int i = 0; i < max; i++) Box(new Rect(x + i * width / max, y, width / max - 4, 12), i < value ? color : new Color(.16f, .23f, .29f)); }
        public void Label(float x, float y, float w, float h, string value, GUIStyle style = null) { LocalizedGUI.Label(new Rect(x, y, w, h), value, style ?? Text); }
        /// <summary>
        /// Returns true on the frame the button is clicked. The previous GUI.enabled is AND-ed in
        /// and then restored, so a disabled enclosing area stays disabled.
        /// </summary>
        public bool Action(float x, float y, float w, string value, bool selected = false, bool enabled = true)
        {
            var r = new Rect(x, y, w, 48); bool hover = r.Contains(Event.current.mousePosition) && enabled;
            Box(new Rect(x, y + 3, w, 48), new Color(.01f, .025f, .04f));
            Box(r, !enabled ? new Color(.075f, .10f, .13f) : selected ? new Color(.11f, .4f, .43f) : hover ? new Color(.18f, .28f, .34f) : new Color(.105f, .18f, .24f));
            if (selected) Fill(new Rect(x + 9, y + 12, 4, 24), Cyan);
            bool oldEnabled=GUI.enabled; GUI.enabled=oldEnabled&&enabled; bool compact=SytedexControlIcons.TryCompact(value, out string visibleText, out var icon);
            // When TryCompact succeeds, the shortened text is shown and the full value becomes
            // both the GUIContent tooltip and the hover tip.
            bool result = LocalizedGUI.Button(r, new GUIContent(visibleText, compact ? value : string.Empty), compact ? _compactButton : Button);
            // The icon is drawn after the button so it appears over the button background.
            if (compact) TrackTooltip(r, value); if (compact) SytedexControlIcons.Draw(new Rect(x+10,y+7,34,34),icon); GUI.enabled=oldEnabled; return result;
        }
        public bool IconAction(float x,float y,SytedexControlIcon icon,string tooltip,bool selected=false,bool enabled=true,float size=48)
        {
            var r=new Rect(x,y,size,size); bool oldEnabled=GUI.enabled; GUI.enabled=oldEnabled&&enabled;
            bool hover=r.Contains(Event.current.mousePosition);
            Box(r,selected?new Color(.11f,.4f,.43f):hover?new Color(.18f,.28f,.34f):new Color(.105f,.18f,.24f));
            TrackTooltip(r,tooltip);
            // When control icons are available the label is empty and the icon alone shows;
            // otherwise the tooltip text serves as the label.
            bool result=LocalizedGUI.Button(r,new GUIContent(SytedexControlIcons.Available?"":tooltip,tooltip),_iconHit);
            SytedexControlIcons.Draw(new Rect(x+6,y+6,size-12,size-12),icon);
            if(selected) Fill(new Rect(x+8,y+size-5,size-16,3),Cyan);
            GUI.enabled=oldEnabled; return result;
        }
        public bool Swatch(float x,float y,Color color,string tooltip,bool selected,bool enabled=true)
        {
            // Draws a 72×54 frame, cyan when selected, around a 62×44 inset filled with the colour
            // itself.
            bool oldEnabled=GUI.enabled; GUI.enabled=oldEnabled&&enabled; var r=new Rect(x,y,72,54);
            Box(r,selected?Cyan:new Color(.12f,.2f,.25f)); Box(new Rect(x+5,y+5,62,44),color);
            TrackTooltip(r,tooltip); bool result=LocalizedGUI.Button(r,new GUIContent("",tooltip),_iconHit);
            if(selected) SytedexControlIcons.Draw(new Rect(x+18,y+8,36,36),SytedexControlIcon.Check);
            GUI.enabled=oldEnabled; return result;
        }
        /// <summary>
        /// Records only during Repaint and while the cursor is visible, and a later hovered control
        /// overwrites an earlier one.
        /// </summary>
        void TrackTooltip(Rect rect,string text){ if(Event.current.type==EventType.Repaint&&Cursor.visible&&rect.Contains(Event.current.mousePosition)) _hoverTip=text; }
        /// <summary>
        /// Call this after all controls in the pass. It clears the stored tip on every event, so
        /// text tracked in a Repaint is drawn only in that same Repaint.
        /// </summary>
        public void Tooltip(){string text=_hoverTip;_hoverTip=null;if(Event.current.type!=EventType.Repaint||!Cursor.visible||string.IsNullOrEmpty(text))return;
            string label=SytedexLanguage.T(text);float w=Mathf.Clamp(Small.CalcSize(new GUIContent(label)).x+28f,150f,460f);
            float height=LocalizedGUI.CalcHeight(Small,label,w-28f)+22f;Vector2 m=Event.current.mousePosition;
            // Width is clamped to 150..460, and the box sits 16 right of and 25 below the cursor,
            // pushed back inside a 12-pixel margin of the 1600×900 canvas.
            Rect r=new Rect(Mathf.Clamp(m.x+16,12,1600-12-w),Mathf.Clamp(m.y+25,12,900-12-height),w,height);
            Box(r,Ink);Label(r.x+14,r.y+10,w-28,height-20,label,Small);}
        public void Dispose()
        {
            // Releases what the constructor built: the runtime font and the rounded texture.
            SytedexHudTypography.ReleaseRuntimeFont(Font);
            Object.Destroy(_rounded);
        }
        /// <summary>
        /// Scales the 1600×900 canvas uniformly to fit the screen and centres it; 2560×1080 gives s
        /// = 1.2 and a 320-pixel margin on each side. Callers restore the returned matrix when
        /// drawing ends.
        /// </summary>
        public static Matrix4x4 Begin() { var old=GUI.matrix; float s=Mathf.Min(Screen.width/1600f,Screen.height/900f); GUI.matrix=Matrix4x4.TRS(new Vector3((Screen.width-1600f*s)/2,(Screen.height-900f*s)/2,0),Quaternion.identity,Vector3.one*s); return old; }
    }
}
