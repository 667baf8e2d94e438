/*
 * Keeps the game's safe-zone flag in line with the Endless level the player is in, and auto-saves
 * the session on arrival at a break room or safe area. The LoadUnload postfix tracks the last
 * evaluated level by reference and calls EvaluateSafeState only when it changes. EvaluateSafeState
 * syncs the flag, unlocks terminals in break rooms and saves. JustLoadedSession, set by the
 * LoadSession prefix, makes the first new level after a load consume the flag instead of saving.
 * Run resets clear the tracked level.
 */
using HarmonyLib;

namespace EndlessSave.Patches
{
    // ─── Safe zone / break room auto-save ─────────────────────────────────
    //
    // In Endless, the safe-zone flag follows the current level: break rooms
    // and safe areas are safe (or everywhere when save-anywhere is allowed).
    //
    // Break-room auto-save:
    //   * Trigger: WorldLoader.LoadUnload arriving at a new break room /
    //     safe area level.
    //   * Calls CL_SaveManager.instance.SaveSession().
    //
    // Suppress re-save right after load: the first level arrival after a
    // session load skips the auto-save. The flag clears after that entry.
    [HarmonyPatch]
    public static class SafeZonePatches
    {
        /// <summary>
        /// Compared by reference, so a new LevelInfo object counts as a new entry.
        /// </summary>
        private static WorldLoader.LevelInfo _lastEvaluatedLevel;
        internal static bool JustLoadedSession;

        public static void ResetState(bool clearLoadedFlag = false)
        {
            _lastEvaluatedLevel = null;
            // Only a fresh gamemode clears the post-load flag. World initialization keeps it, so
            // the load that set it can still suppress the first save.
            if (clearLoadedFlag) JustLoadedSession = false;
        }

        public static void RefreshCurrentRoomSafeState()
        {
            if (!EndlessHelpers.CanUseEndlessSave()) return;
            bool safe = EndlessHelpers.ShouldCurrentLocationBeSafe();
            // SetSafe is called only when the value differs from the current one.
            if (CL_GameManager.IsSafe() != safe) CL_GameManager.SetSafe(safe);
        }

        [HarmonyPatch(typeof(M_Gamemode), "StartFreshGamemode")]
        [HarmonyPrefix]
        private static void Gamemode_StartFreshGamemode_Prefix()
        {
            // A fresh run discards both the tracked level and any pending post-load suppression.
            ResetState(clearLoadedFlag: true);
        }

        [HarmonyPatch(typeof(WorldLoader), "Initialize")]
        [HarmonyPrefix]
        private static void WorldLoader_Initialize_Prefix()
        {
            // The seed restore in LoadSession expects a later Initialize. This reset therefore
            // keeps JustLoadedSession and forgets only the tracked level, so the next LoadUnload
            // treats the current room as a new entry.
            ResetState();
            DiskBackupPatches.ResetRunCaches();
        }

        // ── Room load hooks ──────────────────────────────────────────────

        [HarmonyPatch(typeof(WorldLoader), "LoadUnload")]
        [HarmonyPostfix]
        private static void WorldLoader_LoadUnload_Postfix(WorldLoader __instance)
        {
            // Nothing is evaluated until the world reports loaded and a branch exists.
            if (__instance == null || !WorldLoader.isLoaded || __instance.currentBranch == null) return;
            if (!EndlessHelpers.CanUseEndlessSave()) return;

            WorldLoader.LevelInfo currentLevel = __instance.currentBranch.currentLevel;
            if (currentLevel == null) return;

            M_Level level = currentLevel.GetLevel();
            if (level == null) return;

            // Evaluate the safe state (and possibly auto-save) only when the
            // current level changes.
            if (!ReferenceEquals(currentLevel, _lastEvaluatedLevel))
            {
                _lastEvaluatedLevel = currentLevel;
                EvaluateSafeState(level, isNewEntry: true);
            }
            else
            {
                // Same level: keep the safe flag on when saving anywhere is allowed.
                if (EndlessSaveConfig.AllowSaveAnywhere.Value && !CL_GameManager.IsSafe())
                    CL_GameManager.SetSafe(true);
            }
        }

        [HarmonyPatch(typeof(UI_SafeToggle), "OnEnable")]
        [HarmonyPrefix]
        private static void UI_SafeToggle_OnEnable_Prefix(UI_SafeToggle __instance)
        {
            if (!EndlessHelpers.CanUseEndlessSave()) return;

            // Only toggles of the Safe type resync the flag when they appear.
            if (__instance.type == UI_SafeToggle.SafeToggleType.Safe)
            {
                bool safe = EndlessHelpers.ShouldCurrentLocationBeSafe();
                if (CL_GameManager.IsSafe() != safe) CL_GameManager.SetSafe(safe);
            }
        }

        private static void EvaluateSafeState(M_Level level, bool isNewEntry)
        {
            bool isBreakRoomOrSafe = EndlessHelpers.IsBreakRoomOrSafeArea(level);
            // Terminals are unlocked on every new entry into a break room or safe area, before the
            // save decision is made.
            if (isBreakRoomOrSafe) DiskBackupPatches.EnsureLevelTerminalsUnlocked(level);

            // Keep the game's safe-zone flag in sync with the location.
            bool shouldBeSafe = EndlessHelpers.ShouldLocationBeSafe(level);

            // Each branch changes the flag only if it differs, so entering a room that is already
            // safe makes no SetSafe call.
            if (shouldBeSafe && !CL_GameManager.IsSafe())
            {
                CL_GameManager.SetSafe(true);
                Plugin.Log.LogInfo($"Safe zone enabled in Endless: {level.levelName} (safeArea={level.safeArea}).");
            }
            else if (!shouldBeSafe && CL_GameManager.IsSafe())
            {
                // Leaving breaks the safe zone so the rules apply immediately.
                CL_GameManager.SetSafe(false);
            }

            // Auto-save on entering Break Room.
            if (isNewEntry && isBreakRoomOrSafe && EndlessSaveConfig.AutoSaveOnEnterBreakRoom.Value)
            {
                // Skip the immediate auto-save right after a session load.
                if (JustLoadedSession)
                {
                    // The flag is consumed here without saving, so only the arrival right after a
                    // load is skipped. The next break room saves normally.
                    JustLoadedSession = false;
                    return;
                }

                if (CL_SaveManager.instance != null)
                {
                    // overrideMaxSaves is passed as false.
                    CL_SaveManager.instance.SaveSession(overrideMaxSaves: false);
                    Plugin.Log.LogInfo($"Break Room auto-save completed in {level.levelName}.");
                }
            }
            else if (isNewEntry && JustLoadedSession)
            {
                // Any other first arrival after a load also clears the flag, for example a load
                // into a normal room or with auto-save turned off. This keeps a later break room
                // from being skipped.
                JustLoadedSession = false;
            }
        }
    }
}
