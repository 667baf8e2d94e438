// Stand-in for the game's world: levels stacked by height on one branch, the world loader that
// tracks which level the player is in, the death floor and the pause menu's safe toggle.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class M_Region : ScriptableObject
{
    public string regionName;
}

public class M_Subregion : ScriptableObject
{
    public string subregionName;
}

public class M_Level : MonoBehaviour
{
    public string levelName, saveName;
    public bool safeArea;
    public M_Region region;
    public M_Subregion subRegion;
    /// <summary>
    /// The level spans this far up from its position's height.
    /// </summary>
    public float height;
}

public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    public static bool initialized, isLoaded;
    public BranchInfo currentBranch;
    public int seed;
    private float heightTarget;

    private void Awake()
    {
        instance = this;
        initialized = isLoaded = false;
    }

    /// <summary>
    /// The level of the current branch whose height span holds the player, else null.
    /// </summary>
    public static LevelInfo GetCurrentLevelFromBounds()
    {
        if (instance == null || instance.currentBranch == null || ENT_Player.playerObject == null) return null;
        float y = ENT_Player.playerObject.transform.position.y;
        return instance.currentBranch.levels.Find(l =>
        {
            float bottom = l.GetLevel().transform.position.y;
            return y >= bottom && y < bottom + l.GetLevel().height;
        });
    }

    public LevelInfo GetCurrentLevel() => currentBranch?.currentLevel;

    /// <summary>
    /// Starts the world: marks it loaded and resets the distance check at the player's height.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        initialized = isLoaded = true;
        CL_GameManager.gMan?.ResetPlayerDistanceCheckPosition(CL_GameManager.GetPlayerTravelDistance());
    }

    /// <summary>
    /// Makes the room the player is in the branch's current level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadUnload()
    {
        LevelInfo here = GetCurrentLevelFromBounds();
        if (here != null) currentBranch.currentLevel = here;
    }

    public class LevelInfo
    {
        private readonly M_Level level;
        private BranchInfo.LevelId levelID;

        public LevelInfo(M_Level level, int id)
        {
            this.level = level;
            levelID = new BranchInfo.LevelId { id = id, level = level.levelName, region = level.region?.name, subRegion = level.subRegion?.name };
        }

        public M_Level GetLevel() => level;
        internal BranchInfo.LevelId Id => levelID;
    }

    public class BranchInfo
    {
        public List<LevelInfo> levels = new List<LevelInfo>();
        public LevelInfo currentLevel;

        public List<LevelId> GetLevelIdsAfterLevel(M_Level level)
        {
            int index = levels.FindIndex(l => l.GetLevel() == level);
            return index < 0 ? new List<LevelId>() : levels.Skip(index + 1).Select(l => l.Id).ToList();
        }

        public class LevelId
        {
            public int id;
            public string level, region, subRegion;
        }
    }
}

public class DEN_DeathFloor : MonoBehaviour
{
    public class SaveData
    {
        public bool active;
    }

    public bool active;
    public float playerStartHeight;
    private bool hasStarted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadDataFromSave(SaveData gooData) => active = gooData.active;
}

public class UI_SafeToggle : MonoBehaviour
{
    public enum SafeToggleType { Safe, Unsafe }
    public SafeToggleType type;

    /// <summary>
    /// Shows this object's children (the Save & Quit button for a Safe toggle) when the safe flag
    /// matches the toggle's type, and hides them otherwise.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        bool show = CL_GameManager.IsSafe() == (type == SafeToggleType.Safe);
        foreach (Transform child in transform) child.gameObject.SetActive(show);
    }
}
