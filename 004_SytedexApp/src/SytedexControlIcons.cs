/*
 * Turns known button labels into short captions paired with an icon from a 4x4 texture atlas.
 * TryCompact looks the label up in a fixed ordinal table and reports whether it was found.
 * Available loads the atlas from Resources on first use, and Uv turns an icon value into its
 * quarter-by-quarter cell. Draw paints that cell and does nothing while the atlas is missing.
 * Callers can use TryCompact to pick the text and icon, then Draw to render it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>Cells of the compact control icon atlas.</summary>
    public enum SytedexControlIcon
    {
        /// <summary>
        /// Values index the 4x4 atlas row-major from 0; entries from the 17th, Viewpoint, on fall
        /// outside the 16 cells.
        /// </summary>
        Arcade = 0, Back, Check, Collapse, Compare, Expand, History, Info,
        Investigate, Latency, Map, Mission, People, Play, Save, Scale, Viewpoint,
        Close, Help, Language, Intake, Review, Appeal
    }

    public static class SytedexControlIcons
    {
        /// <summary>
        /// Loaded on first use of Available; it stays null if the resource is absent, so every
        /// later call tries the load again.
        /// </summary>
        private static Texture2D _atlas;

        /// <summary>
        /// Keys must match exactly, including case, spacing and trailing arrows, such as the three
        /// spaces before &gt; in BEGIN REVIEW SHIFT.
        /// </summary>
        public static bool TryCompact(string source, out string caption, out SytedexControlIcon icon)
        {
            if (source != null && Controls.TryGetValue(source, out var entry))
            {
                caption = entry.caption;
                icon = entry.icon;
                return true;
            }
            // On a miss the caption is the unchanged source, possibly null, and the icon is Info;
            // the false return tells the caller that nothing matched.
            caption = source;
            icon = SytedexControlIcon.Info;
            return false;
        }

        public static bool Available
        {
            get
            {
                if (_atlas == null) _atlas = Resources.Load<Texture2D>("Sytedex/UI/ControlIcons-v1");
                return _atlas != null;
            }
        }

        /// <summary>
        /// Cells are a quarter of the texture on each side: Compare is 4, giving column 0 and row
        /// 1, so Rect(0, 0.25, 0.25, 0.25).
        /// </summary>
        public static Rect Uv(SytedexControlIcon icon)
        {
            int i = (int)icon;
            // Unity texture coordinates start at the bottom-left, so row 0 of the index lies along
            // the bottom edge of the texture.
            return new Rect((i % 4) * .25f, (i / 4) * .25f, .25f, .25f);
        }

        public static void Draw(Rect rect, SytedexControlIcon icon)
        {
            // Goes through Available so the atlas is loaded before drawing; with no atlas, nothing
            // is drawn.
            if (!Available) return;
            GUI.DrawTextureWithTexCoords(rect, _atlas, Uv(icon));
        }

        /// <summary>
        /// Several labels share one caption and icon; for example, LESS, LESS DETAIL and COLLAPSE
        /// SOURCE DETAILS all become Less detail with Collapse. Every value uses an icon inside the
        /// 16 atlas cells.
        /// </summary>
        private static readonly Dictionary<string, (string caption, SytedexControlIcon icon)> Controls
            = new(System.StringComparer.Ordinal)
        {
            ["Track destination"] = ("Track destination", SytedexControlIcon.Map),
            ["Follow mission"] = ("Follow mission", SytedexControlIcon.Mission),
            ["Show on map"] = ("Show on map", SytedexControlIcon.Map),
            ["BEGIN REVIEW SHIFT   >"] = ("Begin shift", SytedexControlIcon.Play),
            ["SAVE FRAME & OPEN INVESTIGATION"] = ("Save & explore", SytedexControlIcon.Save),
            ["RECORDS READY / COMPARE PERSPECTIVES"] = ("Meet people", SytedexControlIcon.People),
            ["PERSPECTIVES READY / OPEN WORKBENCH"] = ("Compare cases", SytedexControlIcon.Compare),
            ["COMPLETE EPISODE & SAVE REFLECTION"] = ("Complete shift", SytedexControlIcon.Check),
            ["CHOOSE ANOTHER EPISODE"] = ("Episodes", SytedexControlIcon.Map),
            ["READ THE FULL SOURCE  +"] = ("Read source", SytedexControlIcon.Expand),
            ["COLLAPSE SOURCE DETAILS  -"] = ("Less detail", SytedexControlIcon.Collapse),
            ["FULL CASE NOTES"] = ("Case notes", SytedexControlIcon.Expand),
            ["LESS DETAIL"] = ("Less detail", SytedexControlIcon.Collapse),
            ["FULL STATEMENT"] = ("Full statement", SytedexControlIcon.Expand),
            ["LESS"] = ("Less detail", SytedexControlIcon.Collapse),
            ["SAVE REVISION"] = ("Save revision", SytedexControlIcon.Save),
            ["COMMIT PLAN"] = ("Commit plan", SytedexControlIcon.Check),
            ["RUN ACCESS TEST"] = ("Test access", SytedexControlIcon.Play),
            ["ISSUE PLAN / OPEN REFLECTION"] = ("Reflect", SytedexControlIcon.Check),
            ["PASS THE TEST TO ISSUE PLAN"] = ("Reflect", SytedexControlIcon.Check),
            ["CONTINUE STAGE 2 CHECKPOINT"] = ("Continue", SytedexControlIcon.History),
            ["CONTINUE STAGE 1 CHECKPOINT"] = ("Continue", SytedexControlIcon.History),
            ["BACK TO CURRENT SESSION"] = ("Back", SytedexControlIcon.Back),
            ["START STAGE 2   >"] = ("Start episode 2", SytedexControlIcon.Play),
            ["PLAY STAGE 1   >"] = ("Start episode 1", SytedexControlIcon.Play),
            ["01   COOL-RANK / ORIGINAL CAMPUS"] = ("01 / COOL-RANK", SytedexControlIcon.Mission),
            ["02   THE APPEAL QUEUE / NEW WING"] = ("02 / Appeal queue", SytedexControlIcon.Compare),
            ["STORY PROGRESSION"] = ("Story", SytedexControlIcon.Mission),
            ["FREE INVESTIGATION"] = ("Free play", SytedexControlIcon.Map),
            ["SAVE PROBLEM FRAME"] = ("Save frame", SytedexControlIcon.Save),
            ["SAVE CASE ANALYSIS"] = ("Save analysis", SytedexControlIcon.Save),
            ["SAVE DEFENSIBLE ARGUMENT"] = ("Save argument", SytedexControlIcon.Save),
            ["COMMIT COMPOSED PLAN"] = ("Commit plan", SytedexControlIcon.Check),
            ["SAVE INFLUENCE LINK"] = ("Save link", SytedexControlIcon.Save),
            ["SAVE CONSEQUENCE RESPONSE"] = ("Save response", SytedexControlIcon.Save),
            ["OPEN CASE WORKBENCH"] = ("Case workbench", SytedexControlIcon.Compare),
            ["NEXT: MEET THE PEOPLE"] = ("Meet people", SytedexControlIcon.People),
            ["TEST APPEAL ROUTE"] = ("Test access", SytedexControlIcon.Check),
            ["START EXPLORING"] = ("Explore", SytedexControlIcon.Map),
            ["BEGIN SHIFT"] = ("Begin shift", SytedexControlIcon.Play),
            ["COMPLETE SHIFT"] = ("Complete shift", SytedexControlIcon.Check),
            ["OPEN ARCADE"] = ("Arcade", SytedexControlIcon.Arcade),
            ["TRY A CASE PLAN"] = ("Try a plan", SytedexControlIcon.Compare)
        };
    }
}
