/*
 * Adds Continue and New Run buttons to the Endless panel of the gamemode screen and chooses which
 * button gets initial focus. Both patches hook RefreshCurrentGamemode. The prefix clones the
 * panel's play button once, registers the clones in the panel's hasSaveObjects list and puts the
 * original in noSaveObjects. The postfix runs after the refresh and either forces the no-save
 * layout for competitive or disallowed Iron Knuckle modes, or points firstSelect at Continue when
 * a session file exists. The injected buttons are found again by their fixed GameObject names,
 * which keeps repeated refreshes from cloning them twice.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EndlessSave.Patches
{
    // ─── Gamemode selection menu ─────────────────────────────────────────
    //
    // Continue & New Run buttons:
    //   The UI prefab has a single Play button bound to LoadGamemodeSave.
    //   We add two extra buttons (cloning the play button) so the player
    //   can pick Continue (existing .session) vs New Run.

    [HarmonyPatch]
    public static class GamemodeMenuPatches
    {
        /// <summary>
        /// These are read by reflection on every refresh. If a field cannot be resolved, the
        /// null-conditional reads yield null and both patches return without touching the panel.
        /// </summary>
        private static readonly FieldInfo BaseGamemodeField = AccessTools.Field(typeof(UI_GamemodeScreen), "baseGamemode");
        private static readonly FieldInfo CurrentPanelField = AccessTools.Field(typeof(UI_GamemodeScreen), "currentPanel");
        /// <summary>
        /// These names are the only link between injection and later lookups: EnsureSaveUIOnPanel
        /// checks for the Continue name to avoid cloning again, and UpdateFirstSelect searches for
        /// it to move focus.
        /// </summary>
        private const string ContinueButtonName = "EndlessSave_ContinueButton";
        private const string NewRunButtonName = "EndlessSave_NewRunButton";

        // Inject the save UI into the gamemode panel before the screen refreshes.
        [HarmonyPatch(typeof(UI_GamemodeScreen), "RefreshCurrentGamemode")]
        [HarmonyPrefix]
        private static void RefreshCurrentGamemode_Prefix(UI_GamemodeScreen __instance)
        {
            M_Gamemode bg = BaseGamemodeField?.GetValue(__instance) as M_Gamemode;
            UI_GamemodeScreen_Panel panel = CurrentPanelField?.GetValue(__instance) as UI_GamemodeScreen_Panel;
            // Non-Endless gamemodes, and screens with no current panel, are left entirely to the
            // game's own refresh.
            if (panel == null || !EndlessHelpers.IsEndlessMode(bg)) return;

            // Because this runs before the original refresh, the clones are already in the panel's
            // save-state lists when the refresh runs.
            EnsureSaveUIOnPanel(panel);
        }

        [HarmonyPatch(typeof(UI_GamemodeScreen), "RefreshCurrentGamemode")]
        [HarmonyPostfix]
        private static void RefreshCurrentGamemode_Postfix(UI_GamemodeScreen __instance)
        {
            M_Gamemode bg = BaseGamemodeField?.GetValue(__instance) as M_Gamemode;
            UI_GamemodeScreen_Panel panel = CurrentPanelField?.GetValue(__instance) as UI_GamemodeScreen_Panel;
            if (panel == null || !EndlessHelpers.IsEndlessMode(bg)) return;

            // Both flags come from the base gamemode. Iron Knuckle only counts when the config
            // option does not allow saving there.
            bool competitive = bg.IsCompetitive();
            bool ironKnuckle = !EndlessSaveConfig.AllowInIronKnuckle.Value && bg.IsIronKnuckle();
            if (ironKnuckle || competitive)
            {
                // Hides Continue and New Run, shows the original play button and moves focus back
                // to it, so no save path is offered in these modes.
                SetActiveList(panel.hasSaveObjects, false);
                SetActiveList(panel.noSaveObjects, true);
                UpdateFirstSelect(panel, useContinue: false);
                return;
            }

            // Determine Continue availability via the SessionSave file.
            bool hardmode = bg.IsHardMode();
            // Only the presence of the session file for this gamemode name and difficulty decides
            // focus. With no file, UpdateFirstSelect focuses the plain play button instead.
            bool hasSession = CL_SaveManager.SessionFileExists(bg.gamemodeName, hardmode);
            UpdateFirstSelect(panel, useContinue: hasSession);

            // Refresh the Continue button display text with the session's area.
            if (hasSession && panel.continueButtonText != null)
            {
                string area = CL_SaveManager.GetSessionArea(bg.gamemodeName, hardmode);
                // A blank area or the literal text "Null" falls back to a generic label, so the
                // button reads "Continue: Saved Run" rather than ending in an empty suffix.
                if (string.IsNullOrWhiteSpace(area) || area == "Null") area = "Saved Run";
                panel.continueButtonText.text = "Continue: " + area;
            }
        }

        // ── UI helpers ──────────────────────────────────────────────────────

        private static void EnsureSaveUIOnPanel(UI_GamemodeScreen_Panel panel)
        {
            // The lists are created on demand so the Contains and Add calls further down never see
            // null.
            if (panel.hasSaveObjects == null) panel.hasSaveObjects = new List<GameObject>();
            if (panel.noSaveObjects == null) panel.noSaveObjects = new List<GameObject>();

            // Two guards make injection idempotent: a panel that already has a Continue label and
            // save objects, or that already holds a child with the Continue name, is left as it
            // is.
            if (panel.continueButtonText != null && panel.hasSaveObjects.Count > 0)
                return;

            if (FindChildRecursive(panel.transform, ContinueButtonName) != null)
                return;

            // Find an existing play-like button on this panel: the
            // `playText` transform belongs to the play button's TMP child,
            // so its parent should be the actual Button GameObject.
            Button playLike = null;
            // The play button is located by searching upward from its label first, then by using
            // the panel's firstSelect if that is a Button. Without either, the panel gets no save
            // UI and a warning is logged.
            if (panel.playText != null)
                playLike = panel.playText.GetComponentInParent<Button>();
            if (playLike == null && panel.firstSelect is Button panelFirstSelectBtn)
                playLike = panelFirstSelectBtn;
            if (playLike == null)
            {
                Plugin.Log.LogWarning($"Could not find Play button on panel '{panel.id}' to inject Continue UI.");
                return;
            }

            Transform parent = playLike.transform.parent;
            // This decides further down whether the button positions must be set by hand.
            bool hasLayoutGroup = parent != null && parent.GetComponent<LayoutGroup>() != null;

            // Instantiate with a parent appends the clone as the last child, so it has to be moved
            // next to the original.
            GameObject newPlayGo = UnityEngine.Object.Instantiate(playLike.gameObject, parent);
            newPlayGo.name = ContinueButtonName;
            // Place the Continue button directly where the play button is so
            // that layout groups reflow naturally.
            newPlayGo.transform.SetSiblingIndex(playLike.transform.GetSiblingIndex());

            Button newPlayBtn = newPlayGo.GetComponent<Button>();
            // A clone copies the play button's serialized click handlers, so a fresh event
            // replaces them before LoadGamemodeSave is added. Without this step, a click on
            // Continue would also run the play button's action.
            newPlayBtn.onClick = new Button.ButtonClickedEvent();
            newPlayBtn.onClick.AddListener(panel.LoadGamemodeSave);

            TMP_Text newText = newPlayGo.GetComponentInChildren<TMP_Text>(true);
            if (newText != null)
            {
                newText.text = "Continue";
                // Storing the label here is what the first early return checks, and what the
                // postfix rewrites with the session's area.
                panel.continueButtonText = newText;
            }

            // Second button for New Run, placed right after the continue button.
            GameObject newRunGo = UnityEngine.Object.Instantiate(playLike.gameObject, parent);
            newRunGo.name = NewRunButtonName;
            // Example: with the play button at index 2, Continue takes index 2 and pushes play to
            // 3. New Run is then inserted at 3, leaving Continue, New Run and play at 2, 3 and 4.
            newRunGo.transform.SetSiblingIndex(newPlayGo.transform.GetSiblingIndex() + 1);

            Button newRunBtn = newRunGo.GetComponent<Button>();
            newRunBtn.onClick = new Button.ButtonClickedEvent();
            // New Run goes through StartNewGameCheck rather than starting a run directly.
            newRunBtn.onClick.AddListener(panel.StartNewGameCheck);

            TMP_Text newRunText = newRunGo.GetComponentInChildren<TMP_Text>(true);
            if (newRunText != null) newRunText.text = "New Run";

            if (!hasLayoutGroup)
            {
                // Keep both buttons readable and avoid overlap when no layout
                // group is present to lay out the hierarchy.
                RectTransform playRt = playLike.GetComponent<RectTransform>();
                RectTransform contRt = newPlayGo.GetComponent<RectTransform>();
                RectTransform newRt = newRunGo.GetComponent<RectTransform>();
                if (playRt != null && contRt != null && newRt != null)
                {
                    // Rows are spaced by the play button's height plus 8, never less than 36. A
                    // 40-unit button gives 48; a 20-unit button gives 36.
                    float spacing = Mathf.Max(36f, playRt.rect.height + 8f);
                    // Continue takes the play button's own spot, which it can share because the
                    // two sit in opposite lists. New Run goes one row below.
                    contRt.anchoredPosition = playRt.anchoredPosition;
                    newRt.anchoredPosition = playRt.anchoredPosition + new Vector2(0f, -spacing);
                }
            }

            // The Contains checks keep the lists free of duplicates if this path runs again.
            if (!panel.noSaveObjects.Contains(playLike.gameObject))
                panel.noSaveObjects.Add(playLike.gameObject);
            if (!panel.hasSaveObjects.Contains(newPlayGo))
                panel.hasSaveObjects.Add(newPlayGo);
            if (!panel.hasSaveObjects.Contains(newRunGo))
                panel.hasSaveObjects.Add(newRunGo);

            // The clones start hidden rather than inheriting the play button's active state.
            newPlayGo.SetActive(false);
            newRunGo.SetActive(false);
            Plugin.Log.LogInfo($"Injected Continue / New Run buttons on panel '{panel.id}'.");
        }

        /// <summary>
        /// Sets the control that receives initial focus. When Continue is requested but its button
        /// cannot be found, firstSelect is left unchanged instead of falling back to play.
        /// </summary>
        private static void UpdateFirstSelect(UI_GamemodeScreen_Panel panel, bool useContinue)
        {
            if (panel == null) return;

            if (useContinue)
            {
                // Find the injected continue button and make it the first-select target.
                Transform cont = FindChildRecursive(panel.transform, ContinueButtonName);
                Button contBtn = cont != null ? cont.GetComponent<Button>() : null;
                if (contBtn != null)
                {
                    panel.firstSelect = contBtn;
                    return;
                }
            }
            else if (panel.playText != null)
            {
                // This uses the same parent lookup as injection. It always resolves to the
                // original play button, because the clones' labels are never assigned to playText.
                Button playBtn = panel.playText.GetComponentInParent<Button>();
                if (playBtn != null) panel.firstSelect = playBtn;
            }
        }

        /// <summary>
        /// Null lists and destroyed entries are skipped.
        /// </summary>
        private static void SetActiveList(List<GameObject> objects, bool active)
        {
            if (objects == null) return;
            foreach (var go in objects)
            {
                if (go != null) go.SetActive(active);
            }
        }

        /// <summary>
        /// Depth-first search in child order that returns the first match. The root itself is never
        /// compared.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string name)
        {
            if (root == null) return null;
            foreach (Transform child in root)
            {
                if (child.name == name) return child;
                Transform found = FindChildRecursive(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
