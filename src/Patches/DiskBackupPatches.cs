/*
 * Harmony patches that make endless-mode safe-room terminals usable for disk backups. When a
 * terminal starts, a prefix fills in a missing computer ID and facility before the game's own
 * Start runs. A postfix then reuses or clones a floppy reader, reactivates it and hides objects
 * covering it; EnsureLevelTerminalsUnlocked repeats that reader work for an already built level.
 * Later hooks keep those readers interactable, swap the terminal's desktop disk for a runtime copy
 * that includes the save app, and tell the leaderboard and safe-zone patches about saves and
 * backup loads. The per-run log set and the runtime disks are shared static state that
 * ResetRunCaches clears.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace EndlessSave.Patches
{
    /// <summary>
    /// The class-level attribute lets Harmony's attribute scan find the method-level patch
    /// attributes below. Every entry point checks the config toggle and CanUseEndlessSave before
    /// touching anything.
    /// </summary>
    [HarmonyPatch]
    public static class DiskBackupPatches
    {
        /// <summary>
        /// Reflection handle to the reader's "hasBeenPressed" field. AccessTools.Field returns null
        /// when the field is missing, and in that case IsFloppyReaderBusy always reports not busy.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FloppyHasBeenPressedField =
            AccessTools.Field(typeof(OS_FloppyReader), "hasBeenPressed");
        /// <summary>
        /// Holds "levelName:computerID" keys (or the terminal's object name when it has no level)
        /// for terminals already dumped to the log. Each terminal is therefore dumped once until
        /// ResetRunCaches clears the set.
        /// </summary>
        private static readonly HashSet<string> LoggedTerminalLayouts = new HashSet<string>();
        /// <summary>
        /// Desktop disks created by Filesystem_Initialize_Prefix are tracked here so
        /// DestroyRuntimeDesktopAssets can destroy them later.
        /// </summary>
        private static readonly List<OS_DiskData> RuntimeDesktopAssets = new List<OS_DiskData>();
        /// <summary>
        /// Lowercase substrings tested with Contains against lowercased object names, so
        /// "SlotCover_01" matches "cover". One match only makes an object a candidate; the distance
        /// and component checks in DisableBlockersNearReader still apply.
        /// </summary>
        private static readonly string[] BlockerNameHints =
        {
            "block", "cover", "lock", "seal", "tape", "plate", "cap", "shutter", "barrier", "nosave",
            "no_save", "disabled", "closed"
        };

        /// <summary>
        /// Clears the diagnostic key set, the console visuals helper's caches and the runtime
        /// desktop disks. After this, terminals log again and get fresh disks on their next
        /// Initialize.
        /// </summary>
        public static void ResetRunCaches()
        {
            LoggedTerminalLayouts.Clear();
            ConsoleVisualsHelper.ResetRunCaches();
            DestroyRuntimeDesktopAssets();
        }

        /// <summary>
        /// There is no longer-lived cache in this class, so a full reset is the same as a run
        /// reset.
        /// </summary>
        public static void ResetAllCaches()
        {
            ResetRunCaches();
        }

        private static void DestroyRuntimeDesktopAssets()
        {
            foreach (OS_DiskData asset in RuntimeDesktopAssets)
            {
                // Unity's overloaded null check also skips disks that were already destroyed
                // elsewhere.
                if (asset != null)
                {
                    UnityEngine.Object.Destroy(asset);
                }
            }

            // Clearing the list afterwards keeps destroyed references from piling up across runs.
            RuntimeDesktopAssets.Clear();
        }

        // ---- Terminal preparation, before OS_Computer_Interface.Start() builds desktopData. ----

        [HarmonyPatch(typeof(OS_Computer_Interface), "Start")]
        [HarmonyPrefix]
        private static void ComputerInterface_Start_Prefix(OS_Computer_Interface __instance)
        {
            if (!EndlessSaveConfig.EnableDiskSavesInEndless.Value || !EndlessHelpers.CanUseEndlessSave()) return;
            if (!IsEligibleEndlessSaveTerminal(__instance)) return;

            // A prefix runs before the game's Start, so a computer ID filled in here is already in
            // place when Start runs.
            if (string.IsNullOrWhiteSpace(__instance.computerID))
            {
                __instance.computerID = EndlessHelpers.GetDeterministicComputerId(__instance);
                Plugin.Log.LogInfo($"Assigned deterministic computerID '{__instance.computerID}' to Endless terminal.");
            }

            // The facility is replaced when its ID is blank or when the asset manager has no
            // facility with that ID. If no fallback facility is found, the ID is left as it was.
            if (string.IsNullOrWhiteSpace(__instance.facilityID) ||
                CL_AssetManager.GetFacilityAsset(__instance.facilityID, "") == null)
            {
                Facility facility = AssetLookupHelper.FindFallbackFacility();
                if (facility != null) __instance.facilityID = facility.id;
            }
        }

        [HarmonyPatch(typeof(OS_Computer_Interface), "Start")]
        [HarmonyPostfix]
        private static void ComputerInterface_Start_Postfix(OS_Computer_Interface __instance)
        {
            if (!EndlessSaveConfig.EnableDiskSavesInEndless.Value || !EndlessHelpers.CanUseEndlessSave()) return;
            if (!IsEligibleEndlessSaveTerminal(__instance)) return;

            // The postfix runs after the original Start has finished, so the reader search sees
            // the terminal in its fully started state.
            EnsureFloppyReaderUnlocked(__instance);
        }

        /// <summary>
        /// The single eligibility rule shared by the start hooks, the reader hooks and the desktop
        /// injection.
        /// </summary>
        private static bool IsEligibleEndlessSaveTerminal(OS_Computer_Interface comp)
        {
            if (comp == null) return false;

            // Endless upgrade-room computers are always valid.
            if (EndlessHelpers.IsUpgradeConsole(comp)) return true;

            // Otherwise only terminals inside a safe-area level are eligible.
            M_Level level = comp.GetComponentInParent<M_Level>();
            // A terminal with no M_Level ancestor, or whose level is not a safe area, is rejected.
            return level != null && level.safeArea;
        }

        /// <summary>
        /// Unlocks the floppy readers of every eligible terminal in an already built level.
        /// </summary>
        public static void EnsureLevelTerminalsUnlocked(M_Level level)
        {
            if (level == null || !EndlessSaveConfig.EnableDiskSavesInEndless.Value || !EndlessHelpers.CanUseEndlessSave()) return;

            // Passing true includes inactive children, so terminals under disabled objects are
            // still unlocked.
            OS_Computer_Interface[] computers = level.GetComponentsInChildren<OS_Computer_Interface>(true);
            foreach (OS_Computer_Interface comp in computers)
            {
                if (comp == null || !IsEligibleEndlessSaveTerminal(comp)) continue;
                EnsureFloppyReaderUnlocked(comp);
            }
        }

        /// <summary>
        /// Ensures the terminal has an ID, works out the search roots and logs diagnostics once per
        /// terminal. It then reuses an existing reader, or clones one when none is found, and
        /// clears blockers around whichever reader it ends up with.
        /// </summary>
        private static void EnsureFloppyReaderUnlocked(OS_Computer_Interface comp)
        {
            if (comp == null) return;

            if (string.IsNullOrWhiteSpace(comp.computerID))
            {
                comp.computerID = EndlessHelpers.GetDeterministicComputerId(comp);
            }

            M_Level level = comp.GetComponentInParent<M_Level>();
            // The computer root is the upgrade-console root when there is one. Otherwise it is the
            // terminal's parent, or the terminal itself when the terminal sits at the scene root.
            Transform computerRoot = EndlessHelpers.FindUpgradeConsoleRoot(comp) ??
                                     (comp.transform.parent != null ? comp.transform.parent : comp.transform);
            // Without a level, the level-wide searches fall back to the computer root, so they
            // stay local to this terminal.
            Transform levelRoot = level != null ? level.transform : computerRoot;

            // Diagnostic dump the first time we see each unique terminal in this run.
            string diagKey = (level != null ? level.levelName : comp.name) + ":" + comp.computerID;
            // HashSet.Add returns false for a key already present, so a terminal seen a second
            // time in the same run skips the dump.
            if (LoggedTerminalLayouts.Add(diagKey))
            {
                LogTerminalDiagnostics(comp, computerRoot, levelRoot);
            }

            // Apply Campaign-derived station colours to custom terminal models before reuse decisions.
            ConsoleVisualsHelper.TryApplyCampaignConsoleVisuals(computerRoot);

            // The level-wide search runs before cloning so an existing reader is always preferred
            // over a copy.
            OS_FloppyReader reader = FindNearestFloppyReader(comp, computerRoot, levelRoot);
            if (reader != null)
            {
                ActivateFloppyReaderHierarchy(reader, comp, levelRoot);
                DisableBlockersNearReader(reader, computerRoot, levelRoot);
                // The early return keeps a terminal that already has a reader from also getting a
                // clone.
                return;
            }

            // Cloning only happens when no reader was found. If no template exists, only a warning
            // is logged and no blockers are touched.
            OS_FloppyReader clone = TryCloneCampaignFloppyReader(comp);
            if (clone != null)
            {
                DisableBlockersNearReader(clone, computerRoot, levelRoot);
            }
        }

        // Prefers a reader linked to this terminal, then the nearest unlinked reader within 4m,
        // then any reader under the computer root.
        private static OS_FloppyReader FindNearestFloppyReader(OS_Computer_Interface comp, Transform computerRoot, Transform levelRoot)
        {
            // The search covers the whole level, including inactive readers, because locked
            // readers are often deactivated.
            OS_FloppyReader[] allReaders = levelRoot.GetComponentsInChildren<OS_FloppyReader>(true);
            OS_FloppyReader best = null;
            float bestDist = float.MaxValue;

            foreach (OS_FloppyReader reader in allReaders)
            {
                if (reader == null) continue;

                // The first reader already linked to this terminal wins at once, even if an
                // unlinked reader is closer.
                if (reader.computerInterface == comp)
                {
                    return reader;
                }

                // Readers linked to a different terminal are never chosen by distance.
                if (reader.computerInterface == null)
                {
                    float dist = Vector3.Distance(reader.transform.position, comp.transform.position);
                    // The test is strict: unlinked readers at 3.2m and 1.5m yield the 1.5m one,
                    // and a reader at exactly 4m is ignored.
                    if (dist < 4f && dist < bestDist)
                    {
                        bestDist = dist;
                        best = reader;
                    }
                }
            }

            // This fallback applies only when the computer root differs from the level root;
            // otherwise the level search already covered it. It takes the first reader in
            // hierarchy order, whatever its link or distance.
            if (best == null && computerRoot != levelRoot)
            {
                OS_FloppyReader[] localReaders = computerRoot.GetComponentsInChildren<OS_FloppyReader>(true);
                if (localReaders.Length > 0) best = localReaders[0];
            }

            return best;
        }

        /// <summary>
        /// Walks from the reader up to, but not including, stopAt and activates every inactive
        /// object on the way, so the reader becomes active in the hierarchy. stopAt and its
        /// ancestors are left untouched.
        /// </summary>
        private static void ActivateFloppyReaderHierarchy(OS_FloppyReader reader, OS_Computer_Interface comp, Transform stopAt)
        {
            bool changed = false;
            for (Transform t = reader.transform; t != null && t != stopAt; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    t.gameObject.SetActive(true);
                    changed = true;
                    Plugin.Log.LogInfo($"Reactivated inactive GameObject '{t.name}' along OS_FloppyReader hierarchy.");
                }
            }

            if (!reader.enabled)
            {
                reader.enabled = true;
                changed = true;
            }

            if (!reader.active)
            {
                reader.active = true;
                changed = true;
            }

            // An existing link is never overwritten; only an empty one is filled with this
            // terminal.
            if (reader.computerInterface == null)
            {
                reader.computerInterface = comp;
                changed = true;
            }

            // Disabled colliders, including those on inactive children, are switched back on so
            // the reader can be hit by interaction.
            foreach (Collider col in reader.GetComponentsInChildren<Collider>(true))
            {
                if (col != null && !col.enabled)
                {
                    col.enabled = true;
                    changed = true;
                }
            }

            // The changed flag only controls logging, so an already working reader produces no
            // message.
            if (changed)
            {
                Plugin.Log.LogInfo($"Unlocked OS_FloppyReader '{reader.name}' for terminal '{comp.computerID}'.");
            }
        }

        /// <summary>
        /// Two passes under the computer root. The first hides tagged interaction blockers within
        /// 0.8m of the reader. The second hides objects whose names match the blocker hints, either
        /// anywhere under the root or only when close to the reader.
        /// </summary>
        private static void DisableBlockersNearReader(OS_FloppyReader reader, Transform computerRoot, Transform levelRoot)
        {
            if (reader == null) return;

            Vector3 readerPos = reader.transform.position;
            Transform searchRoot = computerRoot != null ? computerRoot : levelRoot;

            // 1. ObjectTagger "InteractBlocker" instances near the reader.
            foreach (ObjectTagger tagger in searchRoot.GetComponentsInChildren<ObjectTagger>(true))
            {
                if (tagger == null) continue;
                // The reader itself, its children and objects that are already inactive are never
                // candidates.
                if (tagger.gameObject == reader.gameObject) continue;
                if (tagger.transform.IsChildOf(reader.transform)) continue;
                if (!tagger.gameObject.activeSelf) continue;

                if (tagger.HasTag("InteractBlocker"))
                {
                    float dist = Vector3.Distance(tagger.transform.position, readerPos);
                    // The radius is strict, so a blocker at 0.79m is hidden and one at 0.8m is
                    // kept.
                    if (dist < 0.8f)
                    {
                        tagger.gameObject.SetActive(false);
                        Plugin.Log.LogInfo($"Disabled InteractBlocker '{tagger.name}' (dist={dist:F2}m) near floppy reader.");
                    }
                }
            }

            // 2. Name-hinted non-interactive blockers close to the reader mount.
            foreach (Transform t in searchRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t == searchRoot || t == reader.transform) continue;
                // Ancestors are skipped too, because deactivating a parent would hide the reader
                // along with it.
                if (t.IsChildOf(reader.transform) || reader.transform.IsChildOf(t)) continue;
                if (!t.gameObject.activeSelf) continue;

                string lower = t.name.ToLowerInvariant();
                bool hinted = false;
                foreach (string hint in BlockerNameHints)
                {
                    if (lower.Contains(hint))
                    {
                        hinted = true;
                        break;
                    }
                }

                if (!hinted) continue;
                // Objects carrying the terminal, the OS manager or a reader are kept even when
                // their names match a hint.
                if (t.GetComponent<OS_Computer_Interface>() != null) continue;
                if (t.GetComponent<OS_Manager>() != null) continue;
                if (t.GetComponent<CL_ToggleButton>() != null) continue; // never disable the station light button
                if (t.GetComponent<OS_FloppyReader>() != null) continue;

                // Looks for a collider on the object or any child, including disabled ones.
                Collider col = t.GetComponentInChildren<Collider>(true);
                float dist2 = Vector3.Distance(t.position, readerPos);
                // A hinted name that also mentions floppy, disk, save, slot or drive is hidden at
                // any distance under the root. Other hinted objects need a collider and must be
                // within 0.65m. "LockPlate" with a collider at 0.5m is hidden, at 0.7m it is kept,
                // and "SaveSlotCover" at 2m is hidden.
                bool nearFloppy = lower.Contains("floppy") || lower.Contains("disk") ||
                                  lower.Contains("save") || lower.Contains("slot") || lower.Contains("drive");

                if (nearFloppy || (dist2 < 0.65f && col != null))
                {
                    t.gameObject.SetActive(false);
                    Plugin.Log.LogInfo($"Disabled floppy slot blocker '{t.name}' (dist={dist2:F2}m).");
                }
            }
        }

        /// <summary>
        /// Copies the template reader's object onto this terminal and applies the template's stored
        /// local pose. Returns null when no template is available.
        /// </summary>
        private static OS_FloppyReader TryCloneCampaignFloppyReader(OS_Computer_Interface targetComp)
        {
            OS_FloppyReader template;
            Vector3 localPos;
            Quaternion localRot;
            Vector3 localScale;

            if (!AssetLookupHelper.TryGetCampaignFloppyReaderTemplate(out template, out localPos, out localRot, out localScale))
            {
                Plugin.Log.LogWarning($"No OS_FloppyReader found on terminal '{targetComp.computerID}' and no Campaign template located.");
                return null;
            }

            // The clone is parented directly to the terminal's transform, so the local pose is
            // measured from the terminal rather than from its parent.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, targetComp.transform);
            go.name = "EndlessSave_FloppyReader";
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = localScale;
            go.SetActive(true);

            OS_FloppyReader clonedReader = go.GetComponent<OS_FloppyReader>();
            if (clonedReader != null)
            {
                // The clone is linked, activated and has every collider enabled in one go, since
                // the template may carry a locked state.
                clonedReader.computerInterface = targetComp;
                clonedReader.active = true;
                clonedReader.enabled = true;
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                {
                    if (col != null) col.enabled = true;
                }
                Plugin.Log.LogInfo($"Cloned Campaign OS_FloppyReader onto terminal '{targetComp.computerID}' at localPos={localPos}.");
            }

            return clonedReader;
        }

        /// <summary>
        /// Builds a single debug line listing every reader in the level with its activity,
        /// collider, link and tag state, followed by the computer root's children.
        /// </summary>
        private static void LogTerminalDiagnostics(OS_Computer_Interface comp, Transform computerRoot, Transform levelRoot)
        {
            OS_FloppyReader[] allReaders = levelRoot.GetComponentsInChildren<OS_FloppyReader>(true);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($"Terminal diag [{comp.computerID}]: comp='{comp.name}', parent='{computerRoot.name}', readersInLevel={allReaders.Length}");

            foreach (OS_FloppyReader r in allReaders)
            {
                ObjectTagger tagger = r.GetComponent<ObjectTagger>();
                Collider col = r.GetComponentInChildren<Collider>(true);
                bool linked = r.computerInterface == comp;
                sb.Append($" | Reader('{r.name}', activeSelf={r.gameObject.activeSelf}, activeInHierarchy={r.gameObject.activeInHierarchy}, " +
                          $"active={r.active}, colEnabled={(col != null ? col.enabled.ToString() : "none")}, linked={linked}, " +
                          $"tags={(tagger != null ? string.Join(",", tagger.tags) : "none")})");
            }

            sb.Append(" | Children: [");
            int i = 0;
            // Iterating a Transform visits only its direct children, not deeper descendants.
            foreach (Transform t in computerRoot)
            {
                // i++ > 0 places a separator before every entry except the first.
                if (i++ > 0) sb.Append(", ");
                sb.Append($"{t.name}(act={t.gameObject.activeSelf})");
            }
            sb.Append("]");
            Plugin.Log.LogDebug(sb.ToString());
        }

        // ---- Hard safety net: any reader mounted on an eligible Endless terminal stays live. ----

        private static bool IsFloppyReaderBusy(OS_FloppyReader reader)
        {
            // A reader counts as busy only when the field exists and holds true.
            if (reader == null || FloppyHasBeenPressedField == null) return false;
            return FloppyHasBeenPressedField.GetValue(reader) is bool b && b;
        }

        [HarmonyPatch(typeof(OS_FloppyReader), "SetInteractable")]
        [HarmonyPrefix]
        private static void FloppyReader_SetInteractable_Prefix(OS_FloppyReader __instance, ref bool b)
        {
            // Only calls that would turn interaction off are intercepted; calls that enable
            // interaction pass through unchanged.
            if (b || __instance == null) return;
            if (!EndlessSaveConfig.EnableDiskSavesInEndless.Value || !EndlessHelpers.CanUseEndlessSave()) return;
            if (!IsEligibleEndlessSaveTerminal(__instance.computerInterface)) return;
            if (IsFloppyReaderBusy(__instance)) return;
            // Rewriting the ref argument makes the original method receive true, so an eligible
            // reader that is not busy stays interactable.
            b = true;
        }

        [HarmonyPatch(typeof(OS_FloppyReader), "CanInteract")]
        [HarmonyPrefix]
        private static void FloppyReader_CanInteract_Prefix(OS_FloppyReader __instance)
        {
            // The prefix sets active before the original CanInteract runs, so the original sees an
            // active reader. Busy readers are left as they are.
            if (__instance == null || __instance.active) return;
            if (!EndlessSaveConfig.EnableDiskSavesInEndless.Value || !EndlessHelpers.CanUseEndlessSave()) return;
            if (!IsEligibleEndlessSaveTerminal(__instance.computerInterface)) return;
            if (IsFloppyReaderBusy(__instance)) return;
            __instance.active = true;
        }

        // ---- Inject the Save App into every eligible Endless disk without leaking into Campaign/Lab. ----

        [HarmonyPatch(typeof(OS_Filesystem), "Initialize")]
        [HarmonyPrefix]
        private static void Filesystem_Initialize_Prefix(OS_Manager o)
        {
            if (!EndlessSaveConfig.EnableDiskSavesInEndless.Value || !EndlessHelpers.CanUseEndlessSave()) return;
            // The terminal must have a world interface and a desktop disk to copy from.
            if (o == null || o.worldInterface == null || o.worldInterface.desktopData == null) return;
            if (!IsEligibleEndlessSaveTerminal(o.worldInterface)) return;

            List<OS_Filesystem.FileInfo> files = o.worldInterface.desktopData.GetFiles();
            // A desktop that already lists the save app is left alone. Because the runtime disk
            // includes the app, a second Initialize does not inject it again.
            if (files == null || AssetLookupHelper.ContainsSaveApp(files)) return;

            OS_Filesystem.FileInfo saveApp = AssetLookupHelper.FindSaveAppTemplate();
            if (saveApp == null) return;

            // A new disk is built instead of editing the original asset. Name, ID, desktop flag
            // and background are carried over, while the type is forced to COMPUTER and random
            // selection is switched off.
            OS_DiskData runtimeDisk = ScriptableObject.CreateInstance<OS_DiskData>();
            runtimeDisk.name = o.worldInterface.desktopData.name + "_EndlessSave";
            runtimeDisk.diskName = o.worldInterface.desktopData.diskName;
            runtimeDisk.id = o.worldInterface.desktopData.id;
            runtimeDisk.type = OS_DiskData.DiskDataType.COMPUTER;
            runtimeDisk.useRandomSelector = false;
            runtimeDisk.isComputerDesktop = o.worldInterface.desktopData.isComputerDesktop;
            runtimeDisk.desktopBackground = o.worldInterface.desktopData.desktopBackground;
            runtimeDisk.files = new List<OS_Filesystem.FileInfo>();

            // Copy the existing desktop files; the injected icon is placed so it does not overlap them.
            foreach (OS_Filesystem.FileInfo existing in files)
            {
                if (existing == null) continue;
                // Each existing file is added through GetCopy, and null entries are dropped.
                runtimeDisk.files.Add(existing.GetCopy());
            }

            OS_Filesystem.FileInfo injected = saveApp.GetCopy();
            injected.position = FindNonOverlappingDesktopPosition(runtimeDisk.files, injected.position);
            // The override flag makes the chosen position count instead of the data asset's own
            // position. It is the same flag FindNonOverlappingDesktopPosition reads for existing
            // icons.
            injected.overrideDataAssetPosition = true;
            runtimeDisk.files.Add(injected);

            RuntimeDesktopAssets.Add(runtimeDisk);
            // The desktop is swapped before the original Initialize runs, so the filesystem is
            // built from the runtime disk.
            o.worldInterface.desktopData = runtimeDisk;
            Plugin.Log.LogInfo($"Injected Biological Backup ('{injected.GetName()}') into terminal '{o.worldInterface.computerID}'.");
        }

        // Skip the Iron Knuckle check in Endless when saving there is allowed by config.
        [HarmonyPatch(typeof(App_SavePage), "CheckIronKnuckle")]
        [HarmonyPrefix]
        private static bool App_SavePage_CheckIronKnuckle_Prefix()
        {
            // A Harmony prefix that returns false skips the original method. The check is skipped
            // only when both config toggles are on and the current mode is Endless.
            if (EndlessSaveConfig.AllowInIronKnuckle.Value && EndlessSaveConfig.EnableDiskSavesInEndless.Value && EndlessHelpers.IsCurrentEndlessMode())
            {
                return false;
            }
            return true;
        }

        // When no facility is found in Endless, fall back to a default one.
        [HarmonyPatch(typeof(App_SavePage), "GetFacility")]
        [HarmonyPostfix]
        private static void App_SavePage_GetFacility_Postfix(ref Facility __result)
        {
            // Only a null result in Endless mode is replaced; in other modes a null result is
            // kept.
            if (__result != null || !EndlessHelpers.IsCurrentEndlessMode()) return;
            __result = AssetLookupHelper.FindFallbackFacility();
        }

        [HarmonyPatch(typeof(App_SavePage), "AddSave")]
        [HarmonyPostfix]
        private static void App_SavePage_AddSave_Postfix()
        {
            if (EndlessSaveConfig.EnableDiskSavesInEndless.Value && EndlessHelpers.CanUseEndlessSave())
            {
                // Each new disk save marks the run as having used a modded save and refreshes the
                // current room's safe state.
                LeaderboardPatches.MarkRunUsedModdedSave();
                SafeZonePatches.RefreshCurrentRoomSafeState();
                Plugin.Log.LogInfo($"Registered disk save. Total disk lives: {CL_SaveManager.GetNumberOfDiskLives()}.");
            }
        }

        [HarmonyPatch(typeof(App_SavePage), "MigrateFromSaveState")]
        [HarmonyPostfix]
        private static void App_SavePage_Migrate_Postfix()
        {
            if (EndlessSaveConfig.EnableDiskSavesInEndless.Value && EndlessHelpers.CanUseEndlessSave())
            {
                // Migrating a save state also marks the run, while recycling in the next hook only
                // refreshes the safe state.
                LeaderboardPatches.MarkRunUsedModdedSave();
                SafeZonePatches.RefreshCurrentRoomSafeState();
            }
        }

        [HarmonyPatch(typeof(App_SavePage), "RecycleSaveState")]
        [HarmonyPostfix]
        private static void App_SavePage_Recycle_Postfix()
        {
            if (EndlessSaveConfig.EnableDiskSavesInEndless.Value && EndlessHelpers.CanUseEndlessSave())
            {
                SafeZonePatches.RefreshCurrentRoomSafeState();
            }
        }

        [HarmonyPatch(typeof(CL_SaveManager), "LoadSave")]
        [HarmonyPrefix]
        private static void SaveManager_LoadSave_Prefix(CL_SaveManager.SaveState save, CL_SaveManager.SessionSave sessionSave)
        {
            // Only Backup saves loaded during Endless mode are handled here; every other save type
            // passes through.
            if (save == null || !EndlessHelpers.IsCurrentEndlessMode()) return;

            // The log labels the load as SessionLoad when a session save is supplied and as
            // DeathRevive otherwise.
            if (save.type == CL_SaveManager.SaveState.SaveType.Backup)
            {
                // Reset the safe-zone state without arming it and flag the freshly loaded session.
                SafeZonePatches.ResetState(clearLoadedFlag: false);
                SafeZonePatches.JustLoadedSession = true;

                LeaderboardPatches.MarkRunUsedModdedSave();
                Plugin.Log.LogInfo(
                    $"Loading disk save '{save.id}' (livesBeforeUse={save.amount}, " +
                    $"source={(sessionSave != null ? "SessionLoad" : "DeathRevive")}).");
            }
        }

        /// <summary>
        /// Tries up to 12 positions and returns the first one at least 35 units from every existing
        /// icon. A zero preferred position starts at (-120,-60). Each overlap moves the icon down
        /// 50, and once y drops below -180 it wraps to a new column 70 to the right at y=-30. From
        /// the default, the tries are (-120,-60), (-120,-110), (-120,-160), then (-50,-30). If all
        /// 12 overlap, the last shifted position is returned without a further check.
        /// </summary>
        private static Vector2 FindNonOverlappingDesktopPosition(List<OS_Filesystem.FileInfo> existingFiles, Vector2 preferred)
        {
            Vector2 pos = preferred;
            if (pos == Vector2.zero) pos = new Vector2(-120f, -60f);

            for (int attempt = 0; attempt < 12; attempt++)
            {
                bool overlaps = false;
                foreach (OS_Filesystem.FileInfo existing in existingFiles)
                {
                    if (existing == null) continue;
                    // An existing icon's position comes from its data asset, unless that icon
                    // overrides it or the asset or its file info is missing.
                    Vector2 existingPos = !existing.overrideDataAssetPosition && existing.fileDataAsset != null && existing.fileDataAsset.fileInfo != null
                        ? existing.fileDataAsset.fileInfo.position
                        : existing.position;

                    if (Vector2.Distance(pos, existingPos) < 35f)
                    {
                        overlaps = true;
                        break;
                    }
                }

                if (!overlaps) return pos;

                pos.y -= 50f;
                if (pos.y < -180f)
                {
                    pos.y = -30f;
                    pos.x += 70f;
                }
            }

            return pos;
        }
    }
}
