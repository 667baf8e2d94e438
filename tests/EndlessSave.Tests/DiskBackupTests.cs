/*
 * Tests how the plugin prepares Endless terminals when OS_Computer_Interface.Start runs, and how
 * disk saves made on them secure a room. Helpers build disk data, save-app files whose window
 * holds an App_SavePage, floppy readers, extra Endless terminals in new levels, and asset
 * databases registered with CL_AssetManager. AddCampaignLevel supplies a campaign console that is
 * the model for cloned readers and for console looks. Each test calls Start on a terminal built by
 * GameWorld or here, then checks the computer ID, the facility, the chosen reader, the hidden
 * blockers, the desktop contents or the safe flag.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using FileInfo = OS_Filesystem.FileInfo;
using SaveType = CL_SaveManager.SaveState.SaveType;

namespace EndlessSave.Tests
{
    public class DiskBackupTests : GameWorld
    {
        /// <summary>
        /// The Prop_UpgradeConsole_Endless object that GameWorld puts in BreakRoom_01; readers,
        /// blockers and screens added under it count as parts of that console.
        /// </summary>
        private Transform Console => Terminal.transform.parent;

        private static OS_DiskData Disk(params FileInfo[] files)
        {
            var disk = ScriptableObject.CreateInstance<OS_DiskData>();
            disk.files.AddRange(files);
            return disk;
        }

        /// <summary>
        /// The window asset gets a child Page carrying App_SavePage, which is what the tests use as
        /// the save app template, whether it is listed in a file asset, on a disk or only loaded.
        /// </summary>
        private static FileInfo SaveAppFile(string name)
        {
            var window = new GameObject("Window_" + name).AddComponent<OS_Window>();
            Child("Page", window.transform).AddComponent<App_SavePage>();
            return new FileInfo { name = name, windowAsset = window };
        }

        /// <summary>
        /// Places the reader x metres along the parent's x axis; a null link leaves the reader
        /// unclaimed, which matters for the nearest-reader rule.
        /// </summary>
        private static OS_FloppyReader Reader(Transform parent, float x, OS_Computer_Interface link = null)
        {
            var reader = Child("FloppyReader", parent, new Vector3(x, 0f, 0f)).AddComponent<OS_FloppyReader>();
            reader.computerInterface = link;
            return reader;
        }

        /// <summary>
        /// Adds a 50m level whose bottom is at the given height, with an Endless console and a
        /// terminal at its origin and an empty desktop, so the terminal sits at (0, bottom, 0).
        /// </summary>
        private OS_Computer_Interface EndlessTerminal(string levelName, float bottom)
        {
            var terminal = Child("Terminal", Child("Prop_UpgradeConsole_Endless", AddLevel(levelName, bottom).transform).transform).AddComponent<OS_Computer_Interface>();
            terminal.desktopData = Disk();
            return terminal;
        }

        /// <summary>
        /// A null level registers only facilities; the level entry's id is the level's GameObject
        /// name.
        /// </summary>
        private static void AddDatabase(M_Level level, params Facility[] facilities)
        {
            var database = ScriptableObject.CreateInstance<WKAssetDatabase>();
            if (level != null) database.levelAssets.Add(new WKAssetDatabase.LevelAsset { id = level.name, level = level });
            database.facilityAssets.AddRange(facilities);
            CL_AssetManager.AddDatabase(database);
        }

        private static Facility Facility(string id)
        {
            var facility = ScriptableObject.CreateInstance<Facility>();
            facility.id = id;
            return facility;
        }

        private static Material Material(string name) => new Material { name = name };

        /// <summary>
        /// A campaign level asset: an upgrade console at (10, 0, 0) whose terminal's desktop holds
        /// the save app and whose active reader sits at (0.5, 0.2, 0) from the terminal, with a
        /// screen renderer and an icon sprite.
        /// </summary>
        private static void AddCampaignLevel()
        {
            // Built with new GameObject rather than AddLevel, so this level is not in the world's
            // branch and can be reached only through the database registered below.
            M_Level level = new GameObject("Campaign_01").AddComponent<M_Level>();
            GameObject console = Child("Prop_UpgradeConsole_Main", level.transform, new Vector3(10f, 0f, 0f));
            var terminal = Child("Terminal", console.transform).AddComponent<OS_Computer_Interface>();
            terminal.desktopData = Disk(SaveAppFile("Campaign Backup"));
            var reader = Child("FloppyReader", terminal.transform, new Vector3(0.5f, 0.2f, 0f)).AddComponent<OS_FloppyReader>();
            reader.computerInterface = terminal;
            reader.active = true;
            GameObject screen = Child("Screen", console.transform);
            screen.AddComponent<MeshRenderer>().sharedMaterials = new[] { Material("Campaign_Screen") };
            screen.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Campaign_Mesh" };
            Child("Icon", Child("Panel", console.transform).transform).AddComponent<SpriteRenderer>().sprite = new Sprite { name = "Campaign_Icon" };
            AddDatabase(level);
        }

        [Fact]
        public void Starting_an_Endless_terminal_gives_it_an_id_a_facility_and_its_live_floppy_reader()
        {
            // LAB is listed before GLOBAL, yet the unknown MISSING id is expected to become
            // GLOBAL, so this fallback is not simply the first facility, as it is for the save
            // page.
            AddDatabase(null, Facility("LAB"), Facility("GLOBAL"));
            Terminal.facilityID = "MISSING";
            GameObject mount = Child("ReaderMount", Console);
            // The reader starts unlinked, under an inactive mount, with its collider off; Start is
            // expected to make it active in the hierarchy, active, collidable and linked.
            mount.SetActive(false);
            OS_FloppyReader reader = Reader(mount.transform, 0.3f);
            var collider = reader.gameObject.AddComponent<Collider>();
            collider.enabled = false;
            // The blocker is 0.1 from the reader at (0.3, 0, 0) and carries the InteractBlocker
            // tag, well inside 0.8m, so it is expected to be hidden.
            GameObject blocker = Child("Blocker", Console, new Vector3(0.3f, 0.1f, 0f));
            blocker.AddComponent<ObjectTagger>().tags.Add("InteractBlocker");

            Terminal.Start();

            // The computer ID is the name of the terminal's level.
            Assert.Equal("BreakRoom_01", Terminal.computerID);
            Assert.Equal("GLOBAL", Terminal.facilityID);
            Assert.True(reader.gameObject.activeInHierarchy && reader.active && collider.enabled);
            Assert.Same(Terminal, reader.computerInterface);
            Assert.False(blocker.activeSelf);
        }

        [Fact]
        public void A_terminal_without_a_reader_gets_the_campaign_reader_at_its_pose_and_the_campaign_console_looks()
        {
            AddCampaignLevel();
            // This console has no reader at all, so one is cloned from the campaign level; Screen
            // and Panel/Icon mirror paths under the campaign console, while RedX has no
            // counterpart.
            GameObject screen = Child("Screen", Console);
            var screenRenderer = screen.AddComponent<MeshRenderer>();
            screenRenderer.sharedMaterials = new[] { Material("Endless_Screen") };
            var screenMesh = screen.AddComponent<MeshFilter>();
            var icon = Child("Icon", Child("Panel", Console).transform).AddComponent<SpriteRenderer>();
            var redX = Child("RedX", Console).AddComponent<SpriteRenderer>();

            Terminal.Start();

            OS_FloppyReader clone = Terminal.GetComponentInChildren<OS_FloppyReader>(true);
            Assert.Equal("EndlessSave_FloppyReader", clone.name);
            // The campaign reader sits at (0.5, 0.2, 0) under its own terminal, and the clone is
            // expected at that same local position under this terminal.
            Assert.Equal(new Vector3(0.5f, 0.2f, 0f), clone.transform.localPosition);
            Assert.True(clone.active);
            Assert.Same(Terminal, clone.computerInterface);
            Assert.Equal("Campaign_Screen", screenRenderer.sharedMaterials.Single().name);
            Assert.Equal("Campaign_Mesh", screenMesh.sharedMesh.name);
            Assert.Equal("Campaign_Icon", icon.sprite.name);
            // RedX matches no path in the campaign console, so its renderer is expected to be
            // switched off.
            Assert.False(redX.enabled);
        }

        [Fact]
        public void Console_visuals_match_by_relative_path_only()
        {
            AddCampaignLevel();
            // Body/Screen is not the campaign console's Screen path; it is expected to keep its
            // own material and stay enabled, while the unmatched Lamp directly under the console
            // is expected to be disabled.
            var nested = Child("Screen", Child("Body", Console).transform).AddComponent<MeshRenderer>();
            nested.sharedMaterials = new[] { Material("Endless_Screen") };
            var crossed = Child("Lamp", Console).AddComponent<MeshRenderer>();
            crossed.sharedMaterials = new[] { Material("Cross_Mat") };

            Terminal.Start();

            Assert.Equal("Endless_Screen", nested.sharedMaterials.Single().name);
            Assert.True(nested.enabled);
            Assert.False(crossed.enabled);
        }

        [Fact]
        public void Only_upgrade_console_or_safe_area_terminals_in_Endless_with_disk_saves_on_are_prepared()
        {
            // This terminal has no upgrade console above it, so it is left alone until the hall
            // becomes a safe area; a second Start then gives it the level name.
            var hallTerminal = Child("Terminal", Hall.transform).AddComponent<OS_Computer_Interface>();
            hallTerminal.desktopData = Disk();
            hallTerminal.Start();
            Assert.Null(hallTerminal.computerID);
            Hall.safeArea = true;
            hallTerminal.Start();
            Assert.Equal("Hall_01", hallTerminal.computerID);

            // With disk saves off in Endless, the break-room terminal gets no ID either.
            EndlessSaveConfig.EnableDiskSavesInEndless.Value = false;
            Terminal.Start();
            Assert.Null(Terminal.computerID);
            EndlessSaveConfig.EnableDiskSavesInEndless.Value = true;
            // A loaded disk holding a save app exists before the campaign run, so a missing
            // template does not explain the skip; the desktop disk must also stay the same object.
            Disk(SaveAppFile("Backup"));
            OS_DiskData desktop = Terminal.desktopData;
            Mode("Campaign").StartFreshGamemode();
            Terminal.Start();
            Assert.Null(Terminal.computerID);
            Assert.Same(desktop, Terminal.desktopData);
        }

        [Fact]
        public void The_reader_is_the_linked_one_else_the_nearest_unlinked_within_4m_else_one_under_the_console()
        {
            // The linked reader is 3.5 away and the unlinked one only 1 away; the link wins
            // regardless of distance.
            OS_FloppyReader linked = Reader(BreakRoom.transform, 3.5f, Terminal), near = Reader(BreakRoom.transform, 1f);
            Terminal.Start();
            Assert.True(linked.active);
            Assert.False(near.active);

            OS_Computer_Interface second = EndlessTerminal("BreakRoom_02", 150f);
            // The second terminal is at (0, 150, 0), so each reader's distance from it is its x:
            // the reader at 1 is claimed by the first terminal, and the one at 2 is the nearest
            // free reader, ahead of those at 3 and 4.
            Transform level = second.transform.parent.parent;
            OS_FloppyReader taken = Reader(level, 1f, Terminal), far = Reader(level, 4f), nearest = Reader(level, 2f), next = Reader(level, 3f);
            second.Start();
            Assert.True(nearest.active);
            Assert.Same(second, nearest.computerInterface);
            Assert.False(taken.active || far.active || next.active);

            OS_Computer_Interface third = EndlessTerminal("BreakRoom_03", 200f);
            // This reader is 6 away, beyond the 4m search, but it is under the third terminal's
            // console and so is still used.
            OS_FloppyReader underConsole = Reader(third.transform.parent, 6f);
            third.Start();
            Assert.True(underConsole.active);
        }

        [Fact]
        public void Blockers_go_when_tagged_within_0_8m_or_named_within_0_65m_with_a_collider_or_named_for_the_slot()
        {
            // The reader is at the console origin, so each blocker's distance from it equals its
            // x.
            OS_FloppyReader reader = Reader(Console, 0f, Terminal);
            GameObject Blocker(string name, float x, bool collider = false, string tag = null)
            {
                GameObject go = Child(name, Console, new Vector3(x, 0f, 0f));
                if (collider) go.AddComponent<Collider>();
                if (tag != null) go.AddComponent<ObjectTagger>().tags.Add(tag);
                return go;
            }
            // Tagged: 0.7 is inside 0.8 and is hidden, 0.9 stays. LockPlate with a collider: 0.5
            // is inside 0.65 and is hidden, 0.7 stays.
            GameObject taggedNear = Blocker("Guard", 0.7f, tag: "InteractBlocker"), taggedFar = Blocker("Guard", 0.9f, tag: "InteractBlocker");
            GameObject plateNear = Blocker("LockPlate", 0.5f, collider: true), plateFar = Blocker("LockPlate", 0.7f, collider: true);
            // Cover is near but has no collider, so it stays; SaveSlotCover is 2 away yet is
            // hidden for its name.
            GameObject bareCover = Blocker("Cover", 0.5f), slotCover = Blocker("SaveSlotCover", 2f);
            // CoverLight is 0.2 away and has a collider, but as a CL_ToggleButton it is expected
            // to stay.
            GameObject lightButton = Blocker("CoverLight", 0.2f, collider: true);
            lightButton.AddComponent<CL_ToggleButton>();

            Terminal.Start();

            Assert.False(taggedNear.activeSelf || plateNear.activeSelf || slotCover.activeSelf);
            Assert.True(taggedFar.activeSelf && plateFar.activeSelf && bareCover.activeSelf && lightButton.activeSelf);
            Assert.True(reader.gameObject.activeSelf);
        }

        [Fact]
        public void An_Endless_reader_stays_interactable_unless_it_is_busy()
        {
            OS_FloppyReader reader = Reader(Console, 0.3f, Terminal);
            reader.active = true;
            // Before the reader has been pressed, SetInteractable(false) leaves active set, and
            // CanInteract stays true even after active is cleared by hand.
            reader.SetInteractable(false);
            Assert.True(reader.active);
            reader.active = false;
            Assert.True(reader.CanInteract());

            // hasBeenPressed is private, so it is set by reflection to mark the reader busy;
            // SetInteractable(false) then takes effect.
            AccessTools.Field(typeof(OS_FloppyReader), "hasBeenPressed").SetValue(reader, true);
            reader.SetInteractable(false);
            Assert.False(reader.active);
            Assert.False(reader.CanInteract());
        }

        [Fact]
        public void The_desktop_gets_the_save_app_once_on_a_runtime_disk_that_the_next_world_destroys()
        {
            var asset = ScriptableObject.CreateInstance<OS_FileDataAsset>();
            asset.fileInfo = SaveAppFile("Backup App");
            // Notes sits at (-120, -60), and the app is expected 50 below it, at (-120, -110).
            Terminal.desktopData.files.Add(new FileInfo { name = "Notes", position = new Vector2(-120f, -60f) });
            OS_DiskData original = Terminal.desktopData;

            Terminal.Start();
            // The second Start must not add a second copy of the app.
            Terminal.Start();

            List<FileInfo> desktop = Terminal.GetComponent<OS_Manager>().filesystem.desktop;
            Assert.Equal(new[] { "Notes", "Backup App" }, desktop.Select(f => f.name));
            Assert.Equal(new Vector2(-120f, -110f), desktop[1].position);
            // The original disk still holds only Notes, so the app went onto a copy made at
            // runtime, which the next World.Initialize is expected to destroy.
            Assert.Single(original.files);
            OS_DiskData runtime = Terminal.desktopData;
            World.Initialize();
            Assert.True(runtime == null);
        }

        [Fact]
        public void The_save_app_goes_to_the_first_spot_35_units_clear_of_every_icon_where_it_is_shown()
        {
            // Only a loose save page exists, which is enough for the app to be placed; this test
            // checks its position only.
            SaveAppFile("Backup");
            var listed = ScriptableObject.CreateInstance<OS_FileDataAsset>();
            listed.fileInfo = new FileInfo { position = new Vector2(-120f, -160f) };
            // The third icon uses its asset's position, so it shows at (-120, -160) rather than
            // (300, 300); the fourth overrides its asset and shows at (-50, -30).
            Terminal.desktopData.files.AddRange(new[]
            {
                new FileInfo { position = new Vector2(-120f, -60f) },
                new FileInfo { position = new Vector2(-100f, -110f) },
                new FileInfo { position = new Vector2(300f, 300f), fileDataAsset = listed },
                new FileInfo { position = new Vector2(-50f, -30f), fileDataAsset = listed, overrideDataAssetPosition = true },
            });
            Terminal.Start();
            // (-50, -80) is 50 below the last icon and at least 35 from every shown icon, for
            // example about 58 from (-100, -110); 50 below the first icon, (-120, -110) would be
            // only 20 from (-100, -110).
            Assert.Equal(new Vector2(-50f, -80f), Terminal.GetComponent<OS_Manager>().filesystem.desktop.Last().position);
        }

        [Fact]
        public void The_save_app_template_comes_from_a_file_asset_then_a_disk_then_any_loaded_save_page()
        {
            FileInfo fromAsset = SaveAppFile("Asset App"), fromDisk = SaveAppFile("Disk App");
            // Neither the asset nor the disk is attached to a terminal; each source is found among
            // the loaded objects.
            ScriptableObject.CreateInstance<OS_FileDataAsset>().fileInfo = fromAsset;
            Disk(fromDisk);
            SaveAppFile("Loose");
            string AppOnNewTerminal()
            {
                var terminal = Child("Terminal", Console).AddComponent<OS_Computer_Interface>();
                terminal.desktopData = Disk();
                terminal.Start();
                return terminal.GetComponent<OS_Manager>().filesystem.desktop.Single().name;
            }

            Assert.Equal("Asset App", AppOnNewTerminal());
            // Destroying a template's window removes that source, so the next new terminal falls
            // back to the following one.
            Object.Destroy(fromAsset.windowAsset.gameObject);
            Assert.Equal("Disk App", AppOnNewTerminal());
            Object.Destroy(fromDisk.windowAsset.gameObject);
            // With only the loose window left, the app is expected to be named Biological Backup,
            // not Loose.
            Assert.Equal("Biological Backup", AppOnNewTerminal());
        }

        [Fact]
        public void A_disk_save_secures_the_break_room_at_once_and_recycling_it_unsecures_it_but_the_run_stays_marked()
        {
            // With a disk required, entering the break room at 60m no longer secures it by itself.
            EndlessSaveConfig.RequireDiskToSecureZone.Value = true;
            Terminal.Start();
            Walk(60f);
            Assert.False(CL_GameManager.IsSafe());
            var app = Child("SavePage", Terminal.transform).AddComponent<App_SavePage>();

            app.AddSave();
            // The save state is keyed by the terminal's computer ID, BreakRoom_01, and the first
            // save gives an amount of 1.
            Assert.Equal(1, CL_SaveManager.GetSaveStateByID("BreakRoom_01", SaveType.Disk).amount);
            Assert.True(CL_GameManager.IsSafe());
            app.RecycleSaveState();
            Assert.False(CL_GameManager.IsSafe());
            // Finishing posts no leaderboard score even though the room is no longer secured, so
            // the run stays marked after the save.
            Endless.Finish();
            Assert.Empty(SteamManager.SteamLeaderboardApi.postedScores);
        }

        [Fact]
        public void A_migrated_save_secures_the_room_and_Iron_Knuckle_lets_saves_through_when_allowed()
        {
            EndlessSaveConfig.RequireDiskToSecureZone.Value = true;
            Endless.ironKnuckle = true;
            EndlessSaveConfig.AllowInIronKnuckle.Value = true;
            // BreakRoom_02 spans 150-200m; a save there does not secure BreakRoom_01, where the
            // player stands at 60m.
            OS_Computer_Interface other = EndlessTerminal("BreakRoom_02", 150f);
            other.Start();
            Terminal.Start();
            Child("SavePage", other.transform).AddComponent<App_SavePage>().AddSave();
            Walk(60f);
            Assert.False(CL_GameManager.IsSafe());

            // Migrating onto this room's terminal secures the room at once.
            Child("SavePage", Terminal.transform).AddComponent<App_SavePage>().MigrateFromSaveState();
            Assert.True(CL_GameManager.IsSafe());
            EndlessSaveConfig.AllowInIronKnuckle.Value = false;
            Child("SavePage", other.transform).AddComponent<App_SavePage>().AddSave();
            // Null shows both that the migration moved the earlier state off BreakRoom_02 and
            // that, once Iron Knuckle is no longer allowed, the new save was refused.
            Assert.Null(CL_SaveManager.GetSaveStateByID("BreakRoom_02", SaveType.Disk));
        }

        [Fact]
        public void The_save_app_falls_back_to_the_first_facility_in_Endless_only()
        {
            AddDatabase(null, Facility("LAB"), Facility("DEPOT"));
            var app = Child("SavePage", Terminal.transform).AddComponent<App_SavePage>();
            // The terminal was never started, so the page falls back to the first registered
            // facility, LAB.
            Assert.Equal("LAB", app.GetFacility().id);
            Mode("Campaign").StartFreshGamemode();
            Assert.Null(app.GetFacility());
        }

        [Fact]
        public void Loading_a_backup_in_Endless_re_evaluates_the_room_and_marks_the_run()
        {
            Walk(60f);
            CL_GameManager.SetSafe(false);
            // A backup load followed by LoadUnload re-checks the room the player stands in, so the
            // flag turned off by hand is set again.
            Saves.LoadSave(new CL_SaveManager.SaveState { type = SaveType.Backup, amount = 1 }, new CL_SaveManager.SessionSave());
            World.LoadUnload();
            Assert.True(CL_GameManager.IsSafe());
            // As after a disk save, finishing posts no score.
            Endless.Finish();
            Assert.Empty(SteamManager.SteamLeaderboardApi.postedScores);
        }
    }
}
