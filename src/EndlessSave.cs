/*
 * Defines the mod's settings and the checks that decide whether an endless run may be saved where
 * the player stands, and starts the plugin. Plugin.Awake binds the settings before applying the
 * Harmony patches, so every patch can read EndlessSaveConfig values, and OnDestroy unpatches and
 * clears the static state held by the patch and helper classes. EndlessHelpers chains its checks:
 * ShouldLocationBeSafe first requires CanUseEndlessSave, then applies AllowSaveAnywhere, the
 * break-room test and the disk or auto-secure settings. It also derives terminal IDs, save-area
 * labels and a per-mode session file key.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EndlessSave
{
    #region Config

    /// <summary>
    /// The entries are static and stay null until Bind runs, so reading any Value before
    /// Plugin.Awake would throw a NullReferenceException.
    /// </summary>
    public static class EndlessSaveConfig
    {
        public static ConfigEntry<bool> AutoSecureBreakRooms { get; private set; }
        public static ConfigEntry<bool> RequireDiskToSecureZone { get; private set; }
        public static ConfigEntry<bool> AllowSaveAnywhere { get; private set; }
        public static ConfigEntry<bool> AutoSaveOnEnterBreakRoom { get; private set; }
        public static ConfigEntry<bool> AllowInIronKnuckle { get; private set; }
        public static ConfigEntry<bool> DeleteSessionOnLoad { get; private set; }
        public static ConfigEntry<bool> EnableDiskSavesInEndless { get; private set; }

        /// <summary>
        /// Each entry is keyed by section and name in the plugin's config file, and the third
        /// argument is the default used when the file lacks that key. RequireDiskToSecureZone only
        /// takes effect together with EnableDiskSavesInEndless, because ShouldLocationBeSafe checks
        /// both.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            AutoSecureBreakRooms = config.Bind("General", "AutoSecureBreakRooms", true,
                "Automatically marks Endless Break Rooms / Safe Areas as 'Zone Secured', enabling the native Save & Quit button in the pause menu without requiring a save disk.");
            RequireDiskToSecureZone = config.Bind("CampaignParity", "RequireDiskToSecureZone", false,
                "Matches Campaign behavior strictly: Endless Break Rooms only become 'Zone Secured' after formatting or migrating a Floppy Disk backup at that terminal. Requires EnableDiskSavesInEndless=true.");
            EnableDiskSavesInEndless = config.Bind("CampaignParity", "EnableDiskSavesInEndless", true,
                "Enables Floppy Disk saves (Biological Backup) on Endless Upgrade Consoles, including reviving at your latest disk save on death, save migration/recycling, and Unsafe Exit.");
            AllowSaveAnywhere = config.Bind("General", "AllowSaveAnywhere", false,
                "Allows using Save & Quit from the pause menu in any Endless room, not only Break Rooms / Safe Areas.");
            AutoSaveOnEnterBreakRoom = config.Bind("General", "AutoSaveOnEnterBreakRoom", false,
                "Automatically writes a .session file when entering an Endless Break Room for crash protection.");
            AllowInIronKnuckle = config.Bind("Rules", "AllowInIronKnuckle", false,
                "Allows saving Endless runs even when the Iron Knuckle modifier is enabled.");
            DeleteSessionOnLoad = config.Bind("Rules", "DeleteSessionOnLoad", false,
                "Deletes the .session file immediately upon loading (strict anti-save-scum). When false (default, matching Campaign), the save is deleted on permadeath, restart, or starting a new run.");
        }
    }

    public static class EndlessHelpers
    {
        /// <summary>
        /// A mode counts as endless if its flag is set, it carries the "endless" tag, or its name
        /// contains "endless" in any case, so a name such as "HardEndless" also matches; a null
        /// mode gives false.
        /// </summary>
        public static bool IsEndlessMode(M_Gamemode mode)
        {
            if (mode == null) return false;
            if (mode.isEndless || mode.HasTag("endless")) return true;
            return !string.IsNullOrEmpty(mode.gamemodeName) &&
                   mode.gamemodeName.IndexOf("endless", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both the base and the current gamemode are checked, so the run counts as endless if
        /// either one is; without a game manager the result is false.
        /// </summary>
        public static bool IsCurrentEndlessMode()
        {
            if (CL_GameManager.gMan == null) return false;
            return IsEndlessMode(CL_GameManager.GetBaseGamemode()) ||
                   IsEndlessMode(CL_GameManager.GetCurrentGamemode());
        }

        /// <summary>
        /// Gate shared by every save path: it is false outside endless mode, after the run has
        /// ended, while the player is dead, when either mode is competitive, or when IronKnuckle is
        /// active and AllowInIronKnuckle is off.
        /// </summary>
        public static bool CanUseEndlessSave()
        {
            if (!IsCurrentEndlessMode()) return false;

            if (CL_GameManager.gMan == null ||
                CL_GameManager.runHasEnded ||
                (ENT_Player.playerObject != null && ENT_Player.playerObject.dead))
                return false;

            var baseMode = CL_GameManager.GetBaseGamemode();
            var currentMode = CL_GameManager.GetCurrentGamemode();
            // Either mode being competitive blocks saving, so a competitive current mode on top of
            // a non-competitive base is still refused.
            if ((baseMode != null && baseMode.IsCompetitive()) ||
                (currentMode != null && currentMode.IsCompetitive()))
                return false;

            if (!EndlessSaveConfig.AllowInIronKnuckle.Value && CL_GameManager.IsIronKnuckle())
                return false;

            return true;
        }

        /// <summary>
        /// The safeArea flag wins first. Otherwise a level whose name contains "intro" is excluded
        /// even if it holds an upgrade console, and any other level qualifies only by containing
        /// one; inactive children are included in the search.
        /// </summary>
        public static bool IsBreakRoomOrSafeArea(M_Level level)
        {
            if (level == null) return false;
            if (level.safeArea) return true;
            if (!string.IsNullOrEmpty(level.levelName) &&
                level.levelName.IndexOf("intro", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            foreach (var comp in level.GetComponentsInChildren<OS_Computer_Interface>(true))
            {
                if (comp == null) continue;
                if (IsUpgradeConsole(comp))
                    return true;
            }
            return false;
        }

        public static bool IsUpgradeConsole(OS_Computer_Interface comp)
        {
            return FindUpgradeConsoleRoot(comp) != null;
        }

        /// <summary>
        /// Walks from the computer's own transform up at most two parents (three transforms in all)
        /// and returns the first whose name contains "upgradeconsole", ignoring case. For example,
        /// a computer under Screen under Prop_UpgradeConsole_Main is found at the third step, but
        /// one nested a level deeper is not.
        /// </summary>
        public static UnityEngine.Transform FindUpgradeConsoleRoot(OS_Computer_Interface comp)
        {
            if (comp == null) return null;
            UnityEngine.Transform t = comp.transform;
            for (int i = 0; i < 3 && t != null; i++, t = t.parent)
            {
                if (t.name.IndexOf("upgradeconsole", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Returns null until WorldLoader is initialized. With a player present it prefers the
        /// level whose bounds contain the player, and it falls back to the loader's current level
        /// when that lookup gives none or there is no player.
        /// </summary>
        public static M_Level GetCurrentLevelSafe()
        {
            if (!WorldLoader.initialized || WorldLoader.instance == null)
                return null;
            WorldLoader.LevelInfo levelInfo = null;
            if (ENT_Player.playerObject != null)
                levelInfo = WorldLoader.GetCurrentLevelFromBounds();
            if (levelInfo == null)
                levelInfo = WorldLoader.instance.GetCurrentLevel();
            return levelInfo?.GetLevel();
        }

        /// <summary>
        /// Builds a stable key for a terminal's disk save state, so the same console maps to the
        /// same save across loads. Priority runs from the computer's own ID, to the level's save
        /// name upper-cased, to REGION:level, to region or level alone, to a fixed fallback. For
        /// example, region " rust " and level "Hall_02" give "RUST:Hall_02"; consoles in one level
        /// without their own IDs share that key.
        /// </summary>
        public static string GetDeterministicComputerId(OS_Computer_Interface computer)
        {
            if (computer == null)
                return "ENDLESS";

            if (!string.IsNullOrWhiteSpace(computer.computerID))
                return computer.computerID;

            var level = computer.GetComponentInParent<M_Level>();
            if (level != null)
            {
                if (!string.IsNullOrWhiteSpace(level.saveName))
                    return level.saveName.Trim().ToUpperInvariant();

                string region = level.region != null && !string.IsNullOrWhiteSpace(level.region.regionName)
                    ? level.region.regionName.Trim().ToUpperInvariant()
                    : null;
                string lvl = !string.IsNullOrWhiteSpace(level.levelName)
                    ? level.levelName.Trim()
                    : null;

                if (region != null && lvl != null) return region + ":" + lvl;
                if (region != null) return region;
                if (lvl != null) return lvl;
            }

            return "ENDLESS-TERMINAL";
        }

        /// <summary>
        /// True if any computer in the level, inactive ones included, has a state under its derived
        /// ID whose type is Disk and whose amount is positive.
        /// </summary>
        public static bool HasDiskSaveAtLevel(M_Level level)
        {
            if (level == null) return false;
            var consoles = level.GetComponentsInChildren<OS_Computer_Interface>(true);
            if (consoles == null || consoles.Length == 0) return false;

            foreach (var comp in consoles)
            {
                if (comp == null) continue;
                var state = CL_SaveManager.GetSaveStateByID(GetDeterministicComputerId(comp), CL_SaveManager.SaveState.SaveType.Disk);
                if (state != null && state.type == CL_SaveManager.SaveState.SaveType.Disk && state.amount > 0)
                    return true;
            }
            return false;
        }

        public static bool ShouldCurrentLocationBeSafe()
        {
            return ShouldLocationBeSafe(GetCurrentLevelSafe());
        }

        /// <summary>
        /// Order matters here. The global gate runs first, so AllowSaveAnywhere never overrides the
        /// competitive, dead-player or IronKnuckle rules. RequireDiskToSecureZone then takes
        /// precedence over AutoSecureBreakRooms and gives false while disk saves are disabled. A
        /// null level fails unless saving anywhere is allowed.
        /// </summary>
        public static bool ShouldLocationBeSafe(M_Level level)
        {
            if (!CanUseEndlessSave()) return false;
            if (EndlessSaveConfig.AllowSaveAnywhere.Value) return true;
            if (!IsBreakRoomOrSafeArea(level)) return false;

            if (EndlessSaveConfig.RequireDiskToSecureZone.Value)
                return EndlessSaveConfig.EnableDiskSavesInEndless.Value && HasDiskSaveAtLevel(level);

            return EndlessSaveConfig.AutoSecureBreakRooms.Value;
        }

        /// <summary>
        /// Matches a trailing distance label such as " (120m)", so a name that already carries one
        /// doesn't get a second suffix.
        /// </summary>
        private static readonly Regex DistanceSuffixRegex = new Regex(@"\s*\(\d+m\)$", RegexOptions.Compiled);

        /// <summary>
        /// The existing name is kept unless it is blank or the literal "Unknown" or "Null".
        /// Otherwise the first non-blank of the level's save name, region, subregion and level name
        /// is used, else "Endless". Any old distance label is stripped and the rounded,
        /// non-negative distance is appended; for example "Depot (40m)" with 152.6 gives "Depot
        /// (153m)", and -5 gives "(0m)".
        /// </summary>
        public static string BuildEndlessSaveAreaName(M_Level level, string existingSaveName, float travelDistance)
        {
            string baseName = existingSaveName;
            if (string.IsNullOrWhiteSpace(baseName) || baseName == "Unknown" || baseName == "Null")
            {
                if (level != null)
                {
                    if (!string.IsNullOrWhiteSpace(level.saveName))
                        baseName = level.saveName;
                    else if (level.region != null && !string.IsNullOrWhiteSpace(level.region.regionName))
                        baseName = level.region.regionName;
                    else if (level.subRegion != null && !string.IsNullOrWhiteSpace(level.subRegion.subregionName))
                        baseName = level.subRegion.subregionName;
                    else if (!string.IsNullOrWhiteSpace(level.levelName))
                        baseName = level.levelName;
                }
            }

            if (string.IsNullOrWhiteSpace(baseName)) baseName = "Endless";

            baseName = DistanceSuffixRegex.Replace(baseName.Trim(), "");
            // Checked again because a name made only of a label, such as "(40m)", strips to empty.
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "Endless";

            // Negative distances are clamped to zero before rounding.
            int dist = Mathf.RoundToInt(Mathf.Max(0f, travelDistance));
            return $"{baseName} ({dist}m)";
        }

        /// <summary>
        /// The gamemode name is lower-cased and gets "-hardmode" in hard mode, so hard and normal
        /// runs of one mode keep separate keys; a null name is treated as empty.
        /// </summary>
        public static string GetCurrentSessionFileKey()
        {
            string hardmodeSuffix = CL_GameManager.IsHardmode() ? "-hardmode" : "";
            return (CL_GameManager.GetGamemodeName(false, true) ?? "").ToLowerInvariant() + hardmodeSuffix;
        }
    }

    #endregion

    [BepInPlugin("EndlessSave", "White Knuckle Endless Save", "0.2.6")]
    [BepInProcess("White Knuckle.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        private Harmony _harmony;

        /// <summary>
        /// Instance and Log are set and the config is bound before PatchAll, so patched code that
        /// runs immediately can log and read settings.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            EndlessSaveConfig.Bind(Config);

            _harmony = new Harmony("EndlessSave");
            _harmony.PatchAll();

            Log.LogInfo("White Knuckle Endless Save v0.2.6 loaded.");
        }

        /// <summary>
        /// Removes only this plugin's patches, then clears the static caches and state of the patch
        /// and helper classes, so a fresh load starts with nothing cached.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchAll(_harmony.Id);
            EndlessSave.Patches.SafeZonePatches.ResetState(true);
            EndlessSave.Patches.LeaderboardPatches.ResetState();
            EndlessSave.Patches.DiskBackupPatches.ResetAllCaches();
            EndlessSave.Patches.AssetLookupHelper.ResetCaches();
            EndlessSave.Patches.ConsoleVisualsHelper.ResetCaches();
        }
    }
}
