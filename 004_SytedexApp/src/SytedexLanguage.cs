/*
 * Translates English UI text into Korean at runtime from a pair of string tables that Ensure loads
 * once, and tracks which language is selected. T first maps its input back to an English source.
 * It then tries exact, whitespace-normalized and templated lookups, and finally per-line and
 * per-phrase lookups, caching each result. Each translation is also remembered in reverse, so
 * Korean text already on screen can be traced back when the language changes. Strings registered
 * through PreserveUserText are never translated. Set persists the choice, clears the cache and
 * raises Changed so listeners can re-render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Localization.Tables;
using UnityEngine.Localization.Settings;

namespace Sytedex.App
{
    public static class SytedexLanguage
    {
        static SytedexLocaleResources _resources;
        /// <summary>
        /// _translations maps English to Korean ignoring case; _normalized maps
        /// whitespace-collapsed English to its table key; _canonical maps Korean back to the first
        /// English source seen; _rendered maps each produced translation back to the text it came
        /// from.
        /// </summary>
        static Dictionary<string, string> _translations, _canonical = new(StringComparer.Ordinal), _normalized = new(StringComparer.OrdinalIgnoreCase), _rendered = new(StringComparer.Ordinal);
        static Regex _phrases;
        static readonly Regex Whitespace = new(@"\s+");
        static readonly Dictionary<string, string> Cache = new();
        static readonly HashSet<string> UserText = new HashSet<string>();
        static readonly HashSet<string> Missing = new HashSet<string>();
        static readonly List<(Regex Pattern, string Replacement)> Templates = new();
        static string _code;
        public static event System.Action Changed;
        public static string Code { get { Ensure(); return _code; } }
        public static bool IsKorean => Code == "ko";
        public static Font Font { get { Ensure(); return IsKorean ? _resources?.koreanFont : _resources?.englishFont; } }
        public static int EntryCount { get { Ensure(); return _translations.Count; } }
        public static Font KoreanFont { get { Ensure(); return _resources?.koreanFont; } }
        /// <summary>
        /// Returns the Korean font whenever the text holds any Hangul jamo, compatibility jamo or
        /// syllable, whatever language is selected; otherwise it returns the selected language's
        /// font.
        /// </summary>
        public static Font FontFor(string text) =>
            text != null && Regex.IsMatch(text, @"[\u1100-\u11ff\u3130-\u318f\uac00-\ud7af]") ? KoreanFont : Font;
        public static IEnumerable<string> MissingText => Missing;
        /// <summary>
        /// Any -sytedex- argument switches to a separate key, so test runs keep the normal saved
        /// choice intact.
        /// </summary>
        static string PrefKey => Environment.GetCommandLineArgs().Any(a => a.StartsWith("-sytedex-", StringComparison.Ordinal))
            ? "sytedex.qa.locale"
            : "sytedex.locale";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            Ensure();
            var host = new GameObject("Sytedex Language");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<SytedexLocalizedSceneText>();
            UnityEngine.InputSystem.Keyboard.current?.SetIMEEnabled(true);
        }
        static void Ensure()
        {
            // _translations doubles as the initialized flag. If the resource asset is absent it
            // stays empty, no templates or phrase regex are built, and every lookup returns its
            // input unchanged.
            if (_translations != null) return;
            _resources = Resources.Load<SytedexLocaleResources>("Sytedex/LocaleResources");
            _translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _code = PlayerPrefs.GetString(PrefKey, "en") == "ko" ? "ko" : "en";
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, "-sytedex-language");
            // A -sytedex-language argument overrides the saved value: exactly "en" selects English
            // and any other value selects Korean. This override is not written back to
            // PlayerPrefs.
            if (index >= 0 && index + 1 < args.Length) _code = args[index + 1] == "en" ? "en" : "ko";
            if (_resources == null) return;
            foreach (var item in _resources.english)
            {
                var english = item.Value.Value;
                var korean = _resources.korean.GetEntry(item.Key)?.Value;
                // Entries lacking either the English or the Korean side are skipped.
                if (string.IsNullOrEmpty(english) || string.IsNullOrEmpty(korean)) continue;
                _translations[english] = korean;
                _normalized[Normalize(english)] = english;
                // First wins, so when two English keys share one Korean text, reverse lookup
                // yields whichever was enumerated first.
                if (!_canonical.ContainsKey(korean)) _canonical[korean] = english;
            }
            // Longest keys come first so the more specific template wins when several would match.
            foreach (var entry in _translations.Where(p => p.Key.Contains("{")).OrderByDescending(p => p.Key.Length))
            {
                var tokens = Regex.Matches(entry.Key, @"\{[^{}]+\}").Cast<Match>().Select(m => m.Value).Distinct().ToArray();
                // Skips keys that are only placeholders or lack three consecutive Latin letters
                // outside them, since such patterns would match almost anything.
                if (tokens.Length == 0 || !Regex.IsMatch(Regex.Replace(entry.Key, @"\{[^{}]+\}", ""), @"[A-Za-z]{3}")) continue;
                var pattern = Regex.Escape(NormalizeLines(entry.Key));
                var replacement = entry.Value;
                for (var i = 0; i < tokens.Length; i++)
                {
                    // Example: "Score: {n}" becomes ^Score:\ (?<v0>[^\r\n]*?)$, so "Score: 12"
                    // captures v0 = "12"; a capture never spans a line break.
                    pattern = pattern.Replace(Regex.Escape(tokens[i]), "(?<v" + i + ">[^\r\n]*?)");
                    replacement = replacement.Replace(tokens[i], "${v" + i + "}");
                }
                Templates.Add((new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), replacement));
            }
            // Longest first, so the alternation prefers a longer phrase over a shorter phrase it
            // contains. Escaped spaces become \s+ to accept any whitespace run, and the
            // lookarounds stop matches inside larger words.
            var keys = _translations.Keys.Where(s => !s.Contains("{") && s.Trim().Length >= 3).OrderByDescending(s => s.Length)
                .Select(s => Regex.Escape(Normalize(s)).Replace(@"\ ", @"\s+"));
            _phrases = new Regex("(?<![A-Za-z])(?:" + string.Join("|", keys) + ")(?![A-Za-z])", RegexOptions.IgnoreCase);
        }
        public static void Set(string code)
        {
            Ensure();
            if (code != "en" && code != "ko") return;
            var previous = _code;
            if (previous == code) return;
            _code = code;
            PlayerPrefs.SetString(PrefKey, _code);
            PlayerPrefs.Save();
            // Cached results belong to the previous language, so they are discarded.
            Cache.Clear();
            if (previous != _code)
            {
                // Only one controller is notified, preferring AppealQueueController when both
                // exist.
                var debrief = UnityEngine.Object.FindFirstObjectByType<AppealQueueController>();
                if (debrief != null) debrief.RecordLocale(previous, _code);
                else UnityEngine.Object.FindFirstObjectByType<CoolRankVerticalSliceController>()?.RecordLocale(previous, _code);
            }
            // The Unity Localization locale is switched only if its initialization has finished;
            // otherwise this step is skipped.
            if (LocalizationSettings.InitializationOperation.IsDone)
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale(_code);
            Changed?.Invoke();
            UnityEngine.Debug.Log("[Sytedex][Locale] Selected " + _code);
        }
        static string Normalize(string text) => Whitespace.Replace(text, " ").Trim();
        static string NormalizeLines(string text) => Regex.Replace(text.Replace("\r\n", "\n"), @"[^\S\r\n]+", " ").Trim();
        public static string CanonicalText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            Ensure();
            if (UserText.Contains(text)) return text;
            // Text already rendered in Korean maps back to its English source, so after switching
            // to English, T on a displayed Korean label returns the English again.
            if (_rendered.TryGetValue(text, out var source)) return source;
            return _canonical.TryGetValue(text, out var value) ? value : text;
        }
        public static string T(string text)
        {
            var result = TranslateSelected(text);
            SytedexLocaleAudit.Observe(text, result);
            return result;
        }
        internal static string WithoutUserText(string text)
        {
            // Longest first, so a short value contained in a longer one cannot break the longer
            // value before it is removed.
            foreach (var value in UserText.OrderByDescending(s => s.Length)) text = text.Replace(value, "");
            return text;
        }
        static string TranslateSelected(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            Ensure();
            if (UserText.Contains(text)) return text;
            // Canonicalizing happens before the English check, so English mode still turns
            // previously rendered Korean back into its source.
            text = CanonicalText(text);
            if (_code == "en") return text;
            if (Cache.TryGetValue(text, out var cached)) return cached;
            var translated = Translate(text);
            // Both caches are bounded by clearing them wholesale once they exceed their size.
            if (Cache.Count > 4096) Cache.Clear();
            Cache[text] = translated;
            if (translated != text)
            {
                if (_rendered.Count > 8192) _rendered.Clear();
                _rendered[translated] = text;
            }
            // Records sources whose output still contains three consecutive Latin letters, meaning
            // they are untranslated or only partly translated.
            if (Regex.IsMatch(translated, @"[A-Za-z]{3}") && !UserText.Contains(text)) Missing.Add(text);
            return translated;
        }
        static string Translate(string text)
        {
            if (_translations.TryGetValue(text, out var direct)) return direct;
            var normalized = Normalize(text);
            // Inputs that differ from a key only in whitespace or letter case still resolve to
            // that key.
            if (_normalized.TryGetValue(normalized, out var normalizedEnglish)) return _translations[normalizedEnglish];
            var normalizedLines = NormalizeLines(text);
            foreach (var template in Templates)
                if (template.Pattern.IsMatch(normalizedLines))
                    return Render(template, normalizedLines);
            var preserved = UserText.Where(s => s.Length >= 4 && text.Contains(s)).OrderByDescending(s => s.Length).ToArray();
            // Preserved strings of four or more characters are swapped for private-use
            // placeholders so phrase matching cannot alter them. They are restored after
            // translation.
            for (var i = 0; i < preserved.Length; i++) text = text.Replace(preserved[i], "\ue000" + i + "\ue001");
            var translated = string.Join("\n", text.Split('\n').Select(line =>
            {
                if (_translations.TryGetValue(line, out var lineDirect)) return lineDirect;
                var lineNormalized = Normalize(line);
                if (_normalized.TryGetValue(lineNormalized, out var english)) return _translations[english];
                foreach (var template in Templates)
                    if (template.Pattern.IsMatch(lineNormalized))
                        return Render(template, lineNormalized);
                // A phrase match may differ from its key in case or spacing, so it is normalized
                // and resolved through _normalized before the Korean is looked up.
                if (_phrases != null) return _phrases.Replace(line, m => _translations[_normalized[Normalize(m.Value)]]);
                return line;
            }));
            for (var i = 0; i < preserved.Length; i++) translated = translated.Replace("\ue000" + i + "\ue001", preserved[i]);
            return translated;
        }
        static string Render((Regex Pattern, string Replacement) template, string text)
        {
            var match = template.Pattern.Match(text);
            var replacement = template.Replacement;
            foreach (var name in template.Pattern.GetGroupNames().Where(n => n.StartsWith("v", StringComparison.Ordinal)))
                replacement = replacement.Replace("${" + name + "}", T(match.Groups[name].Value));
            return replacement;
        }
        public static string PreserveUserText(string text)
        {
            // Any cached translation may have altered this text, so the cache is cleared when it
            // is newly added.
            if (!string.IsNullOrWhiteSpace(text) && UserText.Add(text)) Cache.Clear();
            return text;
        }
    }

}
