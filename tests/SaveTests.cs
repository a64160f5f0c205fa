/*
 * Checks that contracts persist in the player save. A saved contract must return field for field
 * after a restart, and loading or saving with a false flag must not disturb what is held or
 * stored.
 */
using System.IO;
using System.Linq;
using RalneLin;
using SideLoader.SaveData;
using Xunit;

namespace Bounties.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// A value tuple's Equals compares element by element, so a single Assert.Equal checks
        /// every field.
        /// </summary>
        private static object Fields(Contract c) =>
            (c.Active, c.Completed, c.Expired, c.Timed, c.NextRestock, c.Deadline, c.Reward, c.TargetUid, c.TargetName);

        [Fact]
        public void AContractSurvivesSaveQuitAndStart()
        {
            using var game = new Session();
            // The Abrassar paper is bought in Levant and used at hour 0, and five hours pass
            // before the save.
            game.Run("scene Levant", "shop FU5328pcz025ME9tVRYP7g", "buy -847596", "scene Abrassar",
                "enemy \"Desert Bandit\" Bandit db1 Bandits 3 4", "use -847596", "wait 5", "save");
            // Region index 3 is Abrassar.
            object saved = Fields(game.Contract(3));

            using Session again = game.Restart(("40 Abrassar/Replace missing target", "false"));
            Assert.Equal(saved, Fields(again.Contract(3)));
            Assert.False(again.Contract(0).Active);
            // 48 − 5 = 43 hours are left.
            Assert.Contains("BOUNTY : DESERT BANDIT\n  [ ] Hunt Desert Bandit in Abrassar. Reward 50 silver.\n  [ ] Time left: 43h 00m", again.Run("journal"));
            // The paper bought at hour 0 has not restocked by hour 5.
            Assert.DoesNotContain("Bounty Paper", again.Run("scene Levant", "shop FU5328pcz025ME9tVRYP7g"));
            Assert.Contains("Restored active bounty target db1.", again.Run("scene Abrassar", "enemy \"Desert Bandit\" Bandit db1 Bandits 3 4", "scene Levant", "scene Abrassar"));
        }

        [Fact]
        public void LoadingKeepsAHeldContractAndANonHostSaveIsLeftAlone()
        {
            using var game = new Session();
            Assert.All(Enumerable.Range(0, 5), i => Assert.False(game.Contract(i).Active));
            game.Run("shop " + Session.Store, "buy " + Session.Paper, "use " + Session.Paper);

            // Loading with true while a contract is held keeps it active.
            PlayerSaveExtension.LoadAll(game.Player, true);
            Assert.True(game.Contract().Active);
            game.Run("save");
            string file = Path.Combine(game.Game, "SaveGames", Stubs.Driver.PlayerUid, "RalneLin.CierzoBountySave.xml");
            string stored = File.ReadAllText(file);
            // Saving with false leaves the file exactly as the earlier save wrote it.
            PlayerSaveExtension.SaveAll(game.Player, false);
            Assert.Equal(stored, File.ReadAllText(file));
        }
    }
}
