/*
 * Checks that an Endless run that was saved, loaded, disk-saved or revived posts no leaderboard
 * score, while an untouched run or another mode still posts. PostedAfter starts the mode fresh,
 * runs the given action and calls Finish. It then returns the leaderboard stub's list of posted
 * scores, which builds up over the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace EndlessSave.Tests
{
    public class LeaderboardTests : GameWorld
    {
        /// <summary>
        /// A static list that keeps growing, so the later calls in a test also see the earlier
        /// posts.
        /// </summary>
        private static List<(string, int)> Posted => SteamManager.SteamLeaderboardApi.postedScores;

        private List<(string, int)> PostedAfter(M_Gamemode mode, Action play)
        {
            mode.StartFreshGamemode();
            play();
            mode.Finish();
            return Posted;
        }

        [Fact]
        public void A_saved_Endless_run_posts_no_score_and_a_clean_one_does()
        {
            Assert.Empty(PostedAfter(Endless, () => Saves.SaveSession(false)));
            Assert.True(Endless.allowLeaderboardScoring);
            // A clean run posts its best distance as the score, here 120.
            Assert.Equal(new[] { ("Endless", 120) }, PostedAfter(Endless, () => GMan.SetPlayerBestTravelDistance(120f)));
        }

        [Fact]
        public void A_load_a_disk_save_or_a_revive_each_keep_the_score_off_the_leaderboard()
        {
            Assert.Empty(PostedAfter(Endless, () => { File.WriteAllText(SessionFile, "{}"); Saves.LoadSession(); }));
            Assert.Empty(PostedAfter(Endless, () => Child("SavePage", Terminal.transform).AddComponent<App_SavePage>().AddSave()));
            Assert.Empty(PostedAfter(Endless, () => Saves.LoadSave(new CL_SaveManager.SaveState { amount = 1 }, null)));
        }

        [Fact]
        public void Scoring_is_allowed_again_when_a_blocked_Finish_throws()
        {
            Saves.SaveSession(false);
            // With the game manager nulled, Finish throws, yet the blocking flag must still be
            // reset.
            CL_GameManager.gMan = null;
            Assert.Throws<NullReferenceException>(() => Endless.Finish());
            Assert.True(Endless.allowLeaderboardScoring);
        }

        [Fact]
        public async Task A_score_post_is_refused_during_a_marked_Endless_run_only()
        {
            Saves.SaveSession(false);
            (bool posted, Task inner) = await SteamManager.SteamLeaderboardApi.PlaceScore("Endless", 99);
            Assert.False(posted);
            Assert.True(inner.IsCompleted);
            Assert.Empty(Posted);

            M_Gamemode campaign = Mode("Campaign");
            // In Campaign, a disk save does not block posting, so exactly one score appears.
            Assert.Single(PostedAfter(campaign, () => Child("SavePage", Terminal.transform).AddComponent<App_SavePage>().AddSave()));
        }
    }
}
