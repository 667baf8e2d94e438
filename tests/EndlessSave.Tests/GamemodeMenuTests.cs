/*
 * Checks how the gamemode screen changes an Endless panel's button row: it inserts Continue and
 * New Run buttons between Back and Play, shows them or Play depending on whether a session exists
 * and on the competitive and Iron Knuckle settings, places them, and wires their clicks. Each test
 * builds a panel with Panel, passes it to the shared screen through ShowGamemode or
 * RefreshCurrentGamemode, and then finds the buttons with Row and Button. Session, world and
 * game-manager state come from the inherited GameWorld members.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EndlessSave.Tests
{
    public class GamemodeMenuTests : GameWorld
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own screen.
        /// </summary>
        private readonly UI_GamemodeScreen _screen = new GameObject("GamemodeScreen").AddComponent<UI_GamemodeScreen>();

        /// <summary>
        /// A panel whose button row holds Back and a 40-high Play at (0, -100).
        /// </summary>
        private UI_GamemodeScreen_Panel Panel(M_Gamemode mode, bool layoutGroup = false)
        {
            var panel = new GameObject("Panel").AddComponent<UI_GamemodeScreen_Panel>();
            panel.id = mode.gamemodeName;
            panel.gamemode = mode;
            GameObject row = Child("Buttons", panel.transform);
            // The third test uses this flag to show that a LayoutGroup row stops the inserted
            // buttons from being moved.
            if (layoutGroup) row.AddComponent<LayoutGroup>();
            Child("Back", row.transform).AddComponent<Button>();
            GameObject play = Child("Button_Play", row.transform);
            // The inserted buttons are placed from Play's size and position: Continue takes (0,
            // -100), and New Run goes 48 lower to -148, which is the 40 height plus 8.
            var rect = play.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(200f, 40f);
            rect.anchoredPosition = new Vector2(0f, -100f);
            play.AddComponent<Button>();
            panel.playText = Child("Text", play.transform).AddComponent<TMP_Text>();
            return panel;
        }

        /// <summary>
        /// Walks up from Text to Button_Play to the Buttons row, so it only works on panels built
        /// by Panel, where playText is set.
        /// </summary>
        private static Transform Row(UI_GamemodeScreen_Panel panel) => panel.playText.transform.parent.parent;
        /// <summary>
        /// Single throws if the name is missing or appears twice, so a button inserted twice fails
        /// the test.
        /// </summary>
        private static GameObject Button(UI_GamemodeScreen_Panel panel, string name) => Row(panel).Cast<Transform>().Single(t => t.name == name).gameObject;

        [Fact]
        public void The_Endless_panel_offers_Continue_with_the_saved_area_and_New_Run_before_Play()
        {
            GMan.SetPlayerBestTravelDistance(110f);
            Walk(60f);
            Saves.SaveSession(false);
            UI_GamemodeScreen_Panel panel = Panel(Endless);
            _screen.ShowGamemode(Endless, panel);
            _screen.RefreshCurrentGamemode();

            // The names and their order show that both new buttons are placed before Play.
            Assert.Equal(new[] { "Back", "EndlessSave_ContinueButton", "EndlessSave_NewRunButton", "Button_Play" }, Row(panel).Cast<Transform>().Select(t => t.name));
            GameObject continueButton = Button(panel, "EndlessSave_ContinueButton"), newRun = Button(panel, "EndlessSave_NewRunButton");
            Assert.Equal(new[] { continueButton, newRun }, panel.hasSaveObjects);
            Assert.Equal(new[] { Button(panel, "Button_Play") }, panel.noSaveObjects);
            // The label joins the saved area name with the distance walked, 60, not the 110 best
            // distance set before the save.
            Assert.Equal("Continue: BreakRoom_01 (60m)", panel.continueButtonText.text);
            Assert.Equal("New Run", newRun.GetComponentInChildren<TMP_Text>(true).text);
            Assert.True(continueButton.activeSelf && newRun.activeSelf && !Button(panel, "Button_Play").activeSelf);
            // With a session, Continue gets the initial selection. Without one, the next test
            // expects Play.
            Assert.Same(continueButton.GetComponent<Button>(), panel.firstSelect);

            // Resetting the seed means the check below can only pass if clicking Continue sets it.
            World.seed = 0;
            continueButton.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(77, World.seed);
            Assert.True(CL_SaveManager.isSessionSave);
            // New Run deletes the session file and clears the session flag, and the best distance
            // then reads 60.
            newRun.GetComponent<Button>().onClick.Invoke();
            Assert.False(File.Exists(SessionFile));
            Assert.False(CL_SaveManager.isSessionSave);
            Assert.Equal(60f, GMan.GetPlayerBestTravelDistance());
        }

        [Fact]
        public void Only_Play_shows_without_a_session_and_in_competitive_or_Iron_Knuckle_modes()
        {
            UI_GamemodeScreen_Panel panel = Panel(Endless);
            _screen.ShowGamemode(Endless, panel);
            GameObject play = Button(panel, "Button_Play");
            Assert.True(play.activeSelf && !Button(panel, "EndlessSave_ContinueButton").activeSelf);
            Assert.Same(play.GetComponent<Button>(), panel.firstSelect);

            // A minimal session file. Its name still produces the fallback label "Saved Run"
            // checked at the end.
            File.WriteAllText(SessionFile, "{\"saveName\":\"Null\"}");
            Endless.competitive = true;
            _screen.RefreshCurrentGamemode();
            Assert.True(play.activeSelf && !Button(panel, "EndlessSave_NewRunButton").activeSelf);
            Endless.competitive = false;
            // Iron Knuckle hides the session buttons until AllowInIronKnuckle is turned on.
            Endless.ironKnuckle = true;
            _screen.RefreshCurrentGamemode();
            Assert.True(play.activeSelf && !Button(panel, "EndlessSave_ContinueButton").activeSelf);
            EndlessSaveConfig.AllowInIronKnuckle.Value = true;
            _screen.RefreshCurrentGamemode();
            Assert.False(play.activeSelf);
            Assert.Equal("Continue: Saved Run", panel.continueButtonText.text);
        }

        [Fact]
        public void Without_a_layout_group_New_Run_sits_a_row_below_Continue_at_Play()
        {
            UI_GamemodeScreen_Panel free = Panel(Endless), laidOut = Panel(Endless, layoutGroup: true);
            _screen.ShowGamemode(Endless, free);
            _screen.ShowGamemode(Endless, laidOut);
            Assert.Equal(new Vector2(0f, -100f), Button(free, "EndlessSave_ContinueButton").GetComponent<RectTransform>().anchoredPosition);
            // New Run is 48 below Continue (-100 - 48 = -148), as computed from Play's 40 height.
            Assert.Equal(new Vector2(0f, -148f), Button(free, "EndlessSave_NewRunButton").GetComponent<RectTransform>().anchoredPosition);
            // Under a layout group, New Run keeps Play's position and is not offset.
            Assert.Equal(new Vector2(0f, -100f), Button(laidOut, "EndlessSave_NewRunButton").GetComponent<RectTransform>().anchoredPosition);
        }

        [Fact]
        public void Panels_of_other_modes_or_without_a_Play_button_are_left_as_they_were()
        {
            M_Gamemode campaign = Mode("Campaign");
            UI_GamemodeScreen_Panel campaignPanel = Panel(campaign);
            _screen.ShowGamemode(campaign, campaignPanel);
            // A non-Endless panel keeps only its Back and Play children.
            Assert.Equal(2, Row(campaignPanel).Cast<Transform>().Count());

            // This panel has no button row and no playText, so the row helpers cannot be used on
            // it. Only the log and the two empty lists are checked.
            var bare = new GameObject("Panel").AddComponent<UI_GamemodeScreen_Panel>();
            bare.id = "bare";
            string log = Logged(() => _screen.ShowGamemode(Endless, bare));
            Assert.Contains("Could not find Play button on panel 'bare'", log);
            Assert.Empty(bare.hasSaveObjects);
            Assert.Empty(bare.noSaveObjects);
        }
    }
}
