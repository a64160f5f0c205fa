/*
 * Checks the settings rules without playing a game. Bound writes the given text to a fresh config
 * file, reads Options from it and builds Rates for one test region whose section is "90 Test".
 * Each test then reads parsed values, the chance an enemy is drawn, or the silver it is quoted.
 * Only "vanillaUID" is in the vanilla set, so any other uid counts as added.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using RalneLin;
using Xunit;

namespace Bounties.Tests
{
    /// <summary>The rules the settings rest on: Options' parsing and fallbacks, Rates' weights and quotes.</summary>
    public class RulesTests
    {
        /// <summary>Options and one region's Rates read from a config file holding the given text.</summary>
        private static Rates Bound(string text, Dictionary<string, int> named = null, Dictionary<string, int> prefabs = null)
        {
            // A new temporary folder per call keeps one case's config from reaching another.
            string path = Path.Combine(Directory.CreateTempSubdirectory("cfg").FullName, "test.cfg");
            File.WriteAllText(path, text);
            var options = new Options(new ConfigFile(path, false));
            return new Rates(options, "90 Test", "Test", new HashSet<ulong> { Rates.Id("vanillaUID") },
                named ?? new Dictionary<string, int>(), prefabs ?? new Dictionary<string, int>());
        }

        [Theory]
        [InlineData("FFF")]
        [InlineData("GGGGGG")]
        [InlineData("#ffd431")]
        public void TintFallsBackToGold(string text)
        {
            // Too-short or non-hex text yields the gold default; the "#ffd431" row expects that
            // same triple.
            var color = Bound("[04 Tracking]\nMap color = " + text).Opt.MapColor;
            Assert.Equal((1f, .83f, .19f), (color.r, color.g, color.b));
        }

        [Fact]
        public void NumbersAreClampedAndNonFiniteScalesFallBack()
        {
            // Ordinary fallback 0 rises to the minimum of 1, and NaN poll seconds fall back to
            // 0.25. A multiplier of 500 is capped at 100, a price of 200000 is capped at 100000,
            // and an exclude list holding only a comma has no entries.
            Rates rates = Bound("[01 Economy]\nOrdinary fallback = 0\n[05 Journal and recovery]\nDeath check seconds = NaN\n" +
                "[90 Test]\nReward multiplier = 500\nScroll price = 200000\nExclude = ,\n");
            Assert.Equal(1, rates.Opt.Ordinary);
            Assert.Equal(.25f, rates.Opt.Poll);
            Assert.Equal(100f, rates.Factor);
            Assert.Equal(100000, rates.Price);
            Assert.Empty(rates.Exclude);
        }

        [Theory]
        [InlineData("Golem Horror", false, "Golems")]
        [InlineData("Ghost Bandit", false, "Undead")]
        [InlineData("Burning Man", false, "Elementals")]
        [InlineData("Mantis Shrimp", false, "Wildlife")]
        [InlineData("Wolfgang Captain", false, "Humanoids")]
        [InlineData("Boozu", false, "Other monsters")]
        [InlineData("Bandit", true, "Unique")]
        public void CategoriesAreCheckedInOrder(string identity, bool unique, string category)
        {
            // The row holding both Ghost and Bandit expects Undead, so an earlier category wins.
            // The unique flag gives Unique whatever the name.
            Assert.Equal(category, Rates.Category(identity, unique));
        }

        [Fact]
        public void ChanceFiltersBeforeTheCategoryWeight()
        {
            // Include-only and both exclude lists give 0 before any weight applies. A hyena that
            // passes them takes the Wildlife weight of 3.
            Rates rates = Bound("[02 Target selection]\nInclude only = bandit, hyena\nExclude = captain\n[03 Category weights]\nWildlife = 3\n[90 Test]\nExclude = Armored\n");
            Assert.Equal(3f, rates.Chance("Hyena Hyena_x2", "addedUID", false));
            Assert.Equal(1f, rates.Chance("Bandit Bandit", "vanillaUID", false));
            Assert.Equal(0f, rates.Chance("Bandit Captain", "vanillaUID", false));
            // The region's own Exclude drops Armored on top of the global exclude list.
            Assert.Equal(0f, rates.Chance("Armored Hyena", "vanillaUID", false));
            // Golem matches neither include-only term.
            Assert.Equal(0f, rates.Chance("Golem Golem", "vanillaUID", false));
            Assert.Equal(1f, rates.Chance("Bandit Bandit", "vanillaUID", true));

            // With vanilla actors and unique enemies off, vanilla uids and uniques give 0, while
            // an added ordinary enemy still gives 1.
            Rates off = Bound("[02 Target selection]\nVanilla actors = false\nUnique enemies = false\n[90 Test]\nEnabled = true\n");
            Assert.Equal(0f, off.Chance("Bandit", "vanillaUID", false));
            Assert.Equal(1f, off.Chance("Bandit", "addedUID", false));
            Assert.Equal(0f, off.Chance("Bandit", "addedUID", true));
            // Modded actors off zeroes added uids, and a disabled region zeroes every enemy.
            Assert.Equal(0f, Bound("[02 Target selection]\nModded actors = false\n").Chance("Bandit", "addedUID", false));
            Assert.Equal(0f, Bound("[90 Test]\nEnabled = false\n").Chance("Bandit", "addedUID", false));
        }

        [Fact]
        public void QuotePrefersChangedPrefabsThenChangedNamesThenUntouchedPrefabs()
        {
            // named maps display names and prefabs maps prefab names to base rewards, both
            // ignoring case.
            var named = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase) { { "Hyena", 50 }, { "Bandit", 50 }, { "Mana Mantis", 100 } };
            var prefabs = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase) { { "Hyena", 40 }, { "Bandit", 40 }, { "MantisMana", 90 } };
            Rates plain = Bound("", named, prefabs);
            // The object name "Hyena_x2 (Clone)" still reaches the Hyena prefab entry of 40, ahead
            // of the name entry of 50.
            Assert.Equal(40, plain.Quote("Hyena", "Hyena_x2 (Clone)", "u", false));
            Assert.Equal(100, plain.Quote("Mana Mantis", "MantisMana (Clone)", "u", false));
            // With no name and no known prefab, an ordinary enemy gets 50 and a unique gets 150.
            Assert.Equal(50, plain.Quote(null, "Nobody", "u", false));
            Assert.Equal(150, plain.Quote("Stranger", "Nobody", "u", true));

            // The region's Rewards and Prefabs sections override the name and prefab entries.
            Rates changed = Bound("[90 Test - Rewards]\nHyena = 60\nBandit = 70\n[90 Test - Prefabs]\nBandit = 45\n", named, prefabs);
            // A changed name (60) beats an untouched prefab (40).
            Assert.Equal(60, changed.Quote("Hyena", "Hyena (1)", "u", false));
            // A changed prefab (45) beats a changed name (70).
            Assert.Equal(45, changed.Quote("Bandit", "Bandit", "u", false));
        }

        [Fact]
        public void MoneyRoundsHalfAwayFromZeroAndClamps()
        {
            var named = new Dictionary<string, int> { { "Small", 5 }, { "Big", 100000 } };
            // 5 × 0.5 = 2.5, which rounds away from zero to 3.
            Assert.Equal(3, Bound("[90 Test]\nReward multiplier = 0.5\n", named).Quote("Small", "x", "u", false));
            // 100000 × 100 × 100 = 1,000,000,000, which is clamped to 1,000,000.
            Assert.Equal(1000000, Bound("[01 Economy]\nGlobal multiplier = 100\n[90 Test]\nReward multiplier = 100\n", named).Quote("Big", "x", "u", false));
            // 5 × 0.01 × 0.01 = 0.0005, which is raised to the floor of 1.
            Assert.Equal(1, Bound("[01 Economy]\nGlobal multiplier = 0.01\n[90 Test]\nReward multiplier = 0.01\n", named).Quote("Small", "x", "u", false));
        }
    }
}
