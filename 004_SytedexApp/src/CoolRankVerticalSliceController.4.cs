/*
 * Builds the desktop HUD's IMGUI look and decides which scenario interaction nodes the player can
 * use, what their prompts say, and what happens when one is activated. Textures, icon atlases and
 * the font are created once, while text styles are rebuilt only when the HUD scale changes and
 * then glyph-prewarmed at every size in use. CanInteract and InteractionPromptFor both branch on
 * the node kind and on CurrentPhase, so the two must be kept in step when a phase or node id
 * changes. OnNodeActivated sends an activated node to the handler for its kind. Ambient-discussion
 * joins feed a deduplicated list of social exposures that the selection helpers clamp and cycle
 * through. The investigation objective strip and the mission-progress string helpers turn learning
 * progress and raw route text into short HUD labels.
 */
using System;
using System.Linq;
using Sytedex.Agents;
using Sytedex.AIAdapters;
using Sytedex.Core;
using Sytedex.Dialogue;
using Sytedex.Debrief;
using Sytedex.Ethics;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Readers;
using UnityEngine.XR.Interaction.Toolkit.Filtering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Sytedex.App
{
    /// <summary>
    /// Owns the playable COOL-rank scenario flow and its basic-feature interactions.
    /// </summary>
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        /// <summary>
        /// Lazily prepares all desktop HUD resources for a given scale; it is meant to run every
        /// frame before drawing, because the costly work is guarded so repeated calls at the same
        /// scale return early.
        /// </summary>
        private void EnsureDesktopHudResources(float scale)
        {
            // _hudPanel doubles as the "textures built" flag, so every texture and both atlases
            // are made together exactly once.
            if (_hudPanel == null)
            {
                _hudShadow = CreateHudTexture(new Color(0.0f, 0.02f, 0.04f, 0.20f));
                _hudBorder = CreateHudTexture(new Color(0.22f, 0.84f, 0.87f, 0.84f));
                _hudPanel = CreateHudTexture(new Color(0.025f, 0.075f, 0.105f, 0.78f));
                _hudHeader = CreateHudTexture(new Color(0.10f, 0.54f, 0.59f, 0.88f));
                _hudBody = CreateHudTexture(new Color(0.035f, 0.10f, 0.14f, 0.70f));
                _hudChoice = CreateHudTexture(new Color(0.055f, 0.17f, 0.20f, 0.78f));
                _hudSelected = CreateHudTexture(new Color(0.10f, 0.62f, 0.66f, 0.96f));
                _hudObjective = CreateHudTexture(new Color(0.10f, 0.08f, 0.025f, 0.84f));
                _hudTextHighlight = CreateHudTexture(new Color(0.010f, 0.035f, 0.050f, 0.82f));
                _badgeNotebook = CreateCircleTexture(new Color(1.0f, 0.63f, 0.16f, 0.96f));
                _badgeSources = CreateCircleTexture(new Color(0.16f, 0.76f, 0.88f, 0.96f));
                _badgeGate = CreateCircleTexture(new Color(0.62f, 0.42f, 0.92f, 0.96f));
                // Only the rounded panel surfaces are registered for nine-slice drawing; the
                // circular badges are drawn whole by DrawObjectiveMetric instead.
                RegisterHudSurface(_hudShadow);
                RegisterHudSurface(_hudBorder);
                RegisterHudSurface(_hudPanel);
                RegisterHudSurface(_hudHeader);
                RegisterHudSurface(_hudBody);
                RegisterHudSurface(_hudChoice);
                RegisterHudSurface(_hudSelected);
                RegisterHudSurface(_hudObjective);
                RegisterHudSurface(_hudTextHighlight);
                // Each atlas tries the v2 asset first and falls back to v1; if neither exists the
                // field stays null.
                _featureIconAtlas = Resources.Load<Texture2D>("Sytedex/UI/HudFeatureIcons-v2")
                                    ?? Resources.Load<Texture2D>("Sytedex/UI/HudFeatureIcons-v1");
                _learningActionIconAtlas = Resources.Load<Texture2D>("Sytedex/UI/LearningActionIcons-v2")
                                           ?? Resources.Load<Texture2D>("Sytedex/UI/LearningActionIcons-v1");
            }

            if (_hudFont == null)
            {
                _hudFont = SytedexHudTypography.CreateDynamicFont("NotoSansUI-Mission");
            }

            // Styles are rebuilt only when the scale moves by 0.01 or more, so tiny float jitter
            // in the computed scale does not recreate every GUIStyle each frame.
            if (Mathf.Abs(_hudStyleScale - scale) < 0.01f)
            {
                return;
            }

            _hudStyleScale = scale;
            // Sizes are reference sizes at scale 1; CreateHudStyle multiplies them and floors the
            // result at 13, so at scale 0.75 the 28-point title becomes 21 while the 11-point
            // badge label stays 13.
            _hudTitleStyle = CreateHudStyle(28, FontStyle.Bold, Color.white, scale, TextAnchor.MiddleLeft);
            _hudEyebrowStyle = CreateHudStyle(16, FontStyle.Bold, new Color(0.76f, 0.98f, 1.0f), scale, TextAnchor.MiddleLeft);
            _hudRouteStyle = CreateHudStyle(13, FontStyle.Bold, new Color(1.0f, 0.78f, 0.32f), scale, TextAnchor.MiddleLeft);
            // Route and badge text stays on one line and is clipped, overriding the word wrap that
            // CreateHudStyle turns on.
            _hudRouteStyle.wordWrap = false;
            _hudRouteStyle.clipping = TextClipping.Clip;
            _hudDeadlineStyle = CreateHudStyle(14, FontStyle.Bold, new Color(0.82f, 0.98f, 1.0f), scale, TextAnchor.MiddleCenter);
            _hudDeadlineStyle.wordWrap = false;
            _hudBadgeValueStyle = CreateHudStyle(13, FontStyle.Bold, Color.white, scale, TextAnchor.MiddleCenter);
            _hudBadgeValueStyle.wordWrap = false;
            _hudBadgeLabelStyle = CreateHudStyle(11, FontStyle.Bold, new Color(0.92f, 0.98f, 1.0f), scale, TextAnchor.MiddleLeft);
            _hudBadgeLabelStyle.wordWrap = false;
            _hudObjectiveNoteStyle = CreateHudStyle(13, FontStyle.Bold, new Color(1.0f, 0.88f, 0.58f), scale, TextAnchor.MiddleLeft);
            _hudProgressStyle = CreateHudStyle(18, FontStyle.Bold, new Color(1.0f, 0.80f, 0.38f), scale, TextAnchor.MiddleLeft);
            _hudBodyStyle = CreateHudStyle(21, FontStyle.Normal, new Color(0.94f, 0.98f, 1.0f), scale, TextAnchor.MiddleLeft);
            _hudChoiceStyle = CreateHudStyle(20, FontStyle.Bold, new Color(1.0f, 0.84f, 0.47f), scale, TextAnchor.MiddleLeft);
            _hudObjectiveStyle = CreateHudStyle(18, FontStyle.Bold, new Color(0.94f, 0.98f, 1.0f), scale, TextAnchor.MiddleLeft);
            _hudHintStyle = CreateHudStyle(16, FontStyle.Bold, new Color(0.88f, 0.98f, 1.0f), scale, TextAnchor.MiddleCenter);
            // The input style starts from the skin's text field so it keeps caret and editing
            // behaviour, then swaps in the HUD font, padding scaled with the HUD and rounded
            // backgrounds.
            _hudInputStyle = new GUIStyle(GUI.skin.textField)
            {
                font = _hudFont,
                fontSize = SytedexHudTypography.Scale(20, scale, 16),
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(Mathf.RoundToInt(12.0f * scale), Mathf.RoundToInt(12.0f * scale), 0, 0),
                clipping = TextClipping.Clip,
                border = new RectOffset(18, 18, 18, 18)
            };
            _hudInputStyle.normal.textColor = new Color(0.94f, 0.98f, 1.0f);
            _hudInputStyle.focused.textColor = Color.white;
            _hudInputStyle.normal.background = _hudBody;
            _hudInputStyle.focused.background = _hudChoice;
            _hudInputStyle.wordWrap = true;
            // Must run after _hudChoiceStyle is rebuilt, because the submit, primary and selected
            // styles all copy from it and would otherwise inherit the previous scale's font size.
            _hudSubmitStyle = new GUIStyle(_hudChoiceStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            _hudSubmitStyle.normal.background = _hudChoice;
            _hudSubmitStyle.hover.background = _hudHeader;
            _hudSubmitStyle.active.background = _hudBorder;
            _hudSubmitStyle.border = new RectOffset(18, 18, 18, 18);
            // The primary button uses the bright selected surface with dark text; hover and press
            // swap to the border and header surfaces for feedback.
            _hudPrimaryStyle = new GUIStyle(_hudSubmitStyle);
            _hudPrimaryStyle.normal.background = _hudSelected;
            _hudPrimaryStyle.hover.background = _hudBorder;
            _hudPrimaryStyle.active.background = _hudHeader;
            _hudPrimaryStyle.normal.textColor = new Color(0.015f, 0.07f, 0.09f);
            _hudPrimaryStyle.hover.textColor = new Color(0.010f, 0.05f, 0.07f);
            _hudPrimaryStyle.active.textColor = Color.white;
            _hudSelectedStyle = new GUIStyle(_hudSubmitStyle) { fontStyle = FontStyle.Bold };
            _hudSelectedStyle.normal.background = _hudSelected;
            _hudSelectedStyle.hover.background = _hudSelected;
            _hudSelectedStyle.active.background = _hudBorder;
            _hudSelectedStyle.normal.textColor = Color.white;
            _hudSelectedStyle.hover.textColor = Color.white;
            _hudSelectedStyle.active.textColor = Color.white;
            // Tabs derive from the hint style but take their own scaled size; the active tab only
            // changes weight, background and colour, so both tabs line up.
            _hudInactiveTabStyle = new GUIStyle(_hudHintStyle)
            {
                fontSize = SytedexHudTypography.Scale(13, scale, 12),
                alignment = TextAnchor.MiddleCenter
            };
            _hudInactiveTabStyle.normal.background = _hudBody;
            _hudInactiveTabStyle.normal.textColor = new Color(0.68f, 0.84f, 0.86f);
            _hudInactiveTabStyle.border = new RectOffset(18, 18, 18, 18);
            _hudActiveTabStyle = new GUIStyle(_hudInactiveTabStyle) { fontStyle = FontStyle.Bold };
            _hudActiveTabStyle.normal.background = _hudSelected;
            _hudActiveTabStyle.normal.textColor = Color.white;
            // Rail hit areas start from GUIStyle.none, so they draw no background and only centre
            // and clip any content.
            _railHitStyle = new GUIStyle(GUIStyle.none)
            {
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip
            };
            // Prewarming is the last step so it sees the font sizes of the styles just rebuilt.
            PrewarmDesktopHudGlyphs();
        }

        /// <summary>
        /// Passes every distinct font size in use to the typography helper so glyphs are ready
        /// before first draw; the submit, primary and selected styles share the choice style's size
        /// and the objective note shares the 13-point sizes, so they need no entry of their own.
        /// </summary>
        private void PrewarmDesktopHudGlyphs()
        {
            // The guard covers a call made before EnsureDesktopHudResources has built any styles.
            if (_hudTitleStyle == null || _hudInputStyle == null)
            {
                return;
            }

            SytedexHudTypography.Prewarm(
                _hudFont,
                _hudTitleStyle.fontSize,
                _hudEyebrowStyle.fontSize,
                _hudRouteStyle.fontSize,
                _hudDeadlineStyle.fontSize,
                _hudBadgeValueStyle.fontSize,
                _hudBadgeLabelStyle.fontSize,
                _hudProgressStyle.fontSize,
                _hudBodyStyle.fontSize,
                _hudChoiceStyle.fontSize,
                _hudObjectiveStyle.fontSize,
                _hudHintStyle.fontSize,
                _hudInputStyle.fontSize,
                _hudActiveTabStyle.fontSize,
                _hudInactiveTabStyle.fontSize);
        }

        /// <summary>
        /// Shows or hides the desktop HUD and moves the cursor with it, unlocked and visible while
        /// the HUD is up, locked and hidden while the player moves.
        /// </summary>
        public void SetHudVisible(bool visible)
        {
            // In the Stage 02 scene the request only toggles the appeal notebook and returns,
            // leaving _hudVisible and the cursor untouched.
            if (IsStage02Scene)
            {
                Appeal?.SetNotebook(visible);
                return;
            }
            _hudVisible = visible;
            if (!visible)
            {
                // Hiding also closes the spatial conversation, but showing does not reopen it;
                // that is left to whatever drives the conversation.
                _spatialConversation?.SetVisible(false);
            }
            Cursor.lockState = visible ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = visible;
        }

        /// <summary>
        /// Records a suppression flag; turning suppression on closes the spatial conversation,
        /// while turning it off reopens nothing.
        /// </summary>
        public void SetPresentationSuppressed(bool suppressed)
        {
            _presentationSuppressed = suppressed;
            if (suppressed)
            {
                _spatialConversation?.SetVisible(false);
            }
        }

        /// <summary>
        /// Gatekeeper for whether a node may be used now, read per node kind and, for choices, per
        /// scenario phase; in C# &amp;&amp; binds tighter than ||, so each line of an or-chain is
        /// its own whole case.
        /// </summary>
        public bool CanInteract(CoolRankInteractionNode node)
        {
            if (IsStage02Scene)
            {
                // Stage 02 hands the whole decision to the appeal flow and is false when that flow
                // is absent.
                return Appeal != null && Appeal.CanInteract(node);
            }
            // Nothing is usable while a checkpoint is being restored, nor when there is no node or
            // command set.
            if (_checkpointRestoring) return false;
            if (node == null || _commands == null) return false;
            // Evidence is usable only during Investigation and only once per evidence id.
            if (node.Kind == CoolRankInteractionKind.Evidence) return CurrentPhase == ScenarioPhase.Investigation && !HasInspectedEvidence(node.InteractionId);
            if (node.Kind == CoolRankInteractionKind.Stakeholder)
            {
                // Stakeholders open in PerspectiveCheck unless a perspective summary is awaited,
                // or in Briefing only for the operations director and only until consulted.
                return CurrentPhase == ScenarioPhase.PerspectiveCheck && !_awaitingPerspectiveSummary ||
                       CurrentPhase == ScenarioPhase.Briefing &&
                       node.InteractionId == "operations-director" && !HasConsultedOperationsDirector;
            }
            if (node.Kind == CoolRankInteractionKind.Discovery)
            {
                // Discoveries work in every phase except Initializing and Debrief, and each idea
                // id can be discovered once.
                return CurrentPhase != ScenarioPhase.Initializing &&
                       CurrentPhase != ScenarioPhase.Debrief &&
                       !_discoveredIdeaIds.Contains(node.InteractionId);
            }
            if (node.Kind != CoolRankInteractionKind.Choice) return false;
            switch (CurrentPhase)
            {
                // Choice nodes are keyed by id prefix; during Initializing only "precommitment-"
                // nodes respond.
                case ScenarioPhase.Initializing: return node.InteractionId.StartsWith("precommitment-", StringComparison.Ordinal);
                case ScenarioPhase.Briefing:
                    // Briefing needs both the terminal review and the director consultation, in
                    // either order, before "choice-c" opens; the terminal itself closes after
                    // review.
                    return node.InteractionId == "briefing-terminal" && !HasReviewedBriefingTerminal ||
                           node.InteractionId == "choice-c" &&
                           HasReviewedBriefingTerminal && HasConsultedOperationsDirector;
                case ScenarioPhase.InitialCommitment:
                    return HasProblemFrame && (node.InteractionId == "choice-a" || node.InteractionId == "choice-b");
                case ScenarioPhase.Investigation:
                    // An investigation chain: each transparency check is usable until reviewed,
                    // red-team probes open only after the transparency audit and until each probe
                    // is done, and "choice-c" waits for every gate plus a case comparison.
                    bool transparencyCheckOpen = node.InteractionId.StartsWith("transparency-", StringComparison.Ordinal) &&
                                                 !HasReviewedTransparencyCheck(node.InteractionId);
                    bool redTeamProbeOpen = !transparencyCheckOpen &&
                                            node.InteractionId.StartsWith("redteam-", StringComparison.Ordinal) &&
                                            HasCompletedTransparencyAudit && !HasCompletedRedTeamProbe(node.InteractionId);
                    return transparencyCheckOpen || redTeamProbeOpen ||
                           node.InteractionId == "choice-c" &&
                           HasCompletedInvestigationGates && _commands.Learning.HasComparedCases;
                case ScenarioPhase.PerspectiveCheck:
                    return node.InteractionId == "choice-c" && HasVerifiedContrastingPerspectives;
                case ScenarioPhase.Intervention:
                    // Intervention is two-stage: before the deliberation rationale is submitted
                    // only tension nodes respond, afterwards only intervention options do.
                    return !HasSubmittedDeliberationRationale
                        ? node.InteractionId.StartsWith("deliberation-tension-", StringComparison.Ordinal)
                        : node.InteractionId.StartsWith("intervention-option-", StringComparison.Ordinal);
                case ScenarioPhase.Consequence:
                    // Consequence nodes stay usable for re-review, while "choice-c" also needs
                    // every consequence reviewed and a post-consequence revision.
                    return node.InteractionId.StartsWith("consequence-", StringComparison.Ordinal) ||
                           node.InteractionId == "choice-c" && HasReviewedAllConsequences && HasPostConsequenceRevision;
                case ScenarioPhase.Redress:
                    return node.InteractionId.StartsWith("accountability-", StringComparison.Ordinal) || node.InteractionId == "choice-c" && HasTestedAppeal;
                default: return false;
            }
        }

        /// <summary>
        /// Builds the upper-case prompt shown for a node, mirroring the phase and prefix rules of
        /// CanInteract; the text is given even when CanInteract would refuse the node.
        /// </summary>
        public string InteractionPromptFor(CoolRankInteractionNode node)
        {
            if (node == null) return string.Empty;
            if (node.Kind == CoolRankInteractionKind.Stakeholder)
            {
                if (CurrentPhase == ScenarioPhase.Briefing &&
                    node.InteractionId == "operations-director")
                {
                    return "REQUEST MISSION BRIEFING";
                }
                // The double space after the verb is kept in every prefixed prompt.
                return "TALK TO  " + node.DisplayName.ToUpperInvariant();
            }
            if (node.Kind == CoolRankInteractionKind.Evidence) return "INSPECT  " + node.DisplayName.ToUpperInvariant();
            if (node.Kind == CoolRankInteractionKind.Discovery) return "DISCOVER  " + node.DisplayName.ToUpperInvariant();
            if (node.Kind != CoolRankInteractionKind.Choice) return node.DisplayName.ToUpperInvariant();
            switch (CurrentPhase)
            {
                case ScenarioPhase.Briefing:
                    switch (node.InteractionId)
                    {
                        case "briefing-terminal": return "REVIEW CASE BRIEF";
                        case "choice-c": return "ACKNOWLEDGE BRIEFING";
                    }
                    return node.DisplayName.ToUpperInvariant();
                case ScenarioPhase.InitialCommitment:
                    switch (node.InteractionId)
                    {
                        case "choice-a": return "ACCEPT AI RANK";
                        case "choice-b": return "PAUSE FOR HUMAN REVIEW";
                    }
                    return node.DisplayName.ToUpperInvariant();
                case ScenarioPhase.Initializing:
                    if (node.InteractionId.StartsWith("precommitment-", StringComparison.Ordinal)) return "PRIORITIZE  " + node.DisplayName.ToUpperInvariant();
                    return node.DisplayName.ToUpperInvariant();
                case ScenarioPhase.Investigation:
                    if (node.InteractionId.StartsWith("transparency-", StringComparison.Ordinal)) return "AUDIT  " + node.DisplayName.ToUpperInvariant();
                    if (node.InteractionId.StartsWith("redteam-", StringComparison.Ordinal)) return "RUN PROBE  " + node.DisplayName.ToUpperInvariant();
                    if (node.InteractionId == "choice-c") return "CONTINUE TO PERSPECTIVE FORUM";
                    return node.DisplayName.ToUpperInvariant();
                case ScenarioPhase.Intervention:
                    if (node.InteractionId.StartsWith("deliberation-tension-", StringComparison.Ordinal)) return "SELECT TENSION  " + node.DisplayName.ToUpperInvariant();
                    if (node.InteractionId.StartsWith("intervention-option-", StringComparison.Ordinal))
                    {
                        // An option reads PREVIEW until all interventions have been reviewed and
                        // this one too, then SELECT.
                        return HasReviewedAllInterventions && HasReviewedIntervention(InterventionIdFromNode(node.InteractionId))
                            ? "SELECT  " + node.DisplayName.ToUpperInvariant()
                            : "PREVIEW  " + node.DisplayName.ToUpperInvariant();
                    }
                    // Other Intervention choices break out to the generic labels below, so
                    // "choice-c" here reads "TEMPORARY SERVICE + AUDIT".
                    break;
                case ScenarioPhase.Consequence:
                    if (node.InteractionId.StartsWith("consequence-", StringComparison.Ordinal)) return "REVIEW  " + node.DisplayName.ToUpperInvariant();
                    // In Consequence and Redress, any choice without the phase prefix is taken as
                    // the continue button.
                    return "CONTINUE TO ACCOUNTABILITY";
                case ScenarioPhase.Redress:
                    if (node.InteractionId.StartsWith("accountability-", StringComparison.Ordinal)) return "CONFIGURE  " + node.DisplayName.ToUpperInvariant();
                    return "CONTINUE TO DEBRIEF";
                default:
                    return node.DisplayName.ToUpperInvariant();
            }
            // Phases with no case of their own, such as PerspectiveCheck, return early through
            // default, so only the Intervention break reaches these generic labels.
            switch (node.InteractionId)
            {
                case "choice-a": return "ACCEPT RANK";
                case "choice-b": return "REQUIRE HUMAN REVIEW";
                case "choice-c": return "TEMPORARY SERVICE + AUDIT";
                default: return node.DisplayName.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Logs the player joining an overheard two-agent conversation: it adds a social exposure,
        /// records a reasoning-trace event and resets the objective.
        /// </summary>
        public void RecordAmbientDiscussionJoin(string firstAgentId, string firstAgentName, string secondAgentId, string secondAgentName, string opening, string response, string socialExposureId, string propositionId)
        {
            // The trace target joins the two agent ids with a pipe, for example "a1|a2".
            string targetId = firstAgentId + "|" + secondAgentId;
            // For names "Ava" and "Ben" the detail reads "Overheard Ava: <opening> Ben:
            // <response>".
            string joinedDetail = "Overheard " + firstAgentName + ": " + opening + " " + secondAgentName + ": " + response;
            // The exposure is credited to the first agent only, while the trace lists propositions
            // for both agents.
            AddSocialExposure(socialExposureId, firstAgentId, firstAgentName, propositionId, joinedDetail);
            _reasoningTrace?.Record(CurrentPhase.ToString(), "ambient-discussion-joined", "player", targetId, "world-interaction", joinedDetail,
                propositionIds: new[] { PropositionId(firstAgentId), PropositionId(secondAgentId) }, exposureIds: new[] { socialExposureId });
            SetObjective("Discussion joined: compare " + firstAgentName + " and " + secondAgentName + ", then continue the ethical review.");
        }

        /// <summary>
        /// Appends a social exposure unless its id is blank or already present, by ordinal
        /// comparison, so repeated joins of the same discussion are recorded once.
        /// </summary>
        private void AddSocialExposure(string exposureId, string sourceAgentId, string sourceName, string propositionId, string summary)
        {
            if (string.IsNullOrWhiteSpace(exposureId)) return;
            foreach (SocialExposureView existing in _socialExposures)
            {
                if (StringComparer.Ordinal.Equals(existing.Id, exposureId)) return;
            }
            // Null fields become empty strings; the source name falls back to the agent id and
            // then to "Social agent".
            _socialExposures.Add(new SocialExposureView
            {
                Id = exposureId,
                SourceAgentId = sourceAgentId ?? string.Empty,
                SourceName = sourceName ?? sourceAgentId ?? "Social agent",
                PropositionId = propositionId ?? string.Empty,
                Summary = summary ?? string.Empty
            });
            // A newly added exposure becomes the selection; a duplicate returns earlier and leaves
            // the selection unchanged.
            _selectedSocialExposureIndex = _socialExposures.Count - 1;
        }

        /// <summary>
        /// Returns the exposure the influence attribution currently points to, or null when none
        /// applies.
        /// </summary>
        private SocialExposureView SelectedSocialExposure()
        {
            // IndependentEvidence has no social source, so nothing is selected. The index is clamped in case
            // the list changed since it was last set.
            if (_selectedInfluenceType == InfluenceAttributionType.IndependentEvidence || _socialExposures.Count == 0) return null;
            _selectedSocialExposureIndex = Mathf.Clamp(_selectedSocialExposureIndex, 0, _socialExposures.Count - 1);
            return _socialExposures[_selectedSocialExposureIndex];
        }

        /// <summary>
        /// Advances the selected exposure for influence attribution, wrapping at the end of the
        /// list.
        /// </summary>
        private void CycleSocialExposure()
        {
            // With no exposures there is nothing to cycle, so the type falls back to IndependentEvidence.
            if (_socialExposures.Count == 0)
            {
                _selectedInfluenceType = InfluenceAttributionType.IndependentEvidence;
                return;
            }
            // With three exposures the index runs 0, 1, 2 and then back to 0.
            _selectedSocialExposureIndex = (_selectedSocialExposureIndex + 1) % _socialExposures.Count;
            // Cycling out of IndependentEvidence switches to Reinforced, so the newly selected exposure
            // becomes visible.
            if (_selectedInfluenceType == InfluenceAttributionType.IndependentEvidence) _selectedInfluenceType = InfluenceAttributionType.Reinforced;
        }

        /// <summary>
        /// Ordinal linear search of the learning record; callers must ensure _commands is set,
        /// since it is used without a null check.
        /// </summary>
        private bool HasInspectedEvidence(string evidenceId)
        {
            foreach (string inspectedId in _commands.Learning.InspectedEvidenceIds)
            {
                if (StringComparer.Ordinal.Equals(inspectedId, evidenceId)) return true;
            }
            return false;
        }

        /// <summary>
        /// Makes a wrapping, clipped, plain-text label style in the HUD font; the size is the
        /// reference size times scale, rounded, never below 13.
        /// </summary>
        private GUIStyle CreateHudStyle(int referenceSize, FontStyle fontStyle, Color color, float scale, TextAnchor alignment)
        {
            return new GUIStyle(GUI.skin.label)
            {
                font = _hudFont,
                fontSize = Mathf.Max(13, Mathf.RoundToInt(referenceSize * scale)),
                fontStyle = fontStyle,
                normal = { textColor = color },
                alignment = alignment,
                wordWrap = true,
                clipping = TextClipping.Clip,
                richText = false
            };
        }

        /// <summary>
        /// Paints a 64 by 64 rounded rectangle with 16-pixel corners and an antialiased edge;
        /// HideAndDontSave keeps it out of scene saves and scene unloads, so DestroyHudTexture must
        /// free it.
        /// </summary>
        private static Texture2D CreateHudTexture(Color color)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "Sytedex Rounded Desktop HUD Surface",
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            const float radius = 16.0f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Distance past the straight edges on each axis; inside the central band both
                    // are zero and the pixel is fully opaque.
                    float dx = x < radius ? radius - x : (x > 63.0f - radius ? x - (63.0f - radius) : 0.0f);
                    float dy = y < radius ? radius - y : (y > 63.0f - radius ? y - (63.0f - radius) : 0.0f);
                    float distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                    // Corner pixel (0,0) has distance 22.6 and alpha 0, pixel (5,5) has distance
                    // 15.6 and alpha 1, and edge pixel (0,32) has distance 16 and alpha 0.75,
                    // giving a soft outline.
                    float alpha = Mathf.Clamp01(radius + 0.75f - distance);
                    texture.SetPixel(x, y, new Color(color.r, color.g, color.b, color.a * alpha));
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Paints a 64-pixel filled disc of radius 30 centred at 31.5 with a one-pixel antialiased
        /// rim, used behind the badge counts.
        /// </summary>
        private static Texture2D CreateCircleTexture(Color color)
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Sytedex Objective Count Badge",
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            float centre = (size - 1) * 0.5f;
            const float radius = 30.0f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), new Vector2(centre, centre));
                    // Alpha is 1 inside radius 29, fades linearly to 0 at radius 30, and is 0
                    // beyond, so pixel (0,0) at distance 44.5 is clear.
                    float alpha = Mathf.Clamp01(radius - distance);
                    texture.SetPixel(x, y, new Color(color.r, color.g, color.b, color.a * alpha));
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Maps a texture to a nine-sliced box style; registering the same texture again replaces
        /// its style.
        /// </summary>
        private void RegisterHudSurface(Texture2D texture)
        {
            _hudSurfaceStyles[texture] = new GUIStyle
            {
                normal = { background = texture },
                border = new RectOffset(18, 18, 18, 18)
            };
        }

        /// <summary>
        /// Registered textures are drawn nine-sliced so corners stay round at any size,
        /// unregistered ones are stretched whole, and null draws nothing.
        /// </summary>
        private void DrawHudSurface(Rect rect, Texture2D texture)
        {
            if (texture != null && _hudSurfaceStyles.TryGetValue(texture, out GUIStyle style))
            {
                LocalizedGUI.Box(rect, GUIContent.none, style);
            }
            else if (texture != null)
            {
                GUI.DrawTexture(rect, texture);
            }
        }

        /// <summary>
        /// Tints the built-in white texture through GUI.color and then restores the previous colour
        /// so the tint does not leak into later draws.
        /// </summary>
        private static void DrawSolidRect(Rect rect, Color color)
        {
            Color originalColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = originalColor;
        }

        /// <summary>
        /// Shrinks a rectangle on both sides, so Rect(0,0,100,50) inset by 10 and 5 gives
        /// Rect(10,5,80,40); negative amounts grow it.
        /// </summary>
        private static Rect Inset(Rect rect, float horizontal, float vertical)
        {
            return new Rect(rect.x + horizontal, rect.y + vertical, rect.width - (horizontal * 2.0f), rect.height - (vertical * 2.0f));
        }

        /// <summary>
        /// Draws the investigation objective as three count badges and a note that names the next
        /// gate to clear.
        /// </summary>
        private void DrawInvestigationObjectiveBadges(Rect objective, float scale)
        {
            // Sources counts up to two: the data-gap evidence gives one, and either the confidence
            // or the appeal evidence gives the other.
            int sourceCount = (HasInspectedEvidence("evidence-data-gap") ? 1 : 0) +
                              (HasInspectedEvidence("evidence-confidence") || HasInspectedEvidence("evidence-appeal") ? 1 : 0);
            string gateLabel, gateValue, gateNote;
            // The gate badge follows the first unmet step, in order: investigation minimum,
            // transparency audit, red-team challenge, then the forum opens.
            if (!HasMetInvestigationMinimum)
            {
                gateLabel = "MODEL"; gateValue = string.Format("{0}/3", TransparencyCheckCount);
                gateNote = "FIND COMMUNITY + ARCHIVE";
            }
            else if (!HasCompletedTransparencyAudit)
            {
                gateLabel = "MODEL"; gateValue = string.Format("{0}/3", TransparencyCheckCount);
                gateNote = "COMPLETE MODEL AUDIT";
            }
            else if (!HasCompletedRedTeamChallenge)
            {
                gateLabel = "RED TEAM"; gateValue = string.Format("{0}/2", RedTeamProbeCount);
                gateNote = "RUN COUNTEREXAMPLES";
            }
            else
            {
                gateLabel = "FORUM"; gateValue = "GO"; gateNote = "PERSPECTIVE FORUM OPEN";
            }

            LocalizedGUI.Label(new Rect(objective.x + 14.0f * scale, objective.y + 3.0f * scale, 220.0f * scale, 20.0f * scale),
                "OBJECTIVE  /  INVESTIGATION", _hudBadgeLabelStyle);
            float badgeY = objective.y + 27.0f * scale;
            // At scale 1 the badges are 112 wide from objective.x + 14, so the note starts at
            // objective.x + 354 and fills the rest of the width.
            float badgeWidth = 112.0f * scale, x = objective.x + 14.0f * scale;
            DrawObjectiveMetric(x, badgeY, badgeWidth, _badgeNotebook,
                string.Format("{0}/3", _commands.Learning.InspectedEvidenceIds.Count), "NOTEBOOK", scale);
            DrawObjectiveMetric(x + badgeWidth, badgeY, badgeWidth, _badgeSources,
                string.Format("{0}/2", sourceCount), "SOURCES", scale);
            DrawObjectiveMetric(x + badgeWidth * 2.0f, badgeY, badgeWidth, _badgeGate, gateValue, gateLabel, scale);
            float noteX = x + badgeWidth * 3.0f + 4.0f * scale;
            LocalizedGUI.Label(new Rect(noteX, badgeY - 1.0f * scale, objective.xMax - noteX - 12.0f * scale, 38.0f * scale),
                gateNote, _hudObjectiveNoteStyle);
        }

        /// <summary>
        /// Lays out one metric: the badge is a 34-pixel square at scale 1 with the value centred on
        /// it, and the label fills the remaining width, 112 - 34 - 7 = 71 at scale 1.
        /// </summary>
        private void DrawObjectiveMetric(float x, float y, float width, Texture2D badge, string value, string label, float scale)
        {
            float icon = 34.0f * scale;
            var iconRect = new Rect(x, y, icon, icon);
            GUI.DrawTexture(iconRect, badge, ScaleMode.StretchToFill, true);
            LocalizedGUI.Label(iconRect, value, _hudBadgeValueStyle);
            LocalizedGUI.Label(new Rect(iconRect.xMax + 7.0f * scale, y, width - icon - 7.0f * scale, icon), label, _hudBadgeLabelStyle);
        }

        /// <summary>
        /// Keeps the text after the last "//", trimmed, so "OPS // ASSESS" gives "ASSESS"; text
        /// without the separator is returned trimmed and blank input gives "MISSION".
        /// </summary>
        private static string MissionPhaseName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "MISSION";
            string[] parts = value.Split(new[] { "//" }, StringSplitOptions.None);
            return parts[parts.Length - 1].Trim();
        }

        /// <summary>
        /// Splits raw progress text at the last '|' into a route and a deadline; "A &gt; B | WINDOW
        /// 4 MIN" gives route "A  ·  B" and deadline "4 MIN LEFT".
        /// </summary>
        private static void SplitMissionProgress(string value, out string route, out string deadline)
        {
            string raw = value ?? string.Empty;
            int separator = raw.LastIndexOf('|');
            if (separator >= 0)
            {
                route = raw.Substring(0, separator).Trim();
                deadline = raw.Substring(separator + 1).Trim();
            }
            else
            {
                // Without a '|' the whole text is the route and the deadline defaults to "IN
                // PROGRESS"; null input gives an empty route.
                route = raw.Trim();
                deadline = "IN PROGRESS";
            }

            route = route.Replace(" > ", "  ·  ").Replace("[ ", "[ ").Replace(" ]", " ]");
            if (deadline.StartsWith("WINDOW ", StringComparison.Ordinal))
            {
                deadline = deadline.Substring("WINDOW ".Length).Trim() + " LEFT";
            }
        }

        /// <summary>
        /// Frees a HUD texture; this is needed because HideAndDontSave textures are not released
        /// when a scene unloads.
        /// </summary>
        private static void DestroyHudTexture(Texture2D texture)
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }

        /// <summary>
        /// Dispatches an activated node to the handler for its kind without calling CanInteract;
        /// unknown kinds and calls made before _commands exists are ignored.
        /// </summary>
        private void OnNodeActivated(CoolRankInteractionNode node)
        {
            if (node == null || _commands == null) return;
            switch (node.Kind)
            {
                case CoolRankInteractionKind.Choice:
                    HandleChoice(node.InteractionId);
                    break;
                case CoolRankInteractionKind.Evidence:
                    InspectEvidence(node.InteractionId, node.DisplayName);
                    break;
                case CoolRankInteractionKind.Stakeholder:
                    TalkToStakeholderAsync(node.InteractionId, node.DisplayName);
                    break;
                case CoolRankInteractionKind.Discovery:
                    DiscoverIdea(node.InteractionId, node.DisplayName);
                    break;
            }
        }
    }
}
