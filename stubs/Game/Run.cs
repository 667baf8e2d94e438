// Stand-in for the game's run state: the game manager, the player, gamemodes, session statistics
// and the Steam leaderboard. The leaderboard is a plain recorder of posted scores, not the online
// service.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static bool runHasEnded;
    private M_Gamemode gamemode;
    private bool safe;
    private float playerBestTravelDistance;
    internal float playerAscent;

    private void Awake() => gMan = this;

    public void SetGamemode(M_Gamemode mode)
    {
        gamemode = mode;
        runHasEnded = false;
    }

    public static M_Gamemode GetBaseGamemode() => gMan?.gamemode;
    public static M_Gamemode GetCurrentGamemode() => gMan?.gamemode;
    public static bool IsIronKnuckle() => GetCurrentGamemode()?.IsIronKnuckle() ?? false;
    public static bool IsHardmode() => GetCurrentGamemode()?.IsHardMode() ?? false;

    public static string GetGamemodeName(bool withHardmode, bool baseGamemode)
    {
        string name = (baseGamemode ? GetBaseGamemode() : GetCurrentGamemode())?.gamemodeName;
        return withHardmode && IsHardmode() ? name + "-hardmode" : name;
    }

    /// <summary>
    /// The "zone secured" flag: the pause menu offers Save & Quit while it is on.
    /// </summary>
    public static bool IsSafe() => gMan != null && gMan.safe;

    public static void SetSafe(bool value)
    {
        if (gMan != null) gMan.safe = value;
    }

    /// <summary>
    /// The player's height.
    /// </summary>
    public static float GetPlayerTravelDistance() => ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position.y : 0f;

    public float GetPlayerBestTravelDistance() => playerBestTravelDistance;
    public void SetPlayerBestTravelDistance(float distance) => playerBestTravelDistance = distance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPlayerDistanceCheckPosition(float bestTravelDistance) => playerBestTravelDistance = bestTravelDistance;
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;
    public bool dead;

    private void Awake() => playerObject = this;
}

public class M_Gamemode : ScriptableObject
{
    public string gamemodeName;
    public bool isEndless, competitive, ironKnuckle, hardMode;
    public bool allowLeaderboardScoring = true;
    public List<string> tags = new List<string>();

    public bool HasTag(string tag) => tags.Contains(tag);
    public bool IsCompetitive() => competitive;
    public bool IsIronKnuckle() => ironKnuckle;
    public bool IsHardMode() => hardMode;

    /// <summary>
    /// Starts a new run of this mode: no saves, no session file, no statistics, no best distance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFreshGamemode()
    {
        CL_GameManager.gMan.SetGamemode(this);
        CL_GameManager.gMan.SetPlayerBestTravelDistance(0f);
        CL_SaveManager.isSessionSave = CL_SaveManager.isSavedRun = false;
        CL_SaveManager.saveStates.Clear();
        CL_SaveManager.DeleteSessionSave(gamemodeName, hardMode);
        StatManager.sessionStats = new StatManager.Stats();
    }

    /// <summary>
    /// Ends the run and posts the best distance when leaderboard scoring is allowed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish()
    {
        int score = Mathf.RoundToInt(CL_GameManager.gMan.GetPlayerBestTravelDistance());
        CL_GameManager.runHasEnded = true;
        if (allowLeaderboardScoring) SteamManager.SteamLeaderboardApi.PlaceScore(gamemodeName, score);
    }
}

public static class StatManager
{
    public class Stats
    {
        public readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    }

    public static Stats sessionStats = new Stats();

    public static int GetStatisticInt(Stats stats, string name) => stats.ints.TryGetValue(name, out int value) ? value : 0;
}

public static class SteamManager
{
    public static class SteamLeaderboardApi
    {
        public static readonly List<(string leaderboard, int score)> postedScores = new List<(string, int)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task<(bool, Task)> PlaceScore(string leaderboard, int score)
        {
            postedScores.Add((leaderboard, score));
            return Task.FromResult<(bool, Task)>((true, Task.CompletedTask));
        }
    }
}
