/*
 * Base class that every test class derives from. xUnit builds a new instance for each test, so the
 * constructor resets files and statics and builds the world, and Dispose tears it down. Helpers
 * add levels to the current branch, parent new objects, move the player through LoadUnload and
 * capture console output.
 */
using System;
using System.IO;
using EndlessSave;
using UnityEngine;
using Xunit;

// Harmony patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EndlessSave.Tests
{
    /// <summary>
    /// Each test starts with the plugin loaded by AddComponent, as the loader does, at its default
    /// settings, and a fresh Endless run in a world of a hall (0-50m), a break room holding an
    /// upgrade console terminal (50-100m) and a second hall (100-150m). Disposing destroys
    /// everything, which unloads the plugin.
    /// </summary>
    public abstract class GameWorld : IDisposable
    {
        /// <summary>
        /// The session file for normal-difficulty Endless; hard mode writes to another name.
        /// </summary>
        protected const string SessionFile = "endless-save.session";
        protected static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "EndlessSave.cfg");
        protected readonly GameObject PluginObject;
        protected readonly M_Gamemode Endless = Mode("Endless", endless: true);
        protected readonly CL_GameManager GMan;
        protected readonly CL_SaveManager Saves;
        protected readonly WorldLoader World;
        protected readonly ENT_Player Player;
        protected readonly M_Level Hall, BreakRoom;
        protected readonly OS_Computer_Interface Terminal;

        protected GameWorld()
        {
            // Config and session files are removed before the plugin loads, so it reads no
            // settings or sessions left by an earlier test.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            foreach (string file in Directory.GetFiles(".", "*.session")) File.Delete(file);
            // Posted leaderboard scores are static and would otherwise carry over between tests.
            SteamManager.SteamLeaderboardApi.postedScores.Clear();
            PluginObject = LoadPlugin();

            var game = new GameObject("Game");
            GMan = game.AddComponent<CL_GameManager>();
            Saves = game.AddComponent<CL_SaveManager>();
            World = game.AddComponent<WorldLoader>();
            Player = new GameObject("Player").AddComponent<ENT_Player>();
            // The branch must exist before AddLevel, which appends to it.
            World.currentBranch = new WorldLoader.BranchInfo();
            Hall = AddLevel("Hall_01", 0f);
            BreakRoom = AddLevel("BreakRoom_01", 50f);
            GameObject console = Child("Prop_UpgradeConsole_Endless", BreakRoom.transform);
            Terminal = Child("Terminal", console.transform).AddComponent<OS_Computer_Interface>();
            Terminal.desktopData = ScriptableObject.CreateInstance<OS_DiskData>();
            AddLevel("Hall_02", 100f);

            // The seed is set after the fresh start and before Initialize; the continue test
            // expects 77 back.
            Endless.StartFreshGamemode();
            World.seed = 77;
            World.Initialize();
        }

        public void Dispose()
        {
            // Destroys every loaded object, the plugin included, so the next test starts from
            // nothing.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
        }

        protected static GameObject LoadPlugin()
        {
            var go = new GameObject("BepInEx_Manager");
            go.AddComponent<Plugin>();
            return go;
        }

        protected static M_Gamemode Mode(string name, bool endless = false)
        {
            var mode = ScriptableObject.CreateInstance<M_Gamemode>();
            mode.gamemodeName = name;
            mode.isEndless = endless;
            return mode;
        }

        protected M_Level AddLevel(string name, float bottom)
        {
            M_Level level = new GameObject(name).AddComponent<M_Level>();
            level.levelName = name;
            level.height = 50f;
            level.transform.position = new Vector3(0f, bottom, 0f);
            // The index is the count before adding, so Hall_01 is 0, BreakRoom_01 is 1 and Hall_02
            // is 2.
            World.currentBranch.levels.Add(new WorldLoader.LevelInfo(level, World.currentBranch.levels.Count));
            return level;
        }

        protected static GameObject Child(string name, Transform parent, Vector3 localPosition = default)
        {
            var go = new GameObject(name);
            go.transform.parent = parent;
            go.transform.localPosition = localPosition;
            return go;
        }

        protected void Walk(float height)
        {
            Player.transform.position = new Vector3(0f, height, 0f);
            World.LoadUnload();
        }

        /// <summary>
        /// Walks in from the first hall with the flag off and tells whether the room at that
        /// height secured the zone.
        /// </summary>
        protected bool SecuredAt(float height)
        {
            // Starting in Hall_01 at 10m makes the next walk an entry into the target room.
            Walk(10f);
            CL_GameManager.SetSafe(false);
            Walk(height);
            return CL_GameManager.IsSafe();
        }

        protected static string Logged(Action action)
        {
            // Output is restored in finally, so an action that throws does not leave console
            // output captured.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }
    }
}
