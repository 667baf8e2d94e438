// Stand-in for the game's terminals: the computer and its OS with a desktop built from a disk,
// the disk save app, floppy readers, object tags and the asset databases of loaded levels, disks
// and facilities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class OS_Computer_Interface : MonoBehaviour
{
    public string computerID, facilityID;
    public OS_DiskData desktopData;

    /// <summary>
    /// Boots the terminal's OS and builds its desktop.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        OS_Manager os = GetComponent<OS_Manager>() ?? gameObject.AddComponent<OS_Manager>();
        os.worldInterface = this;
        os.filesystem = new OS_Filesystem();
        os.filesystem.Initialize(os);
    }
}

public class OS_Manager : MonoBehaviour
{
    public OS_Computer_Interface worldInterface;
    public OS_Filesystem filesystem;
}

public class OS_Filesystem
{
    public List<FileInfo> desktop = new List<FileInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(OS_Manager o) => desktop = o.worldInterface.desktopData.GetFiles().Select(f => f.GetCopy()).ToList();

    public class FileInfo
    {
        public enum fileType { text }

        public OS_FileDataAsset fileDataAsset;
        public string name, data;
        public fileType type;
        public bool useCustomFiletype, canMove, overrideDataAssetPosition;
        public Sprite icon, openIcon;
        public OS_Window windowAsset;
        public Vector2 position;

        public FileInfo GetCopy() => (FileInfo)MemberwiseClone();
        public string GetName() => name;
    }
}

public class OS_DiskData : ScriptableObject
{
    public enum DiskDataType { COMPUTER }

    public class DiskDataSelector
    {
        public List<OS_Filesystem.FileInfo> files = new List<OS_Filesystem.FileInfo>();
    }

    public string diskName, id;
    public DiskDataType type;
    public bool useRandomSelector, isComputerDesktop;
    public Sprite desktopBackground;
    public List<OS_Filesystem.FileInfo> files = new List<OS_Filesystem.FileInfo>();
    public List<DiskDataSelector> diskDataSelectors = new List<DiskDataSelector>();

    public List<OS_Filesystem.FileInfo> GetFiles() =>
        useRandomSelector && diskDataSelectors.Count > 0 ? diskDataSelectors[Random.Shared.Next(diskDataSelectors.Count)].files : files;
}

public class OS_FileDataAsset : ScriptableObject
{
    public OS_Filesystem.FileInfo fileInfo;
}

public class OS_Window : MonoBehaviour { }

/// <summary>
/// The disk save app ("Biological Backup"), running on the terminal it sits under.
/// </summary>
public class App_SavePage : MonoBehaviour
{
    private OS_Computer_Interface Terminal => GetComponentInParent<OS_Computer_Interface>();

    /// <summary>
    /// True when Iron Knuckle refuses saving.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckIronKnuckle() => CL_GameManager.IsIronKnuckle();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Facility GetFacility() => CL_AssetManager.GetFacilityAsset(Terminal.facilityID, "");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSave()
    {
        if (CheckIronKnuckle()) return;
        var state = new CL_SaveManager.SaveState { id = Terminal.computerID, type = CL_SaveManager.SaveState.SaveType.Disk, amount = 1 };
        state.Save();
        RecycleSaveState();
        CL_SaveManager.saveStates.Add(state);
    }

    /// <summary>
    /// Moves the latest disk save made at another terminal to this one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MigrateFromSaveState()
    {
        CL_SaveManager.SaveState other = CL_SaveManager.saveStates.LastOrDefault(s => s.type == CL_SaveManager.SaveState.SaveType.Disk && s.id != Terminal.computerID);
        if (other != null) other.id = Terminal.computerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecycleSaveState() =>
        CL_SaveManager.saveStates.RemoveAll(s => s.type == CL_SaveManager.SaveState.SaveType.Disk && s.id == Terminal.computerID);
}

public class Facility : ScriptableObject
{
    public string id;
}

public class WKAssetDatabase : ScriptableObject
{
    public class LevelAsset
    {
        public string id;
        public M_Level level;
    }

    public List<OS_DiskData> diskData = new List<OS_DiskData>();
    public List<LevelAsset> levelAssets = new List<LevelAsset>();
    public List<Facility> facilityAssets = new List<Facility>();
}

public class CL_AssetManager : MonoBehaviour
{
    public class WKDatabaseHolder
    {
        public WKAssetDatabase database;
    }

    private static List<WKDatabaseHolder> databases = new List<WKDatabaseHolder>();

    public static void AddDatabase(WKAssetDatabase database) => databases.Add(new WKDatabaseHolder { database = database });

    /// <summary>
    /// The loaded facility with this id, else the one with the default id.
    /// </summary>
    public static Facility GetFacilityAsset(string id, string defaultID)
    {
        IEnumerable<Facility> all = databases.SelectMany(h => h.database.facilityAssets).Where(f => f != null);
        return all.FirstOrDefault(f => f.id == id) ?? all.FirstOrDefault(f => f.id == defaultID);
    }
}

public class OS_FloppyReader : MonoBehaviour
{
    public OS_Computer_Interface computerInterface;
    public bool active;
    private bool hasBeenPressed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInteractable(bool b) => active = b;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanInteract() => active && !hasBeenPressed;
}

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();
    public bool HasTag(string tag) => tags.Contains(tag);
}

public class CL_ToggleButton : MonoBehaviour { }
