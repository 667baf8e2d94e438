// The start: does the plugin loader's part (BepInEx adds the plugin to a GameObject, which binds
// its config and applies its patches) and the game's part (one short Endless run in the stand-in
// game), printing what the plugin does.
using System;
using EndlessSave;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Console.WriteLine("Config file: " + Plugin.Instance.Config.ConfigFilePath);

// An Endless world: a hall, a break room holding an upgrade console, and a second hall.
var endless = ScriptableObject.CreateInstance<M_Gamemode>();
endless.gamemodeName = "Endless";
endless.isEndless = true;
var game = new GameObject("Game");
CL_GameManager gMan = game.AddComponent<CL_GameManager>();
CL_SaveManager saves = game.AddComponent<CL_SaveManager>();
WorldLoader world = game.AddComponent<WorldLoader>();
ENT_Player player = new GameObject("Player").AddComponent<ENT_Player>();
world.currentBranch = new WorldLoader.BranchInfo();
AddLevel("Hall_01", 0f);
var console = new GameObject("Prop_UpgradeConsole_Endless");
console.transform.parent = AddLevel("BreakRoom_01", 50f).transform;
new GameObject("Terminal").AddComponent<OS_Computer_Interface>().transform.parent = console.transform;
AddLevel("Hall_02", 100f);

endless.StartFreshGamemode();
world.seed = 4242;
world.Initialize();
foreach (float height in new[] { 10f, 60f, 110f, 60f }) Walk(height);
gMan.SetPlayerBestTravelDistance(110f);
saves.SaveSession(false);
Console.WriteLine("Save & Quit wrote: " + CL_SaveManager.GetSessionArea("Endless", false));

// Back on the gamemode screen, in a fresh world; the continued run spawns the player in the break room.
gMan.SetPlayerBestTravelDistance(0f);
world.seed = 0;
var panel = new GameObject("Panel_Endless").AddComponent<UI_GamemodeScreen_Panel>();
panel.id = "endless";
panel.gamemode = endless;
var play = new GameObject("Button_Play");
play.transform.parent = panel.transform;
play.AddComponent<Button>();
var label = new GameObject("Text");
label.transform.parent = play.transform;
panel.playText = label.AddComponent<TMP_Text>();
panel.playText.text = "Play";
new GameObject("GamemodeScreen").AddComponent<UI_GamemodeScreen>().ShowGamemode(endless, panel);
Console.WriteLine($"Gamemode screen offers '{panel.continueButtonText.text}'");
((Button)panel.firstSelect).onClick.Invoke();
Console.WriteLine($"Continued: best distance {gMan.GetPlayerBestTravelDistance()}m, seed {world.seed}");

M_Level AddLevel(string name, float bottom)
{
    M_Level level = new GameObject(name).AddComponent<M_Level>();
    level.levelName = name;
    level.height = 50f;
    level.transform.position = new Vector3(0f, bottom, 0f);
    world.currentBranch.levels.Add(new WorldLoader.LevelInfo(level, world.currentBranch.levels.Count));
    return level;
}

void Walk(float height)
{
    player.transform.position = new Vector3(0f, height, 0f);
    world.LoadUnload();
    Console.WriteLine($"Player at {height}m in {world.GetCurrentLevel().GetLevel().levelName}: zone secured = {CL_GameManager.IsSafe()}");
}
