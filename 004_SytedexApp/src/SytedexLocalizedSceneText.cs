/*
 * Keeps visible text in the chosen language. A MonoBehaviour binds every UI.Text and TextMesh it
 * finds, remembers each one's source string, and rewrites it every LateUpdate through
 * SytedexLanguage lookups, swapping fonts along the way. Scene loads and locale changes reset a
 * once-per-second scan timer so new objects are picked up at once. A static audit, active only
 * with a command-line flag, cycles locales at checkpoints and writes JSON and screenshots that
 * flag text in the wrong script. A ScriptableObject holds the per-language string tables and
 * fonts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UI = UnityEngine.UI;

namespace Sytedex.App {
// Localizes visible text, including static scene/world labels after loading.
public sealed class SytedexLocalizedSceneText : MonoBehaviour {
 /// <summary>
 /// One binding per tracked component; _seen holds instance IDs so repeated scans never bind the
 /// same component twice.
 /// </summary>
 readonly List<Binding> _bindings = new List<Binding>();
 readonly HashSet<int> _seen = new HashSet<int>();
 /// <summary>
 /// Unscaled time when the next scene scan may run; setting it to 0 forces a scan on the next
 /// Refresh.
 /// </summary>
 float _scanAt;
 void OnApplicationQuit() {
 // Diagnostics are written only when some argument starts with "-sytedex-".
 if (!Environment.GetCommandLineArgs().Any(a => a.StartsWith("-sytedex-", StringComparison.Ordinal))) return;
 // Each file is named by locale code and UTC time to the second, so successive runs do not
 // overwrite each other.
 string d = Path.Combine(Application.persistentDataPath, "LocaleDiagnostics");
 Directory.CreateDirectory(d);
 File.WriteAllText(Path.Combine(d, SytedexLanguage.Code + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".json"),
 JsonConvert.SerializeObject(new { Locale = SytedexLanguage.Code, Entries = SytedexLanguage.EntryCount,
  MissingText = SytedexLanguage.MissingText.ToArray() }, Formatting.Indented));
 }
 void OnEnable() {
 UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
 SytedexLanguage.Changed += OnLocaleChanged;
 }
 void OnDisable() {
 UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
 SytedexLanguage.Changed -= OnLocaleChanged;
 }
 void OnSceneLoaded(Scene scene, LoadSceneMode mode) { _scanAt = 0; }
 /// <summary>
 /// Refreshes right away so text switches in the same frame instead of waiting for LateUpdate.
 /// </summary>
 void OnLocaleChanged() { _scanAt = 0; Refresh(); }
 IEnumerator Start() {
 // The locale can only be selected once Localization has initialized.
 yield return UnityEngine.Localization.Settings.LocalizationSettings.InitializationOperation;
 UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale =
  UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.GetLocale(SytedexLanguage.Code);
 }
 void LateUpdate() { Refresh(); }
 public void Refresh() {
 // Scans at most once per second of unscaled time, so this still works while timeScale is 0;
 // inactive objects are included so they are bound before they appear.
 if (Time.unscaledTime >= _scanAt) {
  _scanAt = Time.unscaledTime + 1;
  foreach (UI.Text t in FindObjectsByType<UI.Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
   if (t.GetComponentInParent<UI.InputField>() == null && t.GetComponentInParent<CampusWayfindingSign>() == null &&
    _seen.Add(t.GetInstanceID())) _bindings.Add(new Binding { ui = t, source = t.text });
  foreach (TextMesh t in FindObjectsByType<TextMesh>(FindObjectsInactive.Include, FindObjectsSortMode.None))
   if (_seen.Add(t.GetInstanceID())) _bindings.Add(new Binding { world = t, source = t.text });
 }
 // Runs backward so RemoveAt does not skip entries; destroyed components compare equal to null, so
 // their bindings are dropped.
 for (int i = _bindings.Count - 1; i >= 0; i--) {
  Binding b = _bindings[i];
  if (b.ui == null && b.world == null) { _bindings.RemoveAt(i); continue; }
  // Inactive world labels wait until shown, while UI texts are rewritten even when inactive.
  if (b.world != null && !b.world.gameObject.activeInHierarchy) continue;
  string sourceNow = b.ui != null ? b.ui.text : b.world.text;
  // last is what this loop wrote. If the text differs, another script changed it and it becomes
  // the new source. Example: after writing a translation, a script sets "Start"; source becomes
  // the canonical "Start" and is translated again. Otherwise the source is kept, so a translation
  // is never translated twice.
  if (sourceNow != b.last) b.source = SytedexLanguage.CanonicalText(sourceNow);
  b.last = SytedexLanguage.T(b.source);
  if (b.ui != null) {
   b.ui.text = b.last;
   if (SytedexLanguage.FontFor(b.last) != null) b.ui.font = SytedexLanguage.FontFor(b.last);
  } else if (b.world != null) {
   b.world.text = b.last;
   // TextMesh draws through its renderer's material, so the material must change with the font or
   // the glyphs would come from the old font's texture.
   if (SytedexLanguage.Font != null && b.world.font != SytedexLanguage.Font) {
    b.world.font = SytedexLanguage.Font;
    b.world.GetComponent<MeshRenderer>().sharedMaterial = SytedexLanguage.Font.material;
   }
  }
 }
 }
 sealed class Binding { public UI.Text ui; public TextMesh world; public string source; public string last; }
}
public static class SytedexLocaleAudit {
 /// <summary>
 /// Read once; without this exact flag, every audit entry point does nothing.
 /// </summary>
 static readonly bool Enabled = Environment.GetCommandLineArgs().Contains("-sytedex-locale-audit");
 static readonly Dictionary<string,string> Outputs = new Dictionary<string,string>();
 public static void Observe(string source,string shown){
  // Keys are locale plus source, so objects with the same name overwrite each other.
  if(Enabled&&!string.IsNullOrWhiteSpace(shown)) Outputs[SytedexLanguage.Code+"|"+source]=shown;}
 public static bool HasForeignText(string shown,string locale){
  // Player text and rich-text tags are removed first. For "en", any Hangul counts as foreign.
  string cleaned=SytedexLanguage.WithoutUserText(shown??"");
  cleaned=System.Text.RegularExpressions.Regex.Replace(cleaned,@"<[^>]+>","");
  if(locale=="en"){
    return System.Text.RegularExpressions.Regex.IsMatch(cleaned,@"[\u1100-\u11FF\u3130-\u318F\uAC00-\uD7AF]");
    }
  // For other locales, lone capitals, key names F1 to F99 and a lone "m" are allowed. "F10 키" then
  // holds no Latin letters and passes, while "Start" is flagged.
  cleaned=System.Text.RegularExpressions.Regex.Replace(cleaned,@"(?<![A-Za-z])(?:[A-Z]|F\d{1,2}|m)(?![A-Za-z])","");
  return System.Text.RegularExpressions.Regex.IsMatch(cleaned,@"[A-Za-z]");
 }
 public static IEnumerator Menus(string root){
  if(!Enabled)yield break;
  ReleaseShellController shell=UnityEngine.Object.FindFirstObjectByType<ReleaseShellController>();
  // Pauses, checkpoints each menu page and then each quality level. The finally block restores
  // quality and unpauses when iteration ends or the iterator is disposed.
  if(shell==null)throw new InvalidOperationException("Release menu missing from locale audit");
  shell.SendMessage("SetPaused",true);
  int quality=QualitySettings.GetQualityLevel();
  try{
   foreach(string page in new[]{"ShowMainPage","ShowControls","ShowPrivacy","ShowCredits"}){
    shell.SendMessage(page);yield return Checkpoint(root,"Menu-"+page);
   }
   shell.SendMessage("ShowMainPage");
   for(int i=0;i<QualitySettings.names.Length;i++){
    QualitySettings.SetQualityLevel(i,false);
    shell.SendMessage("UpdateSettingLabels");
    yield return Checkpoint(root,"Menu-Quality-"+i);
   }
  }finally{
   QualitySettings.SetQualityLevel(quality,false);
   shell.SendMessage("UpdateSettingLabels");shell.SendMessage("SetPaused",false);
  }
 }
 public static IEnumerator Checkpoint(string root,string name){
  if(!Enabled)yield break;
  string expected=SytedexLanguage.Code;int pass=0;
  // Order is current, other (ko if current is en, else en), current, so it ends on the original.
  // pass makes stems like "X-en-0", "X-ko-1", "X-en-2".
  foreach(string locale in new[]{expected,expected=="en"?"ko":"en",expected}){
   Outputs.Clear();SytedexLanguage.Set(locale);
   foreach(SytedexLocalizedSceneText t in UnityEngine.Object.FindObjectsByType<SytedexLocalizedSceneText>(FindObjectsSortMode.None))t.Refresh();
   // Waits through rendering so text is final before reading and the screenshot is taken at end of
   // frame.
   yield return null;yield return new WaitForEndOfFrame();
   foreach(UnityEngine.UI.Text t in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None))
    if(t.isActiveAndEnabled)Observe("UI/"+t.name,t.text);
   foreach(TextMesh t in UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
    if(t.gameObject.activeInHierarchy)Observe("World/"+t.name,t.text);
   var foreignOutputs=Outputs.Where(p=>HasForeignText(p.Value,locale)).Select(p=>new{Key=p.Key,Text=p.Value}).ToArray();
   string dir=Path.Combine(root,"language-audit");Directory.CreateDirectory(dir);
   string stem=name+"-"+locale+"-"+(pass++);
   File.WriteAllText(Path.Combine(dir,stem+".json"),JsonConvert.SerializeObject(
    new{Locale=locale,Name=name,Count=Outputs.Count,Foreign=foreignOutputs,Text=Outputs},Formatting.Indented));
   Texture2D image=UnityEngine.ScreenCapture.CaptureScreenshotAsTexture();
   // The captured texture is destroyed after encoding so each checkpoint does not leak one.
   File.WriteAllBytes(Path.Combine(dir,stem+".png"),image.EncodeToPNG());UnityEngine.Object.Destroy(image);
   if(foreignOutputs.Length>0)Debug.LogWarning("[Sytedex][LocaleAudit] "+stem+" foreign="+foreignOutputs.Length);
  }
 }
}
public sealed class SytedexLocaleResources : ScriptableObject {
 public UnityEngine.Localization.Tables.StringTable english;
 public UnityEngine.Localization.Tables.StringTable korean;
 public Font englishFont; public Font koreanFont;
}
}
