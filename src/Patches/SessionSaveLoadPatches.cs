/*
 * Adapts the game's session save and load to Endless runs. On save, the SaveState postfix rewrites
 * the level generation queue to start at the room found by bounds. The SaveSessionToFile prefix
 * then renames the save after the Endless area and sets its gamemode string. On load, the prefix
 * reads the session file for the current key ahead of the original, restores the world seed and
 * arms the post-load flag in SafeZonePatches. The postfix then restores distance, ascent and the
 * loader's height target from the data the game read. Both save and load mark the run for
 * LeaderboardPatches.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EndlessSave.Patches
{
    // ─── Session save / load core ───────────────────────────────────────
    //
    //   1. `SaveState.Save` rebuilds the levelGenerationList from the room
    //      the player is actually in plus the rooms that follow it.
    //   2. `SaveSessionToFile` stamps a readable Endless area name onto
    //      `SessionSave.saveName` via EndlessHelpers.BuildEndlessSaveAreaName.
    //   3. `LoadSession` loads the Endless session file by its key and
    //      restores the world seed before the world is rebuilt.
    //   4. `LoadSession` Postfix restores travel distance, ascent and the
    //      world loader's height target.
    [HarmonyPatch]
    public static class SessionSaveLoadPatches
    {
        /// <summary>
        /// Private members reached by reflection. Each use checks for null, so a missing member
        /// only skips that one step.
        /// </summary>
        private static readonly FieldInfo LastSessionSaveField =
            AccessTools.Field(typeof(CL_SaveManager), "lastSessionSave");
        private static readonly FieldInfo LevelInfoIdField =
            AccessTools.Field(typeof(WorldLoader.LevelInfo), "levelID");
        private static readonly FieldInfo PlayerAscentField =
            AccessTools.Field(typeof(CL_GameManager), "playerAscent");
        private static readonly FieldInfo HeightTargetField =
            AccessTools.Field(typeof(WorldLoader), "heightTarget");
        private static readonly FieldInfo DeathFloorHasStartedField =
            AccessTools.Field(typeof(DEN_DeathFloor), "hasStarted");
        private static readonly MethodInfo DeleteSessionSaveMethod =
            AccessTools.Method(typeof(CL_SaveManager), "DeleteSessionSave",
                new[] { typeof(string), typeof(bool) });

        // 1. Rebuild levelGenerationList after each save so the saved
        //    data holds the queue from the room the player saved in.
        [HarmonyPatch(typeof(CL_SaveManager.SaveState), "Save")]
        [HarmonyPostfix]
        private static void SaveState_Save_Postfix(CL_SaveManager.SaveState __instance)
        {
            // This runs after the game has built the save state, so the changes below overwrite
            // what it wrote.
            if (!EndlessHelpers.IsCurrentEndlessMode()) return;
            if (!WorldLoader.initialized || WorldLoader.instance == null) return;

            // Use the player's actual branch.
            WorldLoader.BranchInfo branch = WorldLoader.instance.currentBranch;
            if (branch == null) return;

            // Use bounds-based room detection instead of `currentLevel`,
            // because `currentLevel` may be the already-spawned "next" room
            // rather than the room the player is actually in, which would
            // make the resume queue start one room ahead.
            WorldLoader.LevelInfo baseLevel =
                WorldLoader.GetCurrentLevelFromBounds() ?? WorldLoader.instance.GetCurrentLevel();
            // GetCurrentLevel is used only when bounds detection finds nothing. A level with no
            // M_Level aborts the rewrite and leaves the game's queue in place.
            if (baseLevel == null || baseLevel.GetLevel() == null) return;

            M_Level baseM = baseLevel.GetLevel();
            // levelID is read by reflection and may come back null, which the fallbacks below
            // handle.
            WorldLoader.BranchInfo.LevelId levelId =
                LevelInfoIdField?.GetValue(baseLevel) as WorldLoader.BranchInfo.LevelId;

            // Region names prefer the level's own region object, then the stored level id, then an
            // empty string.
            string region =
                baseM.region != null ? baseM.region.name :
                levelId != null ? levelId.region : "";
            string subRegion =
                baseM.subRegion != null ? baseM.subRegion.name :
                levelId != null ? levelId.subRegion : "";

            // Backfill region metadata on the current save level if it is
            // still empty.
            if (__instance.levelData != null && __instance.levelData.Count > 0)
            {
                // Only empty entries are filled, so names the game already wrote are kept.
                if (string.IsNullOrEmpty(__instance.levelData[0].regionName))
                    __instance.levelData[0].regionName = region;
                if (string.IsNullOrEmpty(__instance.levelData[0].subregionName))
                    __instance.levelData[0].subregionName = subRegion;
            }

            // Build the queue: entry 0 is the room that's loaded now
            // (levelData[0]); the rest are the rooms that follow.
            List<WorldLoader.BranchInfo.LevelId> newIds =
                new List<WorldLoader.BranchInfo.LevelId>
                {
                    new WorldLoader.BranchInfo.LevelId
                    {
                        // Without a level id the entry gets id 0, but it still carries the level
                        // name and region.
                        id = levelId != null ? levelId.id : 0,
                        level = baseM.levelName,
                        region = region,
                        subRegion = subRegion,
                    },
                };
            // Example: if three rooms follow the base room on the branch, the saved queue has four
            // entries, with the current room first.
            List<WorldLoader.BranchInfo.LevelId> after =
                branch.GetLevelIdsAfterLevel(baseM);
            if (after != null && after.Count > 0) newIds.AddRange(after);
            // The new list replaces the old one entirely rather than being merged into it.
            __instance.levelGenerationList = newIds;

            Plugin.Log.LogInfo(
                $"Captured Endless SaveState: room='{baseM.levelName}', " +
                $"region='{region}', queue={newIds.Count}.");
        }

        // 2. Stamp the friendly Endless display name onto the save name.
        [HarmonyPatch(typeof(CL_SaveManager), "SaveSessionToFile")]
        [HarmonyPrefix]
        private static void SaveSessionToFile_Prefix(
            CL_SaveManager.SessionSave data, string fileName)
        {
            if (data == null) return;
            if (!EndlessHelpers.IsCurrentEndlessMode()) return;

            M_Level level = EndlessHelpers.GetCurrentLevelSafe();
            // The area name is built from the current level, the previous save name and the travel
            // distance, and it replaces saveName.
            data.saveName = EndlessHelpers.BuildEndlessSaveAreaName(
                level, data.saveName, data.travelDistance);

            // The save file stores `gamemode` as a plain string; make sure it
            // matches the current gamemode name.
            if (CL_GameManager.gMan != null
                && CL_GameManager.GetBaseGamemode() != null)
            {
                // GetGamemodeName(false, true) is the same call used to delete the file after a
                // load, so saving and deleting use one name.
                data.gamemode = CL_GameManager.GetGamemodeName(false, true);
            }

            // This run is now "dirty" for leaderboard purposes. Any
            // score posted on the current game is skipped.
            LeaderboardPatches.MarkRunUsedModdedSave();

            Plugin.Log.LogInfo(
                $"Saving Endless session '{fileName}-save.session' -> " +
                $"'{data.saveName}' (seed={data.worldSeed}).");
        }

        // 3. Redirect LoadSession to the correct Endless session file.
        [HarmonyPatch(typeof(CL_SaveManager), "LoadSession")]
        [HarmonyPrefix]
        private static bool LoadSession_Prefix()
        {
            // Non-Endless modes load with the game's own logic untouched.
            if (!EndlessHelpers.IsCurrentEndlessMode()) return true;

            string sessionKey = EndlessHelpers.GetCurrentSessionFileKey();
            // The file is read first so a missing session can stop the load before anything
            // changes.
            CL_SaveManager.SessionSave data =
                CL_SaveManager.LoadSessionFromFile(sessionKey);
            if (data == null)
            {
                Plugin.Log.LogWarning(
                    $"Endless session file '{sessionKey}-save.session' not found. " +
                    $"Aborting LoadSession.");
                // Clear the session flags and skip the original load.
                CL_SaveManager.isSessionSave = false;
                // Returning false skips the original load. The postfix then sees __runOriginal as
                // false and does nothing.
                CL_SaveManager.isSavedRun = false;
                SafeZonePatches.JustLoadedSession = false;
                return false;
            }

            // Restore seed so the subsequent Initialize() rebuilds the
            // same seeded world.
            if (WorldLoader.instance != null && data.worldSeed != 0)
                WorldLoader.instance.seed = data.worldSeed;

            // Suppress a post-load auto-save that would otherwise fire
            // when the Break Room arrives immediately on load.
            SafeZonePatches.JustLoadedSession = true;

            LeaderboardPatches.MarkRunUsedModdedSave();

            Plugin.Log.LogInfo(
                $"Loading Endless session '{sessionKey}' " +
                $"(area='{data.saveName}', dist={data.checkpointBestTravelDistance:F1}m, " +
                $"seed={data.worldSeed}).");
            // The original then performs the actual load.
            return true;
        }

        // 4. Restore progress after the engine has read the `.session`.
        [HarmonyPatch(typeof(CL_SaveManager), "LoadSession")]
        [HarmonyPostfix]
        private static void LoadSession_Postfix(CL_SaveManager __instance, bool __runOriginal)
        {
            // Skips runs where the prefix aborted the load.
            if (!__runOriginal) return;
            if (!EndlessHelpers.IsCurrentEndlessMode()) return;

            // lastSessionSave holds the data the original load has just read.
            CL_SaveManager.SessionSave data =
                LastSessionSaveField?.GetValue(__instance) as CL_SaveManager.SessionSave;
            if (data == null) return;

            // Push travel distance and ascent back onto CL_GameManager.
            if (CL_GameManager.gMan != null)
            {
                // The checkpoint best distance wins when it is positive. travelDistance is only a
                // fallback, and when both are zero the game's current value is kept.
                if (data.checkpointBestTravelDistance > 0f)
                    CL_GameManager.gMan.SetPlayerBestTravelDistance(
                        data.checkpointBestTravelDistance);
                else if (data.travelDistance > 0f)
                    CL_GameManager.gMan.SetPlayerBestTravelDistance(data.travelDistance);

                // Ascent is written only when it is positive.
                if (PlayerAscentField != null && data.playerAscent > 0f)
                    PlayerAscentField.SetValue(CL_GameManager.gMan, data.playerAscent);
            }

            if (WorldLoader.instance != null && HeightTargetField != null)
            {
                // Uses the larger of the two saved distances.
                float newHeightTarget =
                    Mathf.Max(data.checkpointBestTravelDistance, data.travelDistance);
                if (newHeightTarget > 0f)
                {
                    // The distance is rounded down to a multiple of 50, then one more step is
                    // added. For example, 123 gives 100 + 50 = 150, and exactly 100 also gives
                    // 150, so the target always lies above the saved distance.
                    newHeightTarget = Mathf.Floor(newHeightTarget / 50f) * 50f + 50f;
                    HeightTargetField.SetValue(WorldLoader.instance, newHeightTarget);
                }
            }

            // Optionally delete the .session file once it has been loaded.
            if (EndlessSaveConfig.DeleteSessionOnLoad.Value)
            {
                // Invoked as a static method with the current gamemode name and hardmode flag.
                DeleteSessionSaveMethod?.Invoke(null, new object[]
                {
                    CL_GameManager.GetGamemodeName(false, true),
                    CL_GameManager.IsHardmode()
                });
                Plugin.Log.LogInfo("Deleted .session file on load (DeleteSessionOnLoad=true).");
            }
        }

        // After we restore resume progress, CL_GameManager's reset path
        // can overwrite bestTravelDistance. Keep the resume value.
        [HarmonyPatch(typeof(CL_GameManager), "ResetPlayerDistanceCheckPosition")]
        [HarmonyPrefix]
        private static void ResetPlayerDistanceCheckPosition_Prefix(
            CL_GameManager __instance, ref float bestTravelDistance)
        {
            if (!EndlessHelpers.IsCurrentEndlessMode()) return;
            if (__instance == null) return;

            // A zero argument is passed on unchanged. Otherwise the reset never lowers the best
            // value: with a restored 320 and a reset to 150, the value stays 320.
            if (bestTravelDistance > 0f)
            {
                bestTravelDistance = Mathf.Max(
                    __instance.GetPlayerBestTravelDistance(), bestTravelDistance);
            }
        }

        // On Endless resume, a restored active death floor below the
        // player's distance is marked as "started".
        [HarmonyPatch(typeof(DEN_DeathFloor), "LoadDataFromSave")]
        [HarmonyPostfix]
        private static void DeathFloor_LoadDataFromSave_Postfix(
            DEN_DeathFloor __instance,
            DEN_DeathFloor.SaveData gooData)
        {
            if (!EndlessHelpers.IsCurrentEndlessMode()) return;
            if (__instance == null || gooData == null) return;

            // The floor is marked as started only when the save says it was active and the player
            // has travelled past its start height.
            if (gooData.active
                && DeathFloorHasStartedField != null
                && CL_GameManager.GetPlayerTravelDistance() > __instance.playerStartHeight)
            {
                DeathFloorHasStartedField.SetValue(__instance, true);
            }
        }
    }
}
