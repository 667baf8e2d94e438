/*
 * Finds and caches templates in the game's loaded assets: the backup app's file entry, an active
 * floppy reader together with its pose relative to its console, and the root of an upgrade console
 * that is not endless. The asset databases come from the private "databases" field of
 * CL_AssetManager, read by reflection. The reader and console locators each keep a searched flag
 * and a found flag. A search that found nothing is not repeated, but a found object that has since
 * been destroyed triggers a new search. ResetCaches returns everything to the unsearched state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EndlessSave.Patches
{
    internal static class AssetLookupHelper
    {
        /// <summary>
        /// The cached entry is reused only while its window asset still resolves.
        /// </summary>
        private static OS_Filesystem.FileInfo _cachedSaveAppTemplate;
        /// <summary>
        /// Keeps the miss warning to one per cache lifetime.
        /// </summary>
        private static bool _hasLoggedTemplateMiss;
        
        // Cached Campaign floppy reader template and its transform relative to its console
        private static OS_FloppyReader _cachedCampaignFloppyReader;
        /// <summary>
        /// Pose of the reader in its console's local frame, with defaults of zero position,
        /// identity rotation and unit scale until a reader is found.
        /// </summary>
        private static Vector3 _cachedReaderLocalPos;
        private static Quaternion _cachedReaderLocalRot = Quaternion.identity;
        private static Vector3 _cachedReaderLocalScale = Vector3.one;
        /// <summary>
        /// Searched means a lookup has run; had means it found something. Together they cause a
        /// retry only when a found reader now compares equal to null, as a destroyed Unity object
        /// does.
        /// </summary>
        private static bool _searchedCampaignFloppyReader;
        private static bool _hadCampaignFloppyReader;
        
        // Cache for Campaign upgrade console root
        private static Transform _cachedCampaignConsoleRoot;
        /// <summary>
        /// Same searched and found pairing as the reader flags, for the console root.
        /// </summary>
        private static bool _searchedCampaignConsoleRoot;
        private static bool _hadCampaignConsoleRoot;
        
        /// <summary>
        /// Looked up once. If the field is absent this is null, and GetAssetDatabases then returns
        /// null instead of throwing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AssetDatabasesField =
            AccessTools.Field(typeof(CL_AssetManager), "databases");

        /// <summary>
        /// Clearing the searched flags makes every locator search again on its next call.
        /// </summary>
        public static void ResetCaches()
        {
            _cachedSaveAppTemplate = null;
            _hasLoggedTemplateMiss = false;
            _cachedCampaignFloppyReader = null;
            _cachedReaderLocalPos = Vector3.zero;
            _cachedReaderLocalRot = Quaternion.identity;
            _cachedReaderLocalScale = Vector3.one;
            _searchedCampaignFloppyReader = false;
            _hadCampaignFloppyReader = false;
            _cachedCampaignConsoleRoot = null;
            _searchedCampaignConsoleRoot = false;
            _hadCampaignConsoleRoot = false;
        }

        public static List<CL_AssetManager.WKDatabaseHolder> GetAssetDatabases()
        {
            // The field is static, so GetValue takes null as the instance; the cast yields null if
            // the value is not that list type.
            return AssetDatabasesField?.GetValue(null) as List<CL_AssetManager.WKDatabaseHolder>;
        }
        
        // =====================================================================
        // CAMPAIGN TEMPLATE LOCATORS
        // =====================================================================
        
        /// <summary>
        /// Locates the Campaign OS_FloppyReader template from the loaded level assets.
        /// </summary>
        public static bool TryGetCampaignFloppyReaderTemplate(out OS_FloppyReader reader, out Vector3 localPos, out Quaternion localRot, out Vector3 localScale)
        {
            // Searches on the first call, or again when a reader was found but has since been
            // destroyed. After a fruitless search the method keeps returning false without
            // searching until ResetCaches. The pose outputs are always assigned, so only the
            // return value says whether they describe a usable reader.
            if (!_searchedCampaignFloppyReader || (_hadCampaignFloppyReader && _cachedCampaignFloppyReader == null))
            {
                _searchedCampaignFloppyReader = true;
                LocateCampaignFloppyReaderTemplate();
            }

            reader = _cachedCampaignFloppyReader;
            localPos = _cachedReaderLocalPos;
            localRot = _cachedReaderLocalRot;
            localScale = _cachedReaderLocalScale;
            return reader != null;
        }

        /// <summary>
        /// Locates the Campaign Prop_UpgradeConsole_Main template.
        /// </summary>
        public static Transform GetCampaignConsoleTemplate()
        {
            // Uses the same retry rule as the reader locator and returns null when no console root
            // was found.
            if (!_searchedCampaignConsoleRoot || (_hadCampaignConsoleRoot && _cachedCampaignConsoleRoot == null))
            {
                _searchedCampaignConsoleRoot = true;
                LocateCampaignConsoleTemplate();
            }
            return _cachedCampaignConsoleRoot;
        }

        // =====================================================================
        // SAVE APP TEMPLATE LOCATORS (Biological Backup)
        // =====================================================================
        
        public static bool ContainsSaveApp(List<OS_Filesystem.FileInfo> files)
        {
            // The list itself must not be null; null entries are rejected by IsSaveApp.
            foreach (var f in files)
                if (IsSaveApp(f)) return true;
            return false;
        }

        /// <summary>
        /// A file counts as the save app when its resolved window has an App_SavePage component
        /// anywhere beneath it, inactive ones included.
        /// </summary>
        public static bool IsSaveApp(OS_Filesystem.FileInfo file)
        {
            if (file == null) return false;
            var win = ResolveWindowAsset(file);
            return win != null && win.GetComponentInChildren<App_SavePage>(true) != null;
        }

        private static OS_Window ResolveWindowAsset(OS_Filesystem.FileInfo file)
        {
            if (file == null) return null;
            // The file's own window asset is preferred, with the one on its linked data asset as
            // fallback.
            if (file.windowAsset != null) return file.windowAsset;
            if (file.fileDataAsset != null && file.fileDataAsset.fileInfo != null)
                return file.fileDataAsset.fileInfo.windowAsset;
            return null;
        }

        /// <summary>
        /// Searches loaded assets at runtime for the 'App_SavePage' template.
        /// </summary>
        public static OS_Filesystem.FileInfo FindSaveAppTemplate()
        {
            // Returns the cached entry while its window still resolves. Otherwise it clears the
            // cache and searches four sources in order, stopping at the first hit: file data
            // assets, disk data assets, the asset manager's disk data and level prefabs, and
            // finally any loaded App_SavePage.
            if (_cachedSaveAppTemplate != null && ResolveWindowAsset(_cachedSaveAppTemplate) != null)
                return _cachedSaveAppTemplate;

            _cachedSaveAppTemplate = null;

            // 1. OS_FileDataAsset
            var fileDataAssets = Resources.FindObjectsOfTypeAll<OS_FileDataAsset>();
            if (fileDataAssets != null)
            {
                foreach (var asset in fileDataAssets)
                {
                    if (asset == null) continue;
                    if (IsSaveApp(asset.fileInfo))
                    {
                        // A new entry is built from the asset's fields, linked back to the asset
                        // and with canMove forced to true.
                        _cachedSaveAppTemplate = new OS_Filesystem.FileInfo
                        {
                            fileDataAsset = asset,
                            name = asset.fileInfo.name,
                            type = asset.fileInfo.type,
                            data = asset.fileInfo.data,
                            useCustomFiletype = asset.fileInfo.useCustomFiletype,
                            icon = asset.fileInfo.icon,
                            openIcon = asset.fileInfo.openIcon,
                            windowAsset = asset.fileInfo.windowAsset,
                            position = asset.fileInfo.position,
                            canMove = true
                        };
                        Plugin.Log.LogInfo($"Found App_SavePage via OS_FileDataAsset '{asset.name}'.");
                        return _cachedSaveAppTemplate;
                    }
                }
            }

            // 2. OS_DiskData
            var diskDataAssets = Resources.FindObjectsOfTypeAll<OS_DiskData>();
            if (diskDataAssets != null)
            {
                foreach (var disk in diskDataAssets)
                {
                    // FindSaveAppInDiskData accepts null disks, so no null check is needed here.
                    var templ = FindSaveAppInDiskData(disk);
                    if (templ != null)
                    {
                        _cachedSaveAppTemplate = templ;
                        Plugin.Log.LogInfo($"Found App_SavePage via OS_DiskData '{disk.name}'.");
                        return _cachedSaveAppTemplate;
                    }
                }
            }

            // 3. Asset manager databases
            var databases = GetAssetDatabases();
            if (databases != null)
            {
                foreach (var holder in databases)
                {
                    // Holders without a database are skipped, as are databases whose lists are
                    // null.
                    if (holder?.database == null) continue;

                    // AssetDatabase.diskData
                    if (holder.database.diskData != null)
                    {
                        foreach (var disk in holder.database.diskData)
                        {
                            var templ = FindSaveAppInDiskData(disk);
                            if (templ != null)
                            {
                                _cachedSaveAppTemplate = templ;
                                Plugin.Log.LogInfo($"Found App_SavePage via AssetDatabase.diskData '{disk.name}'.");
                                return _cachedSaveAppTemplate;
                            }
                        }
                    }

                    // AssetDatabase.levelAssets (level.prefab holders)
                    if (holder.database.levelAssets != null)
                    {
                        foreach (var levelHolder in holder.database.levelAssets)
                        {
                            if (levelHolder == null || levelHolder.level == null) continue;
                            // Search nested children of the level prefab for OS_Computer_Interface components
                            foreach (var comp in levelHolder.level.GetComponentsInChildren<OS_Computer_Interface>(true))
                            {
                                if (comp == null || comp.desktopData == null) continue;
                                var templ = FindSaveAppInDiskData(comp.desktopData);
                                if (templ != null)
                                {
                                    _cachedSaveAppTemplate = templ;
                                    Plugin.Log.LogInfo($"Found App_SavePage via level prefab '{levelHolder.id}'.");
                                    return _cachedSaveAppTemplate;
                                }
                            }
                        }
                    }
                }
            }

            // 4. Loaded App_SavePage components
            var appPages = Resources.FindObjectsOfTypeAll<App_SavePage>();
            if (appPages != null)
            {
                foreach (var appPage in appPages)
                {
                    if (appPage == null) continue;
                    // The window may sit on the page's own object or on one of its ancestors.
                    var win = appPage.GetComponent<OS_Window>() ?? appPage.GetComponentInParent<OS_Window>();
                    if (win != null)
                    {
                        // This path has no data asset to copy from, so a minimal entry is made
                        // with a fixed name, a text type with a custom filetype and a fixed
                        // desktop position.
                        _cachedSaveAppTemplate = new OS_Filesystem.FileInfo
                        {
                            name = "Biological Backup",
                            type = OS_Filesystem.FileInfo.fileType.text,
                            useCustomFiletype = true,
                            windowAsset = win,
                            position = new Vector2(-120f, -60f),
                            canMove = true
                        };
                        Plugin.Log.LogInfo($"Found App_SavePage via Resources '{win.name}'.");
                        return _cachedSaveAppTemplate;
                    }
                }
            }

            // Warns only once. Later misses return null quietly, and because nothing is cached
            // every call searches again.
            if (!_hasLoggedTemplateMiss)
            {
                _hasLoggedTemplateMiss = true;
                Plugin.Log.LogWarning("Could not locate App_SavePage template in loaded assets.");
            }
            return null;
        }

        /// <summary>
        /// Checks the disk's direct files first and then each selector's files, returning the
        /// matching entry itself rather than a new one. A null disk, null lists and null selectors
        /// are skipped.
        /// </summary>
        public static OS_Filesystem.FileInfo FindSaveAppInDiskData(OS_DiskData disk)
        {
            if (disk == null) return null;
            if (disk.files != null)
            {
                foreach (var f in disk.files)
                    if (IsSaveApp(f)) return f;
            }
            if (disk.diskDataSelectors != null)
            {
                foreach (var selector in disk.diskDataSelectors)
                {
                    if (selector?.files != null)
                    {
                        foreach (var f in selector.files)
                            if (IsSaveApp(f)) return f;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Prefers the facility the asset manager returns for "GLOBAL", else the first non-null
        /// facility in any database, and returns null when there is none.
        /// </summary>
        public static Facility FindFallbackFacility()
        {
            var gf = CL_AssetManager.GetFacilityAsset("GLOBAL", "");
            if (gf != null) return gf;

            var databases = GetAssetDatabases();
            if (databases != null)
            {
                foreach (var holder in databases)
                {
                    if (holder?.database?.facilityAssets != null)
                    {
                        foreach (var f in holder.database.facilityAssets)
                            if (f != null) return f;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the first reader in any level prefab that has a computer interface and is active
        /// both as an object and by its own flag. Its pose is stored relative to that console:
        /// position through InverseTransformPoint, rotation as the inverse console rotation times
        /// the reader rotation, and scale as a ratio of lossy scales on each axis.
        /// </summary>
        private static void LocateCampaignFloppyReaderTemplate()
        {
            var databases = GetAssetDatabases();
            if (databases == null) return;

            foreach (var holder in databases)
            {
                if (holder?.database?.levelAssets == null) continue;
                foreach (var lvlHolder in holder.database.levelAssets)
                {
                    if (lvlHolder == null || lvlHolder.level == null) continue;

                    var readers = lvlHolder.level.GetComponentsInChildren<OS_FloppyReader>(true);
                    foreach (var reader in readers)
                    {
                        if (reader == null || reader.computerInterface == null) continue;
                        // activeSelf looks only at the reader's own object, so a reader under an
                        // inactive prefab root can still qualify.
                        if (!reader.gameObject.activeSelf || !reader.active) continue;

                        var consoleTr = reader.computerInterface.transform;
                        _cachedCampaignFloppyReader = reader;
                        _cachedReaderLocalPos = consoleTr.InverseTransformPoint(reader.transform.position);
                        // Multiplying the console's rotation by this value gives back the reader's
                        // world rotation.
                        _cachedReaderLocalRot = Quaternion.Inverse(consoleTr.rotation) * reader.transform.rotation;
                        _cachedReaderLocalScale = ComputeRelativeScale(reader.transform.lossyScale, consoleTr.lossyScale);
                        _hadCampaignFloppyReader = true;
                        Plugin.Log.LogInfo($"Found Campaign OS_FloppyReader template in level '{lvlHolder.id}' (reader='{reader.name}').");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first upgrade console root in any level prefab whose name contains neither
        /// "endless" nor "perkonly" and whose computer's desktop data holds the save app. Unlike
        /// the reader locator, this one logs a warning when nothing is found.
        /// </summary>
        private static void LocateCampaignConsoleTemplate()
        {
            var databases = GetAssetDatabases();
            if (databases == null) return;

            foreach (var holder in databases)
            {
                if (holder?.database?.levelAssets == null) continue;
                foreach (var lvlHolder in holder.database.levelAssets)
                {
                    if (lvlHolder == null || lvlHolder.level == null) continue;

                    var computers = lvlHolder.level.GetComponentsInChildren<OS_Computer_Interface>(true);
                    foreach (var comp in computers)
                    {
                        if (comp == null || comp.desktopData == null) continue;
                        var consoleRoot = EndlessHelpers.FindUpgradeConsoleRoot(comp);
                        if (consoleRoot == null) continue;

                        string n = consoleRoot.name;
                        if (n.IndexOf("endless", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            n.IndexOf("perkonly", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;

                        if (FindSaveAppInDiskData(comp.desktopData) != null)
                        {
                            _cachedCampaignConsoleRoot = consoleRoot;
                            _hadCampaignConsoleRoot = true;
                            Plugin.Log.LogInfo($"Found Campaign console template '{n}' in level '{lvlHolder.id}'.");
                            return;
                        }
                    }
                }
            }
            Plugin.Log.LogWarning("Could not locate Campaign Prop_UpgradeConsole_Main template.");
        }

        /// <summary>
        /// Divides axis by axis. Where a parent axis is near zero, the child value is kept
        /// unchanged instead of dividing; for example, child (2,3,1) over parent (0.5,0,1) gives
        /// (4,3,1).
        /// </summary>
        private static Vector3 ComputeRelativeScale(Vector3 childLossy, Vector3 parentLossy)
        {
            float sx = Mathf.Abs(parentLossy.x) > 0.0001f ? childLossy.x / parentLossy.x : childLossy.x;
            float sy = Mathf.Abs(parentLossy.y) > 0.0001f ? childLossy.y / parentLossy.y : childLossy.y;
            float sz = Mathf.Abs(parentLossy.z) > 0.0001f ? childLossy.z / parentLossy.z : childLossy.z;
            return new Vector3(sx, sy, sz);
        }
    }
}
