/*
 * Keeps Endless runs that touched the save system off the Steam leaderboard. Save and load paths
 * call MarkRunUsedModdedSave, a fresh run clears that flag, and ShouldBlockLeaderboard combines it
 * with the save manager's state and the session's revive count. Two layers use that check. A
 * prefix and finalizer pair on M_Gamemode.Finish switches allowLeaderboardScoring off for the
 * duration of the call and then restores it. A prefix on the nested PlaceScore method replaces the
 * submission with a completed failure result.
 */
using System;
using HarmonyLib;
using System.Reflection;
using System.Threading.Tasks;

namespace EndlessSave.Patches
{
    // ─── Leaderboard safeguard ───────────────────────────────────────────
    //
    // Block score posting for Endless runs that touched the save system.
    // The score-post path is `SteamManager.SteamLeaderboardApi.PlaceScore`,
    // which we intercept directly.
    //
    // A run is considered "dirty" when:
    //   * a save/load interaction happened during the session
    //     (`_runUsedModdedSave`),
    //   * the player is inside a saved run (`CL_SaveManager.IsInSavedRun`),
    //   * any saves exist (`CL_SaveManager.HasAnySaves`),
    //   * or the session's "revives" statistic is above zero.
    //
    // The plugin also temporarily disables `allowLeaderboardScoring` for
    // the duration of the `M_Gamemode.Finish` call.

    [HarmonyPatch]
    public static class LeaderboardPatches
    {
        /// <summary>
        /// Set only when the Finish prefix changed the flag, so the finalizer restores only what
        /// this class turned off.
        /// </summary>
        private static bool _temporarilyDisabledLeaderboard;
        private static bool _previousAllowLeaderboardScoring;

        // Set this when any save/load path runs in the current session.
        // Cleared on fresh run start.
        private static bool _runUsedModdedSave;

        /// <summary>
        /// Called from the session save and load prefixes. The flag stays set until
        /// StartFreshGamemode or ResetState clears it.
        /// </summary>
        public static void MarkRunUsedModdedSave() => _runUsedModdedSave = true;

        public static void ResetState()
        {
            _temporarilyDisabledLeaderboard = false;
            _previousAllowLeaderboardScoring = false;
            _runUsedModdedSave = false;
        }

        /// Has the current run been dirtied by the save system or revives?
        private static bool ShouldBlockLeaderboard()
        {
            // Any one condition is enough to block. Revives are only counted when session
            // statistics exist.
            return _runUsedModdedSave
                   || CL_SaveManager.IsInSavedRun()
                   || CL_SaveManager.HasAnySaves()
                   || (StatManager.sessionStats != null
                       && StatManager.GetStatisticInt(StatManager.sessionStats, "revives") > 0);
        }

        [HarmonyPatch(typeof(M_Gamemode), "StartFreshGamemode")]
        [HarmonyPrefix]
        private static void Gamemode_StartFreshGamemode_Prefix()
        {
            // Any save/load from this point marks the run as ineligible.
            _runUsedModdedSave = false;
        }

        [HarmonyPatch(typeof(M_Gamemode), "Finish")]
        [HarmonyPrefix]
        private static void Gamemode_Finish_Prefix(M_Gamemode __instance)
        {
            // Cleared first so a stale value from an earlier Finish cannot trigger a restore for a
            // run that was not changed.
            _temporarilyDisabledLeaderboard = false;
            if (__instance == null || !EndlessHelpers.IsEndlessMode(__instance)) return;

            // This only acts when scoring is currently allowed, so the stored previous value is
            // always true here.
            if (ShouldBlockLeaderboard() && __instance.allowLeaderboardScoring)
            {
                _previousAllowLeaderboardScoring = __instance.allowLeaderboardScoring;
                __instance.allowLeaderboardScoring = false;
                _temporarilyDisabledLeaderboard = true;
                Plugin.Log.LogInfo($"Blocked leaderboard submission for Endless run with save/revive ({__instance.gamemodeName}).");
            }
        }

        // Catch the actual Steam leaderboard call as well, so the submit is
        // blocked even when `allowLeaderboardScoring` was not disabled.
        [HarmonyPatch]
        private static class SteamLeaderboardPlaceScorePatch
        {
            private static bool Prepare()
            {
                // SteamManager.SteamLeaderboardApi is a nested class that may
                // be missing; skip patching quietly in that case.
                return TargetMethod() != null;
            }

            private static MethodBase TargetMethod()
            {
                // The nested type is looked up by name. The method returns null when either the
                // type or PlaceScore is absent, and Prepare then skips this patch.
                Type nested = AccessTools.Inner(typeof(SteamManager), "SteamLeaderboardApi");
                if (nested == null) return null;
                return AccessTools.Method(nested, "PlaceScore");
            }

            // PlaceScore returns `Task<(bool, Task)>`; hand the caller a
            // completed no-op result instead of running the original.
            private static bool Prefix(ref Task<(bool, Task)> __result)
            {
                // Returning true lets the original PlaceScore run. Returning false, with __result
                // set, skips it.
                if (!EndlessHelpers.IsCurrentEndlessMode()) return true;       // not Endless run — leave the patch alone
                if (!LeaderboardPatches.ShouldBlockLeaderboard()) return true; // clean Endless run — legit score
                Plugin.Log.LogInfo("Blocked SteamLeaderboardApi.PlaceScore for Endless run with save/revive.");
                // The caller receives an already completed task whose tuple reports false together
                // with a completed inner task, so awaiting code finishes without posting a score.
                __result = Task.FromResult<(bool, Task)>((false, Task.CompletedTask));
                return false;
            }
        }

        [HarmonyPatch(typeof(M_Gamemode), "Finish")]
        [HarmonyFinalizer]
        private static void Gamemode_Finish_Finalizer(M_Gamemode __instance)
        {
            // A Harmony finalizer runs even when Finish throws, so the flag is put back in either
            // case.
            if (_temporarilyDisabledLeaderboard && __instance != null)
            {
                __instance.allowLeaderboardScoring = _previousAllowLeaderboardScoring;
                _temporarilyDisabledLeaderboard = false;
            }
        }
    }
}
