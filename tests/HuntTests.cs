/*
 * Plays whole bounty hunts through Session, which feeds command lines to the driver and returns
 * what they printed. Each test then checks the notices, the player's inventory and the region's
 * Contract. Most tests begin with Read, which spawns the given enemies in the region and uses a
 * freshly bought paper there; later wait, kill, save and scene commands move the same game on. The
 * player starts with 200 silver, the hyena's reward is 65, and a contract's deadline is 48 game
 * hours after its target is first given.
 */
using System.IO;
using System.Linq;
using RalneLin;
using Xunit;

namespace Bounties.Tests
{
    public class HuntTests
    {
        /// <summary>
        /// Spawns an Armored Hyena with prefab Hyena_x2, uid hyena1 and faction Animals; later
        /// steps find it again by hyena1.
        /// </summary>
        internal const string Hyena = "enemy \"Armored Hyena\" Hyena_x2 hyena1 Animals 10 20";

        /// <summary>Goes to town, buys the Chersonese paper and reads it in the region, where the given enemies stand.</summary>
        internal static string Read(Session game, params string[] enemies) =>
            game.Run(new[] { "scene " + Session.Town, "shop " + Session.Store, "buy " + Session.Paper, "scene " + Session.Region }.Concat(enemies).Append("use " + Session.Paper).ToArray());

        /// <summary>
        /// True while the pouch holds an item with that id.
        /// </summary>
        private static bool Holds(Session game, int id) => game.Player.Inventory.Pouch.Find(id);

        [Fact]
        public void ReadingThePaperInTheRegionOpensTheContractOnATarget()
        {
            using var game = new Session();
            string read = Read(game, Hyena);
            // The notice title is the target's display name in capitals.
            Assert.Contains("[Notice] BOUNTY : ARMORED HYENA", read);
            // Reading uses up the paper and teaches the journal item in its place.
            Assert.False(Holds(game, Session.Paper));
            Assert.True(game.Player.Inventory.QuestKnowledge.IsItemLearned(Session.Journal));
            Contract contract = game.Contract();
            Assert.True(contract.Active);
            // Read runs at game hour 0, so a deadline of 48.0 is 48 hours after the target was
            // given.
            Assert.Equal(("hyena1", 65, 48.0), (contract.TargetUid, contract.Reward, contract.Deadline));
        }

        [Fact]
        public void RefusalsKeepThePaper()
        {
            // A one-hour restock lets the store sell a second paper after "wait 1". That way the
            // refusal below is met while a contract is still active.
            using (var game = Session.WithSettings(("10 Chersonese/Restock hours", "1")))
            {
                Read(game, Hyena);
                string again = game.Run("wait 1", "scene " + Session.Town, "shop " + Session.Store, "buy " + Session.Paper, "use " + Session.Paper);
                Assert.Contains("[Notice] You already have an active bounty.", again);
                Assert.True(Holds(game, Session.Paper));
                // In an online room, using the paper does nothing and the paper stays in the
                // pouch.
                PhotonNetwork.offlineMode = false;
                PhotonNetwork.inRoom = true;
                game.Run("use " + Session.Paper);
                Assert.True(Holds(game, Session.Paper));
                PhotonNetwork.inRoom = false;
                // The save keeps the held paper, so the restarted game with Chersonese disabled
                // still has one to use.
                game.Run("save");
                using Session disabled = game.Restart(("10 Chersonese/Enabled", "false"));
                Assert.Contains("[Notice] Bounties disabled in Chersonese. Your paper was kept.", disabled.Run("use " + Session.Paper));
                Assert.True(Holds(disabled, Session.Paper));
            }
            // Leaving out the journal template means no journal item exists. Reading then refuses,
            // keeps the paper and opens no contract.
            using (var game = new Session(null, "ChersoneseBountyJournal"))
            {
                Assert.Contains("[Notice] The bounty journal is unavailable. Your paper was kept.", Read(game, Hyena));
                Assert.True(Holds(game, Session.Paper));
                Assert.False(game.Contract().Active);
            }
        }

        [Fact]
        public void OnlyEligibleEnemiesAreDrawn()
        {
            using var game = new Session();
            // Each of these enemies is given one trait, here or below: a Player, NONE or other
            // faction, a summoner, no LootableOnDeath, invincibility, death, or a repeated uid.
            game.Run("shop " + Session.Store, "buy " + Session.Paper, "scene " + Session.Region, "enemy Ghost Ghost e1 Eldrazi 1 1", "enemy Traitor Traitor p1 Player 1 1", "enemy Summon Summon s1 Bandits 1 1",
                "enemy Wisp Wisp w1 NONE 1 1", "enemy Guard Guard g1 Bandits 1 1", "enemy Corpse Corpse d1 Bandits 1 1", "enemy Twin Twin t1 Bandits 1 1");
            // Spawns t1 a second time while the first is still present.
            game.Run("enemy Twin Twin t1 Bandits 1 1");
            game.Enemy("s1").SummonerUID = "someone";
            UnityEngine.Object.Destroy(game.Enemy("w1").GetComponent<LootableOnDeath>());
            game.Enemy("g1").Invincible = true;
            game.Enemy("d1").IsDead = true;
            // Of the eight uids spawned, the notice expects only two to be eligible.
            Assert.Contains("from 2 eligible enemies.", game.Run("enemy Bandit Bandit b1 Bandits 1 1", "use " + Session.Paper));
            // The golems and the trader at the Antique Plateau give no target. The contract
            // therefore waits for a later entry to that overworld.
            Assert.Contains("A target will be assigned in the Antique Plateau overworld.", game.Run("scene Harmattan", "shop i55dlUkx-Eqz9tpYmtRiyQ", "buy -847598", "scene AntiqueField",
                "enemy \"Galvanic Golem\" Golem_01 gg1 Golems 1 1", "enemy Shield GolemShielded_OldHarmattan_01 gs1 Golems 1 1",
                "enemy Trader UNPC_Trader u1 Bandits 1 1", "use -847598"));
        }

        [Fact]
        public void UniquesAreRecognisedAndAZeroWeightIsNeverDrawn()
        {
            // A game folder of its own lets both config files exist before Session starts the
            // plugin in it.
            string folder = Directory.CreateTempSubdirectory("game").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // Gives Unique a weight of 0, lists "special" as an extra unique, and turns on
            // diagnostics so each candidate prints with its category.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", RalneLin.Expansion.PluginId + ".cfg"),
                "[02 Target selection]\nExtra uniques = special\n[03 Category weights]\nUnique = 0\n[05 Journal and recovery]\nSelection diagnostics = true\n");
            // A second plugin's config, read here, marks enemies tied to EventA or EventB as
            // unique.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "johbenji.respawnableUniques.cfg"),
                "[Uniques]\nDeath events = EventA\nQuest event UIDs = EventB\n");
            using var game = new Session(folder);
            // The trailing EventA and EventB tie two enemies to those events. "Special One"
            // matches the extra unique name.
            string read = Read(game, "enemy Crusher Crusher c1 Bandits 1 1", "enemy Mystery Mystery m1 Bandits 1 1 EventA",
                "enemy Other Other o1 Bandits 1 1 EventB", "enemy \"Special One\" Special x1 Bandits 1 1",
                "enemy Shrimp Shrimp S3K6yc1K0USqza9jOGu7vg Animals 1 1", Hyena);
            // All five are classed as Unique, so at weight 0 none of them can be drawn.
            foreach (string name in new[] { "Crusher Crusher", "Mystery Mystery", "Other Other", "Special One Special", "Shrimp Shrimp" })
                Assert.Contains("] " + name + " / Unique / ", read);
            Assert.Contains("] Armored Hyena Hyena_x2 / Wildlife / added", read);
            // The wildlife hyena is the only candidate with a nonzero weight, so it is the one
            // drawn.
            Assert.Equal("hyena1", game.Contract().TargetUid);
        }

        [Fact]
        public void TheTargetsDeathPaysOnceAndCompletesTheJournal()
        {
            using var game = new Session();
            Read(game, Hyena);
            // The kill pays the reward once: 200 + 65 = 265 silver.
            string kill = game.Run("kill hyena1");
            Assert.Equal(265, game.Silver);
            // Exactly one silver pickup sound plays for the payment.
            Assert.Single(kill.Split('\n'), l => l.StartsWith("[Sound] Pickup_Silver"));
            // A second death call after completion pays nothing more.
            game.Enemy("hyena1").Die();
            Assert.Equal(265, game.Silver);
            Assert.True(game.Contract().Completed);
            Assert.Contains("BOUNTY : ARMORED HYENA (completed)", game.Run("journal"));
        }

        [Fact]
        public void TheDeathCheckPaysWhenTheDeathCallIsMissed()
        {
            using var game = new Session();
            Read(game, Hyena);
            // Setting IsDead skips the death call. The periodic death check, which "wait 0" lets
            // run, pays instead.
            game.Enemy("hyena1").IsDead = true;
            Assert.Contains("Completed bounty and paid 65 silver.", game.Run("wait 0"));
            Assert.Equal(265, game.Silver);
        }

        [Fact]
        public void ATimedBountyExpiresAndANewPaperCanBeRead()
        {
            using var game = new Session();
            Read(game, Hyena);
            // Hour 47.9 is still short of the deadline of 48.
            Assert.DoesNotContain("expired", game.Run("wait 47.9"));
            // The extra 0.1 hour reaches the deadline exactly, and the contract expires.
            Assert.Contains("[Notice] Bounty expired: Armored Hyena", game.Run("wait 0.1"));
            Assert.True(game.Contract().Expired);
            Assert.Contains("  [ ] Bounty expired.", game.Run("journal"));
            // Killing a target after expiry pays nothing, so silver stays at 200.
            game.Run("kill hyena1");
            Assert.Equal(200, game.Silver);
            // By hour 48 the store has restocked. A new paper can be read with no enemies present,
            // giving an active contract that waits for a target.
            Assert.Contains("Used Chersonese Bounty Paper.", Read(game));
            Assert.True(game.Contract().Active);
        }

        [Fact]
        public void EnteringTheRegionAssignsRestoresOrReplacesTheTarget()
        {
            using var game = new Session();
            // The hyena is spawned in the region first; the paper is then bought and used back in
            // town.
            game.Run("scene " + Session.Region, Hyena, "scene " + Session.Town, "shop " + Session.Store, "buy " + Session.Paper);
            // Used outside the region, the paper opens the contract without a target.
            Assert.Contains("A target will be assigned in the Chersonese overworld.", game.Run("use " + Session.Paper));
            // The target is given on entering at hour 10, so the deadline becomes 10 + 48 = 58.
            Assert.Contains("[Notice] BOUNTY : ARMORED HYENA", game.Run("wait 10", "scene " + Session.Region));
            Assert.Equal(58.0, game.Contract().Deadline);
            // Leaving and re-entering finds hyena1 again rather than drawing a new target.
            Assert.Contains("Restored active bounty target hyena1.", game.Run("scene " + Session.Town, "scene " + Session.Region, "save"));

            using Session waiting = game.Restart(("10 Chersonese/Replace missing target", "false"));
            // After the restart only a bandit is spawned, so hyena1 is missing on entry.
            string entered = waiting.Run("scene " + Session.Region, "enemy Bandit Bandit b1 Bandits 1 1", "scene " + Session.Town, "scene " + Session.Region);
            // With replacement off, the contract keeps waiting for hyena1.
            Assert.Contains("[Notice] Bounty target unavailable. Waiting for the same enemy.", entered);
            Assert.Equal("hyena1", waiting.Contract().TargetUid);

            using Session replaced = waiting.Restart(("10 Chersonese/Replace missing target", "true"));
            // With replacement on, the bandit takes the missing hyena's place.
            Assert.Contains("[Notice] BOUNTY : BANDIT", replaced.Run("scene " + Session.Region, "enemy Bandit Bandit b1 Bandits 1 1", "scene " + Session.Town, "scene " + Session.Region));
            // The replacement keeps the old deadline of 58 but takes the bandit's own reward of
            // 50.
            Assert.Equal((58.0, 50), (replaced.Contract().Deadline, replaced.Contract().Reward));
        }

        [Fact]
        public void AKnownJournalWithNoContractIsRecovered()
        {
            using var game = new Session();
            // The paper is used in town at hour 0 and the game saved, so only the journal item
            // marks the bounty once the contract file is gone.
            game.Run("shop " + Session.Store, "buy " + Session.Paper, "use " + Session.Paper, "save");
            File.Delete(Path.Combine(game.Game, "SaveGames", Stubs.Driver.PlayerUid, "RalneLin.CierzoBountySave.xml"));
            using Session again = game.Restart();
            // The first command after the restart rebuilds an active contract from the journal
            // item.
            Assert.Contains("Recovered the existing bounty journal.", again.Run("inv"));
            Assert.True(again.Contract().Active);
            // The rebuilt contract's next restock is 0 + 48 = 48.
            Assert.Equal(48.0, again.Contract().NextRestock);
        }

        [Fact]
        public void TheJournalShowsTheTargetRewardCountdownAndOutcome()
        {
            using var game = new Session();
            game.Run("shop " + Session.Store, "buy " + Session.Paper, "use " + Session.Paper);
            // Before a target exists, the journal only tells the player to enter the region.
            Assert.Equal("Chersonese Bounty\n  [ ] Enter the Chersonese overworld to receive your bounty target.\n", game.Run("journal"));
            game.Run("scene " + Session.Region, Hyena, "scene " + Session.Town, "scene " + Session.Region);
            // At hour 46.75 the deadline of 48 is 1.25 hours away, shown as 1h 15m. Splitting
            // after the wait's message keeps only the journal's text.
            Assert.Equal("BOUNTY : ARMORED HYENA\n  [ ] Hunt Armored Hyena in Chersonese. Reward 65 silver.\n  [ ] Time left: 1h 15m\n",
                game.Run("wait 46.75", "journal").Split("Game hour 46.75.\n")[1]);
            // After the kill, the payment line comes first and both entries are ticked.
            Assert.Equal("BOUNTY : ARMORED HYENA (completed)\n  [x] Bounty completed. Received 65 silver.\n  [x] Hunt Armored Hyena in Chersonese. Reward 65 silver.\n",
                game.Run("kill hyena1", "journal").Split("died.\n")[1]);
            Assert.Null(game.Player.Inventory.QuestKnowledge.Find(Session.Journal).GetComponent<QuestProgress>().Log);
        }
    }
}
