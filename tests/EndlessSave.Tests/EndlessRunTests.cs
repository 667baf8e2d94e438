/*
 * Tests the safe-zone flag and the session saves the plugin manages in an Endless run, on
 * GameWorld's hall at 0-50m, break room at 50-100m and second hall at 100-150m. Walk and SecuredAt
 * move the player and let WorldLoader.LoadUnload re-evaluate the room, and config entries are
 * flipped between checks to cover each setting. The session tests save with SaveSession, restore
 * with LoadSession and World.Initialize, and check the file on disk, the restored values, and the
 * save's area name and level list.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EndlessSave.Tests
{
    public class EndlessRunTests : GameWorld
    {
        [Fact]
        public void Entering_a_break_room_secures_the_zone_and_a_hall_breaks_it()
        {
            // 60m lies inside BreakRoom_01 and 110m inside Hall_02.
            Walk(60f);
            Assert.True(CL_GameManager.IsSafe());
            Walk(110f);
            Assert.False(CL_GameManager.IsSafe());
        }

        [Fact]
        public void No_zone_is_secured_for_a_dead_player_an_ended_run_a_competitive_mode_or_Iron_Knuckle()
        {
            // Saving anywhere is on, so the room type plays no part; each case is set, checked and
            // undone before the next one.
            EndlessSaveConfig.AllowSaveAnywhere.Value = true;
            Player.dead = true;
            Assert.False(SecuredAt(60f));
            Player.dead = false;
            CL_GameManager.runHasEnded = true;
            Assert.False(SecuredAt(60f));
            CL_GameManager.runHasEnded = false;
            Endless.competitive = true;
            Assert.False(SecuredAt(60f));
            Endless.competitive = false;
            Endless.ironKnuckle = true;
            Assert.False(SecuredAt(60f));
            EndlessSaveConfig.AllowInIronKnuckle.Value = true;
            // Iron Knuckle blocks securing only until AllowInIronKnuckle is set.
            Assert.True(SecuredAt(60f));
        }

        [Fact]
        public void Outside_Endless_the_flag_is_left_to_the_game()
        {
            Mode("Campaign").StartFreshGamemode();
            // In a campaign, a flag set by hand survives walking into a hall.
            CL_GameManager.SetSafe(true);
            Walk(110f);
            Assert.True(CL_GameManager.IsSafe());
            // HardEndless counts by its name even though isEndless is false, and Survival counts
            // once it is tagged endless.
            Assert.True(EndlessHelpers.IsEndlessMode(Mode("HardEndless")));
            M_Gamemode tagged = Mode("Survival");
            tagged.tags.Add("endless");
            Assert.True(EndlessHelpers.IsEndlessMode(tagged));
        }

        [Fact]
        public void Which_rooms_are_secured_follows_the_settings()
        {
            EndlessSaveConfig.AllowSaveAnywhere.Value = true;
            Assert.True(SecuredAt(110f));
            EndlessSaveConfig.AllowSaveAnywhere.Value = false;
            EndlessSaveConfig.AutoSecureBreakRooms.Value = false;
            Assert.False(SecuredAt(60f));

            EndlessSaveConfig.RequireDiskToSecureZone.Value = true;
            EndlessSaveConfig.AutoSecureBreakRooms.Value = true;
            Assert.False(SecuredAt(60f));
            // A disk save on the room's terminal lets the room be secured again, until disk saves
            // in Endless are turned off.
            Child("SavePage", Terminal.transform).AddComponent<App_SavePage>().AddSave();
            Assert.True(SecuredAt(60f));
            EndlessSaveConfig.EnableDiskSavesInEndless.Value = false;
            Assert.False(SecuredAt(60f));
        }

        [Fact]
        public void A_break_room_is_a_safe_area_or_holds_an_upgrade_console_terminal_but_is_no_intro()
        {
            Assert.False(EndlessHelpers.IsBreakRoomOrSafeArea(Hall));
            Hall.safeArea = true;
            Assert.True(EndlessHelpers.IsBreakRoomOrSafeArea(Hall));

            // Here the terminal is nested under Mount/Screen inside the console rather than
            // sitting directly under it, and the level is not counted as a break room.
            M_Level deep = AddLevel("Hall_03", 150f);
            GameObject mount = Child("Mount", Child("Prop_UpgradeConsole_Endless", deep.transform).transform);
            Child("Terminal", Child("Screen", mount.transform).transform).AddComponent<OS_Computer_Interface>();
            Assert.False(EndlessHelpers.IsBreakRoomOrSafeArea(deep));

            // Renamed BreakRoom_Intro, the room no longer counts, though its console is unchanged.
            BreakRoom.levelName = "BreakRoom_Intro";
            Assert.False(EndlessHelpers.IsBreakRoomOrSafeArea(BreakRoom));
        }

        [Fact]
        public void Opening_the_pause_menu_resyncs_the_flag_so_Save_and_Quit_shows_only_when_secured()
        {
            Walk(60f);
            var toggle = new GameObject("SafeToggle").AddComponent<UI_SafeToggle>();
            GameObject saveAndQuit = Child("SaveAndQuit", toggle.transform);
            // The player is moved into Hall_02 without LoadUnload, so only OnEnable can have
            // turned the flag off and hidden SaveAndQuit.
            Player.transform.position = new Vector3(0f, 110f, 0f);
            toggle.OnEnable();
            Assert.False(saveAndQuit.activeSelf);
            Assert.False(CL_GameManager.IsSafe());
        }

        [Fact]
        public void Entering_a_break_room_auto_saves_except_for_the_first_room_after_a_load()
        {
            EndlessSaveConfig.AutoSaveOnEnterBreakRoom.Value = true;
            Walk(60f);
            Assert.True(File.Exists(SessionFile));

            // After a load, the first break room entered is skipped, so the deleted file stays
            // gone until the player leaves for the hall and comes back.
            Saves.LoadSession();
            World.Initialize();
            File.Delete(SessionFile);
            Walk(60f);
            Assert.False(File.Exists(SessionFile));
            Walk(110f);
            Walk(60f);
            Assert.True(File.Exists(SessionFile));
        }

        [Fact]
        public void Save_and_quit_names_the_area_and_queues_the_levels_from_the_room_the_player_is_in()
        {
            Walk(60f);
            // The current level is set to Hall_02, but the save follows the player's position at
            // 60m.
            World.currentBranch.currentLevel = World.currentBranch.levels[2];
            Saves.SaveSession(false);

            CL_SaveManager.SessionSave data = CL_SaveManager.LoadSessionFromFile("endless");
            Assert.Equal("BreakRoom_01 (60m)", data.saveName);
            Assert.Equal("Endless", data.gamemode);
            // The branch holds Hall_01, BreakRoom_01 and Hall_02 in that order, and the queued
            // list starts at the player's room.
            Assert.Equal(new[] { "BreakRoom_01", "Hall_02" }, data.saveState.levelGenerationList.Select(l => l.level));
        }

        [Fact]
        public void The_area_name_takes_the_first_name_the_room_has_and_one_distance_label()
        {
            // The (40m) label is dropped from the passed name and 152.6 rounds to 153; a name left
            // empty becomes Endless, and a negative height becomes 0m.
            Assert.Equal("Depot (153m)", EndlessHelpers.BuildEndlessSaveAreaName(null, "Depot (40m)", 152.6f));
            Assert.Equal("Endless (0m)", EndlessHelpers.BuildEndlessSaveAreaName(null, "(40m)", -5f));
            // With a level, the level's own names win over the passed one; adding them one at a
            // time shows levelName, then subregion, region and saveName, each overriding the one
            // before.
            Assert.Equal("Hall_01 (10m)", EndlessHelpers.BuildEndlessSaveAreaName(Hall, "Unknown", 10f));
            Hall.subRegion = ScriptableObject.CreateInstance<M_Subregion>();
            Hall.subRegion.subregionName = "Pipes";
            Assert.Equal("Pipes (10m)", EndlessHelpers.BuildEndlessSaveAreaName(Hall, "Null", 10f));
            Hall.region = ScriptableObject.CreateInstance<M_Region>();
            Hall.region.regionName = "Rust";
            Assert.Equal("Rust (10m)", EndlessHelpers.BuildEndlessSaveAreaName(Hall, " ", 10f));
            Hall.saveName = "Silo";
            Assert.Equal("Silo (10m)", EndlessHelpers.BuildEndlessSaveAreaName(Hall, null, 10f));
        }

        [Fact]
        public void Continue_restores_seed_best_distance_ascent_height_target_and_death_floor()
        {
            // playerAscent and heightTarget are private, so they are reached through reflection.
            var ascent = AccessTools.Field(typeof(CL_GameManager), "playerAscent");
            var floor = new GameObject("DeathFloor").AddComponent<DEN_DeathFloor>();
            floor.active = true;
            floor.playerStartHeight = 20f;
            Walk(60f);
            GMan.SetPlayerBestTravelDistance(123f);
            ascent.SetValue(GMan, 7f);
            Saves.SaveSession(false);

            GMan.SetPlayerBestTravelDistance(0f);
            ascent.SetValue(GMan, 0f);
            // Each value is cleared after saving, so every assertion below shows a value brought
            // back by the load.
            World.seed = 0;
            floor.active = false;
            Saves.LoadSession();
            World.Initialize();

            Assert.Equal(77, World.seed);
            Assert.Equal(123f, GMan.GetPlayerBestTravelDistance());
            Assert.Equal(7f, ascent.GetValue(GMan));
            // 150 equals the top of Hall_02: 100m plus its 50m height.
            Assert.Equal(150f, AccessTools.Field(typeof(WorldLoader), "heightTarget").GetValue(World));
            Assert.True((bool)AccessTools.Field(typeof(DEN_DeathFloor), "hasStarted").GetValue(floor));
            // With DeleteSessionOnLoad at its default, the file is kept.
            Assert.True(File.Exists(SessionFile));
        }

        [Fact]
        public void Without_a_best_the_travel_distance_is_restored_and_DeleteSessionOnLoad_removes_the_file()
        {
            EndlessSaveConfig.DeleteSessionOnLoad.Value = true;
            Walk(60f);
            Saves.SaveSession(false);
            Saves.LoadSession();
            // No best distance had been set, so the 60m walked is expected as the best.
            Assert.Equal(60f, GMan.GetPlayerBestTravelDistance());
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public void Continuing_without_a_session_file_for_the_mode_and_difficulty_warns_and_clears_the_flags()
        {
            Endless.hardMode = true;
            // In hard mode the file is named endless-hardmode-save.session, while the
            // normal-difficulty load looks for endless-save.session.
            Saves.SaveSession(false);
            Assert.True(File.Exists("endless-hardmode-save.session"));
            Endless.hardMode = false;
            CL_SaveManager.isSessionSave = CL_SaveManager.isSavedRun = true;

            // Logged captures console output; both flags are expected to be cleared after the file
            // is not found.
            string log = Logged(() => Saves.LoadSession());
            Assert.Contains("Endless session file 'endless-save.session' not found", log);
            Assert.False(CL_SaveManager.isSessionSave);
            Assert.False(CL_SaveManager.isSavedRun);
        }
    }
}
