// Stand-in for the game's save manager: disk save states held in memory and session files
// ("<mode>-save.session", JSON) in the working folder (the game's folder).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public class CL_SaveManager : MonoBehaviour
{
    public static CL_SaveManager instance;
    public static bool isSessionSave, isSavedRun;
    internal static readonly List<SaveState> saveStates = new List<SaveState>();
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
    private SessionSave lastSessionSave;

    private void Awake() => instance = this;

    public static SaveState GetSaveStateByID(string id, SaveState.SaveType type) => saveStates.Find(s => s.id == id && s.type == type);
    public static int GetNumberOfDiskLives() => saveStates.Where(s => s.type == SaveState.SaveType.Disk).Sum(s => s.amount);
    public static bool HasAnySaves() => saveStates.Count > 0;
    public static bool IsInSavedRun() => isSavedRun;

    /// <summary>
    /// The file key: the lower-cased gamemode name, with "-hardmode" in hard mode.
    /// </summary>
    private static string SessionKey(string gamemodeName, bool hardmode) => (gamemodeName ?? "").ToLowerInvariant() + (hardmode ? "-hardmode" : "");
    private static string SessionPath(string key) => Path.Combine(Directory.GetCurrentDirectory(), key + "-save.session");
    private static string CurrentSessionKey() => SessionKey(CL_GameManager.GetGamemodeName(false, true), CL_GameManager.IsHardmode());

    public static bool SessionFileExists(string gamemodeName, bool hardmode) => File.Exists(SessionPath(SessionKey(gamemodeName, hardmode)));
    public static string GetSessionArea(string gamemodeName, bool hardmode) => LoadSessionFromFile(SessionKey(gamemodeName, hardmode))?.saveName;

    public static SessionSave LoadSessionFromFile(string key) =>
        File.Exists(SessionPath(key)) ? JsonSerializer.Deserialize<SessionSave>(File.ReadAllText(SessionPath(key)), Json) : null;

    internal static void DeleteSessionSave(string gamemodeName, bool hardmode) => File.Delete(SessionPath(SessionKey(gamemodeName, hardmode)));

    /// <summary>
    /// Save & Quit: writes the run's distances, ascent, seed, gamemode, world state and death floor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveSession(bool overrideMaxSaves)
    {
        string key = CurrentSessionKey();
        DEN_DeathFloor floor = Resources.FindObjectsOfTypeAll<DEN_DeathFloor>().FirstOrDefault();
        var data = new SessionSave
        {
            gamemode = CL_GameManager.GetGamemodeName(false, true),
            travelDistance = CL_GameManager.GetPlayerTravelDistance(),
            checkpointBestTravelDistance = CL_GameManager.gMan.GetPlayerBestTravelDistance(),
            playerAscent = CL_GameManager.gMan.playerAscent,
            worldSeed = WorldLoader.instance.seed,
            saveState = new SaveState { id = key, type = SaveState.SaveType.Backup, amount = 1 },
            gooData = floor != null ? new DEN_DeathFloor.SaveData { active = floor.active } : null,
        };
        data.saveState.Save();
        SaveSessionToFile(data, key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveSessionToFile(SessionSave data, string fileName) => File.WriteAllText(SessionPath(fileName), JsonSerializer.Serialize(data, Json));

    /// <summary>
    /// Continue: reads the current mode's session file and loads it; the world starts afterwards
    /// through WorldLoader.Initialize.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSession()
    {
        SessionSave data = LoadSessionFromFile(CurrentSessionKey());
        if (data == null) return;
        lastSessionSave = data;
        isSessionSave = isSavedRun = true;
        LoadSave(data.saveState, data);
        DEN_DeathFloor floor = Resources.FindObjectsOfTypeAll<DEN_DeathFloor>().FirstOrDefault();
        if (floor != null && data.gooData != null) floor.LoadDataFromSave(data.gooData);
    }

    /// <summary>
    /// Loading a save without a session is a death revive: it uses one life and counts a revive.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSave(SaveState save, SessionSave sessionSave)
    {
        if (sessionSave != null) return;
        save.amount--;
        StatManager.sessionStats.ints["revives"] = StatManager.GetStatisticInt(StatManager.sessionStats, "revives") + 1;
    }

    public class SaveState
    {
        public enum SaveType { Disk, Backup }

        public class LevelData
        {
            public string regionName, subregionName;
        }

        public string id;
        public SaveType type;
        public int amount;
        public List<LevelData> levelData = new List<LevelData>();
        public List<WorldLoader.BranchInfo.LevelId> levelGenerationList = new List<WorldLoader.BranchInfo.LevelId>();

        /// <summary>
        /// Records the loader's current level and the levels after it on the branch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            WorldLoader.LevelInfo current = WorldLoader.instance?.GetCurrentLevel();
            if (current == null) return;
            levelData = new List<LevelData> { new LevelData() };
            levelGenerationList = new List<WorldLoader.BranchInfo.LevelId> { current.Id };
            levelGenerationList.AddRange(WorldLoader.instance.currentBranch.GetLevelIdsAfterLevel(current.GetLevel()));
        }
    }

    public class SessionSave
    {
        public string saveName, gamemode;
        public float travelDistance, checkpointBestTravelDistance, playerAscent;
        public int worldSeed;
        public SaveState saveState;
        public DEN_DeathFloor.SaveData gooData;
    }
}
