/*
 * Wraps IMGUI label, button, box, toggle and text-field calls. Displayed strings pass through
 * SytedexLanguage.T, and styled calls get a font from SytedexLanguage.FontFor. Edit fields show
 * translated text but hand back the caller's original string unless the user actually changed it.
 */
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// Shared text+font wrappers for legacy IMGUI overlays. Gameplay logic can
    /// continue to use stable English identifiers; displayed strings and the
    /// selected CJK font follow the active player language. User-entered values
    /// stay verbatim in every language.
    /// </summary>
    static class LocalizedGUI
    {
        /// <summary>
        /// Sets the font on the caller's GUIStyle in place, so the change persists on that style. A
        /// null style or a null font leaves it untouched.
        /// </summary>
        static GUIStyle S(GUIStyle style, string text = "한국어")
        {
            if (style != null && SytedexLanguage.FontFor(text) != null) style.font = SytedexLanguage.FontFor(text);
            return style;
        }
        /// <summary>
        /// Builds new content with the text and tooltip translated and the image kept. The caller's
        /// GUIContent is not modified.
        /// </summary>
        static GUIContent C(GUIContent c) => new GUIContent(SytedexLanguage.T(c.text), c.image, SytedexLanguage.T(c.tooltip));

        /// <summary>
        /// Measures the translated text with the same style font used for drawing, so heights match
        /// what Label or Box render.
        /// </summary>
        public static float CalcHeight(GUIStyle style, string text, float width) => S(style, "").CalcHeight(new GUIContent(SytedexLanguage.T(text)), width);
        public static void Label(Rect r, string t, GUIStyle s) => GUI.Label(r, SytedexLanguage.T(t), S(s, ""));
        public static void Label(Rect r, GUIContent t, GUIStyle s) => GUI.Label(r, C(t), S(s, ""));
        /// <summary>
        /// Overloads without a style draw with the default skin and get no font override.
        /// </summary>
        public static void Label(Rect r, string t) => GUI.Label(r, SytedexLanguage.T(t));
        public static bool Button(Rect r, string t, GUIStyle s) => GUI.Button(r, SytedexLanguage.T(t), S(s, ""));
        public static bool Button(Rect r, GUIContent t, GUIStyle s) => GUI.Button(r, C(t), S(s, ""));
        public static bool Button(Rect r, string t) => GUI.Button(r, SytedexLanguage.T(t));
        public static void Box(Rect r, string t, GUIStyle s) => GUI.Box(r, SytedexLanguage.T(t), S(s, ""));
        public static void Box(Rect r, GUIContent t, GUIStyle s) => GUI.Box(r, C(t), S(s, ""));
        public static void Box(Rect r, string t) => GUI.Box(r, SytedexLanguage.T(t));
        public static bool Toggle(Rect r, bool v, string t, GUIStyle s) => GUI.Toggle(r, v, SytedexLanguage.T(t), S(s, ""));
        public static string TextArea(Rect r, string t, int max, GUIStyle s) => Edit(r, t, max, s, true);
        /// <summary>
        /// Without an explicit limit, edits are capped at 10000 characters.
        /// </summary>
        public static string TextArea(Rect r, string t, GUIStyle s) => Edit(r, t, 10000, s, true);
        public static string TextField(Rect r, string t, int max, GUIStyle s) => Edit(r, t, max, s, false);
        public static string TextField(Rect r, string t, GUIStyle s) => Edit(r, t, 10000, s, false);
        static string Edit(Rect r, string text, int max, GUIStyle style, bool multiline)
        {
            string shown = SytedexLanguage.T(text);
            // Unlike the other wrappers, the font is chosen for the shown text itself.
            string edited = multiline ? GUI.TextArea(r, shown, max, S(style, shown)) : GUI.TextField(r, shown, max, S(style, shown));
            // An unedited field returns the untranslated input, so a caller holding an identifier
            // keeps it even though a translation was displayed. Any edit returns the edited
            // display text after PreserveUserText.
            return edited == shown ? text : SytedexLanguage.PreserveUserText(edited);
        }
    }
}
