using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// Shared typography for Sytedex's full-screen player HUD.
    /// </summary>
    internal static class SytedexHudTypography
    {
        public const string DefaultUiLocale = "en";

        public const int TitleSize = 28;
        public const int SectionSize = 18;
        public const int BodySize = 21;
        public const int DialogueSize = 22;
        public const int ChoiceSize = 20;
        public const int CaptionSize = 16;
        public const int InputSize = 20;

        /// <summary>
        /// Glyphs pre-rendered for HUD text; characters outside this set are rasterized on first
        /// use.
        /// </summary>
        private const string HudCharacters =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,:;!?/\\|+-_=()[]{}<>#%&'\"@*$^~`×·—’→←–…";

        private static Font _osFont;

        public static Font CreateDynamicFont(string embeddedName = "NotoSansUI-Regular")
        {
            // Language initialization owns the project's embedded font.
            // Preserve it even if a caller passes a different weight name.
            if (SytedexLanguage.Font != null) return SytedexLanguage.Font;

            // Prefer a project-addressable embedded font; otherwise fall back
            // to a dynamic OS font.
            Font embedded = Resources.Load<Font>("Sytedex/UI/" + embeddedName);
            // Resource fonts are returned as-is and are not marked HideAndDontSave.
            if (embedded != null) return embedded;

            // One OS font is made and shared for the process, as ReleaseRuntimeFont expects.
            if (_osFont != null) return _osFont;
            // The first installed name in PreferredFonts is used, with Korean-capable faces tried
            // before Latin ones.
            Font font = Font.CreateDynamicFontFromOSFont(PreferredFonts, 24);
            if (font != null) font.hideFlags = HideFlags.HideAndDontSave;
            return _osFont = font;
        }

        /// <summary>
        /// Intentionally empty so callers can release without destroying a font shared across the
        /// process.
        /// </summary>
        public static void ReleaseRuntimeFont(Font font)
        {
            // Runtime fonts are kept alive for the whole process.
        }

        /// <summary>
        /// Scaled sizes never drop below the minimum: 16 at scale 0.7 rounds to 11, which becomes
        /// 13.
        /// </summary>
        public static int Scale(int referenceSize, float scale, int minimum = 13) =>
            Mathf.Max(minimum, Mathf.RoundToInt(referenceSize * scale));

        public static void Prewarm(Font font, params int[] sizes)
        {
            if (font == null || !font.dynamic || sizes == null) return;
            for (int i = 0; i < sizes.Length; i++)
            {
                // Sizes below 12 are raised to 12; both normal and bold are requested so either
                // style renders without a first-frame stall.
                int s = Mathf.Max(12, sizes[i]);
                font.RequestCharactersInTexture(HudCharacters, s, FontStyle.Normal);
                font.RequestCharactersInTexture(HudCharacters, s, FontStyle.Bold);
            }
        }

        private static readonly string[] PreferredFonts =
        {
            "Malgun Gothic", "Segoe UI", "Noto Sans CJK KR", "Noto Sans KR",
            "Arial Unicode MS", "Arial"
        };
    }
}
