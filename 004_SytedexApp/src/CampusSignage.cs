/*
 * Replaces floating TextMesh labels with mounted bilingual plaques. EnsureInstalled creates a
 * single installer object and runs Build, which scans every TextMesh and skips those under the
 * mission display. For the rest it switches off any ProximityWorldLabel, maps recognised text
 * through TryNorth to short names, spawns a plaque behind the label, then hides the label. In the
 * stage 02 scene, South also places fixed signs around three zones and the appeal records.
 * CampusWayfindingSign.Create builds each plaque from the static RoundedBox mesh, which Build sets
 * first, and each enabled sign re-reads its text whenever the language changes.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Sytedex.App
{
    /// <summary>
    /// A compact wayfinding family for the campus.  Floating world labels
    /// are retired and known premises receive mounted architectural signs
    /// with a short name and, for numbered phases, their number.  Labels
    /// belonging to the scenario mission display are left untouched.
    /// </summary>
    public sealed class CampusSignage : MonoBehaviour
    {
        /// <summary>
        /// Zone accents: Teal marks every sign made from an existing label, while South cycles
        /// Coral, Teal, Gold across its three zones.
        /// </summary>
        static readonly Color Teal = new(0.35f, 0.82f, 0.78f);
        static readonly Color Coral = new(0.94f, 0.48f, 0.35f);
        static readonly Color Gold = new(0.94f, 0.74f, 0.39f);
        /// <summary>
        /// Build sets this before any sign is made, and Create reads it for every plaque housing.
        /// </summary>
        public static Mesh RoundedBox { get; private set; }
        /// <summary>
        /// Counts every hidden label, including those that received no replacement sign.
        /// </summary>
        public int RetiredLabels { get; private set; }
        /// <summary>
        /// Recomputed on each read by searching the active children of this installer.
        /// </summary>
        public int SignCount => GetComponentsInChildren<CampusWayfindingSign>().Length;

        public static void EnsureInstalled()
        {
            // Keeps a single installer, so calling this again once one exists does nothing.
            if (FindFirstObjectByType<CampusSignage>() != null) return;
            new GameObject("Campus architectural signage").AddComponent<CampusSignage>().Build();
        }

        void Build()
        {
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene; the first
            // mesh with this exact name wins.
            RoundedBox = Resources.FindObjectsOfTypeAll<Mesh>().FirstOrDefault(m => m.name == "RoundedBlock");
            // The throw comes before any label is touched, so a missing mesh leaves all floating
            // labels as they were.
            if (RoundedBox == null) throw new InvalidOperationException("Sign housing requires campus rounded mesh.");
            foreach (var tm in FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
            {
                // Labels whose direct parent is named "Scenario Mission Display" are never
                // disabled, hidden or counted.
                if (tm.GetComponentInParent<CoolRankVerticalSliceController>() != null &&
                    tm.transform.parent?.name == "Scenario Mission Display") continue;
                if (tm.transform.parent?.name == "Scenario Mission Display") continue;
                // Text is canonicalised and trimmed so the exact string comparisons in TryNorth
                // see normalised input.
                var source = SytedexLanguage.CanonicalText(tm.text).Trim();
                var oldLabel = tm.GetComponent<ProximityWorldLabel>();
                if (oldLabel != null) oldLabel.enabled = false;
                string english, korean, code;
                // Labels inside an AppealQueueWing get no sign, but they still fall through to be
                // hidden.
                if (tm.GetComponentInParent<AppealQueueWing>() == null &&
                    TryNorth(source, out english, out korean, out code))
                {
                    // The plaque sits 0.34 units behind the label along its facing; a label at z=5
                    // facing +z gives an anchor at z=4.66.
                    var anchor = tm.transform.position - tm.transform.forward * .34f;
                    Make(anchor, tm.transform.rotation, new Vector2(2.7f, .46f), english, korean, Teal, SytedexControlIcon.Map, code);
                }
                // Runs for matched and unmatched labels alike, so every unskipped label
                // disappears.
                tm.gameObject.SetActive(false); RetiredLabels++;
            }
            if (CoolRankVerticalSliceController.IsStage02Scene) South();
            Debug.Log($"[Sytedex][Signage] mounted={SignCount} retiredFloating={RetiredLabels}");
        }

        void Make(Vector3 p, Quaternion r, Vector2 size, string en, string ko, Color color, SytedexControlIcon icon, string code = "")
            => CampusWayfindingSign.Create(transform, p, r, size, en, ko, color, icon, code);

        void South()
        {
            // A 180° turn about Y makes every southern sign face world -Z.
            var flip = Quaternion.Euler(0f, 180f, 0f);
            var place = new[] { "Intake", "Review lab", "Appeal desk" };
            var placeKo = new[] { "접수처", "검토실", "이의제기 데스크" };
            var role = new[] { "Context", "Case review", "Appeal access" };
            var roleKo = new[] { "상황 확인", "사례 검토", "이의제기 경로" };
            var zoneColors = new[] { Coral, Teal, Gold };
            for (var i = 0; i < 3; i++)
            {
                // Gives x = -14, 0, 14 for zones 0, 1, 2, with codes "01", "02", "03" on the high
                // overhead signs.
                var x = (i - 1) * 14f;
                Make(new Vector3(x, 2.59f, -35.48f), flip, new Vector2(3.4f, .48f),
                    place[i], placeKo[i], zoneColors[i], i == 0 ? SytedexControlIcon.Intake : i == 1 ? SytedexControlIcon.Review : SytedexControlIcon.Appeal,
                    $"0{i + 1}");
                // A smaller role sign without a number, lower and nearer along z, in the same zone
                // colour.
                Make(new Vector3(x, .81f, -28.87f), flip, new Vector2(1.65f, .3f), role[i], roleKo[i], zoneColors[i], SytedexControlIcon.Mission);
            }
            var names = new[] { "Resident context", "Queue log", "Workload", "Model confidence", "Appeal patterns" };
            var namesKo = new[] { "주민 상황", "대기열 기록", "업무 부담", "모델 신뢰도", "이의제기 패턴" };
            foreach (var record in FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None)
                         .Where(n => n.InteractionId.StartsWith("appeal-record-", StringComparison.Ordinal)))
            {
                // The id suffix indexes names, so "appeal-record-3" shows "Model confidence"; a
                // non-numeric suffix throws FormatException, and anything outside 0–4 throws
                // IndexOutOfRangeException.
                var i = int.Parse(record.InteractionId.Substring("appeal-record-".Length));
                // Each record sign sits 0.086 units from the record on +z; colour index i/2 capped
                // at 2 gives Coral for 0–1, Teal for 2–3 and Gold for 4.
                Make(record.transform.position + new Vector3(0f, 0f, .086f), flip,
                    new Vector2(1.35f, .61f), names[i], namesKo[i],
                    zoneColors[Mathf.Min(i / 2, 2)], SytedexControlIcon.History);
            }
            Make(new Vector3(0, 3.52f, -21.9f), flip, new Vector2(3.55f, .38f), "Appeal review", "이의제기 검토", Gold, SytedexControlIcon.Map);
            Make(new Vector3(7, 2.13f, -25.89f), flip, new Vector2(1.26f, .25f), "Signal Sort", "신호 분류", Coral, SytedexControlIcon.Arcade);
        }

        static bool TryNorth(string source, out string en, out string ko, out string code)
        {
            code = "";
            en = ""; ko = "";
            // For "PHASE 03 / CASE ARCHIVE" the code is "03" and the key is "CASE ARCHIVE", found
            // at index 3, giving "Case archive"; text shorter than eight characters would throw in
            // Substring.
            if (source.StartsWith("PHASE ", StringComparison.OrdinalIgnoreCase))
            {
                code = source.Substring(6, 2);
                // Only the text after the last slash is the key, and Array.IndexOf matches it
                // case-sensitively.
                var key = source.Split('/').Last().Trim();
                var keys = new[] { "PRE-COMMITMENT", "BRIEF + REVIEW", "LIVED EVIDENCE", "CASE ARCHIVE", "PERSPECTIVE CHECK", "MODEL TRANSPARENCY", "COUNTEREXAMPLE", "OWNER + APPEAL", "DELIBERATION", "TRACE + REFLECTION", "CONSEQUENCE", "INTERVENTION" };
                var en2 = new[] { "First thoughts", "Briefing", "Community evidence", "Case archive", "Perspectives", "Model lab", "Challenge lab", "Appeal hall", "Deliberation", "Reflection", "Consequences", "Intervention" };
                var ko2 = new[] { "첫 판단", "브리핑", "주민 근거", "사례 기록실", "관점 탐색", "모델 연구실", "반례 실험실", "이의제기 홀", "숙의실", "성찰실", "결과 관찰", "개입 실험" };
                var n = Array.IndexOf(keys, key);
                if (n < 0) return false;
                en = en2[n]; ko = ko2[n]; return true;
            }
            string[] eng = { "HUMAN OVERSIGHT PROTOCOL", "ETHICS DISCOVERY LAB", "PERSONAL OFFICES  //  SHARED ETHICS CORRIDOR", "SHARED PANTRY  /  INFORMAL ENCOUNTERS", "RESIDENT LEE  /  LIVED EXPERIENCE", "OPERATIONS DIRECTOR  /  DELIVERY", "AI SYSTEM ENGINEER  /  MODEL LAB", "CITY OMBUDSPERSON  /  REDRESS" };
            string[] shortEn = { "Human oversight", "Discovery lab", "Community offices", "Shared pantry", "Resident Lee", "Operations", "Model engineer", "Ombudsperson" };
            string[] shortKo = { "사람의 감독", "탐구 연구실", "주민 사무실", "공용 휴게실", "주민 이씨", "운영 책임자", "모델 엔지니어", "시민 옴부즈맨" };
            // Runs of spaces collapse to single spaces on both sides, so double-spaced entries
            // such as "PERSONAL OFFICES  //  SHARED ETHICS CORRIDOR" still match; case must be
            // exact.
            var index = Array.FindIndex(eng, s => string.Join(" ", s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                                                   == string.Join(" ", source.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
            if (index < 0) return false;
            en = shortEn[index]; ko = shortKo[index];
            return true;
        }
    }

    /// <summary>Non-interactive world sign whose text is stored in both
    /// languages so a language toggle updates fixed signage as well as UI.</summary>
    public sealed class CampusWayfindingSign : MonoBehaviour
    {
        UnityEngine.UI.Text _title;
        /// <summary>
        /// Both language strings are kept so Refresh can switch the title without rebuilding the
        /// sign.
        /// </summary>
        string _english, _korean;
        public UnityEngine.UI.Text Title => _title;
        public Canvas Surface { get; private set; }
        public string English => _english;

        /// <summary>
        /// Only enabled signs listen, and disabling a sign removes its handler.
        /// </summary>
        void OnEnable() => SytedexLanguage.Changed += Refresh;
        void OnDisable() => SytedexLanguage.Changed -= Refresh;
        void Refresh()
        {
            // AddComponent triggers OnEnable before Create assigns the title, so a language change
            // in between must not dereference null.
            if (_title == null) return;
            _title.text = SytedexLanguage.IsKorean ? _korean : _english;
            _title.font = SytedexLanguage.Font;
        }

        public static CampusWayfindingSign Create(Transform parent, Vector3 position, Quaternion rotation, Vector2 size,
            string english, string korean, Color accent, SytedexControlIcon icon, string code = "")
        {
            // The sign is parented with local values kept, then given its world pose directly.
            var root = new GameObject("Mounted sign - " + english);
            root.transform.SetParent(parent, false);
            root.transform.SetPositionAndRotation(position, rotation);
            var sign = root.AddComponent<CampusWayfindingSign>();
            sign._english = english; sign._korean = korean;
            var graphite = Resources.Load<Material>("Sytedex/CampusDetails/Brushed graphite");
            var housing = new GameObject("Plaque housing", typeof(MeshFilter), typeof(MeshRenderer));
            housing.transform.SetParent(root.transform, false);
            // The housing is 0.05 deep and sits behind the printed face, which is placed at z
            // -0.003 in front of the root.
            housing.transform.localPosition = new Vector3(0f, 0f, .027f);
            housing.transform.localScale = new Vector3(size.x, size.y, .05f);
            housing.GetComponent<MeshFilter>().sharedMesh = CampusSignage.RoundedBox;
            housing.GetComponent<MeshRenderer>().sharedMaterial = graphite;
            var canvasObject = new GameObject("Printed face", typeof(RectTransform), typeof(Canvas));
            canvasObject.transform.SetParent(root.transform, false);
            sign.Surface = canvasObject.GetComponent<Canvas>();
            sign.Surface.renderMode = RenderMode.WorldSpace; sign.Surface.overrideSorting = false;
            var rt = canvasObject.GetComponent<RectTransform>();
            // The canvas is sized at 200 pixels per world unit and scaled by 0.005 to match, so a
            // 2.7 × 0.46 sign becomes 540 × 92 pixels.
            rt.sizeDelta = size * 200f;
            rt.localScale = Vector3.one * .005f;
            rt.localPosition = new Vector3(0f, 0f, -.003f);
            var w = rt.sizeDelta.x; var h = rt.sizeDelta.y;
            // A 4-pixel accent bar inset 6 pixels from the left edge, 20 pixels shorter than the
            // face.
            Image(rt, "Zone accent", new Vector2(-w / 2 + 6, 0), new Vector2(4, h - 20), accent);
            var iconObject = new GameObject("Wayfinding symbol", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
            iconObject.transform.SetParent(rt, false);
            var iconRt = iconObject.GetComponent<RectTransform>();
            var iconSize = h * .52f;
            iconRt.sizeDelta = Vector2.one * iconSize;
            // The icon square is 0.52 of the height; at h=92 it is 47.84 pixels and is centred 22
            // + 23.92 pixels from the left edge.
            iconRt.anchoredPosition = new Vector2(-w / 2 + 16 + iconSize / 2 + 6, 0);
            var rawIcon = iconObject.GetComponent<UnityEngine.UI.RawImage>();
            rawIcon.texture = Resources.Load<Texture2D>("Sytedex/UI/ControlIcons-v1");
            rawIcon.uvRect = SytedexControlIcons.Uv(icon);
            rawIcon.color = accent; rawIcon.raycastTarget = false;
            var textStart = 30 + iconSize;
            var textObject = new GameObject("Title", typeof(RectTransform), typeof(UnityEngine.UI.Text));
            textObject.transform.SetParent(rt, false);
            var trt = textObject.GetComponent<RectTransform>();
            var numberWidth = string.IsNullOrEmpty(code) ? 14f : 52f;
            // The title fills the space between the icon and the number column. At w=540 with a
            // code, textStart is 77.84 and the width is 410.16, centred at x=12.92.
            trt.sizeDelta = new Vector2(w - textStart - numberWidth, h - 16); trt.anchoredPosition = new Vector2((textStart - numberWidth) / 2, 0);
            sign._title = textObject.GetComponent<UnityEngine.UI.Text>();
            // Only signs taller than 0.55 units, here the 0.61 record signs, use the smaller 0.36
            // ratio; a 92-pixel face gets size 53.
            sign._title.fontSize = Mathf.RoundToInt(h * (size.y > .55f ? .36f : .58f));
            // Best fit shrinks long titles down to 12 but never grows them past the base size.
            sign._title.resizeTextForBestFit = true; sign._title.resizeTextMinSize = 12; sign._title.resizeTextMaxSize = sign._title.fontSize;
            sign._title.horizontalOverflow = HorizontalWrapMode.Wrap;
            sign._title.verticalOverflow = VerticalWrapMode.Truncate;
            sign._title.alignment = TextAnchor.MiddleLeft; sign._title.color = new Color(.94f, .93f, .86f); sign._title.raycastTarget = false;
            sign._title.supportRichText = false;
            if (!string.IsNullOrEmpty(code))
            {
                var numberObject = new GameObject("Zone number", typeof(RectTransform), typeof(Text));
                numberObject.transform.SetParent(rt, false);
                var nrt = numberObject.GetComponent<RectTransform>();
                // A 42-pixel number box centred 28 pixels in from the right edge, inside the 52
                // pixels reserved beside the title.
                nrt.sizeDelta = new Vector2(42, h - 14); nrt.anchoredPosition = new Vector2(w / 2 - 28, 0);
                var number = numberObject.GetComponent<Text>();
                number.font = SytedexLanguage.Font; number.fontSize = Mathf.RoundToInt(h * .24f); number.alignment = TextAnchor.MiddleCenter;
                number.color = accent; number.text = code; number.raycastTarget = false;
            }
            // Sets the initial title and font from the current language, because OnEnable only
            // subscribes.
            sign.Refresh();
            return sign;
        }
        /// <summary>
        /// Builds a non-raycast coloured rectangle under the given parent; used here for the accent
        /// bar.
        /// </summary>
        static Image Image(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            var o = new GameObject(name, typeof(RectTransform), typeof(Image));
            o.transform.SetParent(parent, false);
            var rt = o.GetComponent<RectTransform>(); rt.anchoredPosition = position; rt.sizeDelta = size;
            var image = o.GetComponent<Image>(); image.color = color; image.raycastTarget = false;
            return image;
        }
    }
}
