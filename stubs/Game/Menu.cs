// Stand-in for the game's gamemode screen: a panel per mode that shows its save objects when the
// mode has a session file and its no-save objects otherwise, and starts or continues the mode.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_GamemodeScreen : MonoBehaviour
{
    private M_Gamemode baseGamemode;
    private UI_GamemodeScreen_Panel currentPanel;

    public void ShowGamemode(M_Gamemode gamemode, UI_GamemodeScreen_Panel panel)
    {
        baseGamemode = gamemode;
        currentPanel = panel;
        RefreshCurrentGamemode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshCurrentGamemode()
    {
        bool hasSave = CL_SaveManager.SessionFileExists(baseGamemode.gamemodeName, baseGamemode.IsHardMode());
        foreach (GameObject go in currentPanel.hasSaveObjects) go.SetActive(hasSave);
        foreach (GameObject go in currentPanel.noSaveObjects) go.SetActive(!hasSave);
    }
}

public class UI_GamemodeScreen_Panel : MonoBehaviour
{
    public string id;
    public M_Gamemode gamemode;
    public TMP_Text playText, continueButtonText;
    public Selectable firstSelect;
    public List<GameObject> hasSaveObjects = new List<GameObject>();
    public List<GameObject> noSaveObjects = new List<GameObject>();

    public void LoadGamemodeSave()
    {
        CL_GameManager.gMan.SetGamemode(gamemode);
        CL_SaveManager.instance.LoadSession();
        WorldLoader.instance.Initialize();
    }

    public void StartNewGameCheck()
    {
        gamemode.StartFreshGamemode();
        WorldLoader.instance.Initialize();
    }
}
