/*
 * Checks the plugin's start and quit. A normal start writes the config, builds regions 0 to 4 and
 * applies its Harmony patches, and quit removes both the patches and the regions. A start that
 * fails on a missing game method must leave nothing behind. Edited values are clamped or trimmed
 * at the next start and written back unchanged afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RalneLin;
using Xunit;

namespace Bounties.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBindsWritesBuildsAndPatchesAndQuitUnpatches()
        {
            using var game = new Session();
            Assert.Contains("] " + Session.Name + " ready.", game.Printed);
            // Counts only the methods whose patch owners include the plugin id.
            Assert.Equal(14, game.PatchCount);
            Assert.NotNull(Expansion.At(4));
            Assert.Null(Expansion.At(5));
            string[] sections = File.ReadAllLines(game.Config).Where(l => l.StartsWith("[")).ToArray();
            // The written config holds 19 section headers.
            Assert.Equal(19, sections.Length);
            Assert.Contains("[50 Antique Plateau - Prefabs]", sections);
            Assert.DoesNotContain("[10 Chersonese - Prefabs]", sections);

            game.Dispose();
            Assert.Equal(0, game.PatchCount);
            Assert.Null(Expansion.At(0));
        }

        /// <summary>
        /// Harmony postfix: __0 and __1 are the first two arguments of AccessTools.Method and
        /// __result its return value. Only the lookup of MapDisplay.OnHide is turned to null.
        /// </summary>
        private static void Missing(Type __0, string __1, ref MethodInfo __result)
        {
            if (__0 == typeof(MapDisplay) && __1 == "OnHide") __result = null;
        }

        [Fact]
        public void AMissingGameMethodRollsTheStartBack()
        {
            var hide = new Harmony("tests.missing");
            // Patches the four-parameter AccessTools.Method overload, so the start's lookup of
            // that game method comes back empty.
            hide.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.Method), new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) }),
                postfix: new HarmonyMethod(typeof(StartTests), nameof(Missing)));
            try
            {
                using var game = new Session();
                Assert.Contains("[Error  : " + Session.Name + "] System.MissingMethodException", game.Printed);
                Assert.DoesNotContain("ready.", game.Printed);
                // The failed start leaves no patches and no regions.
                Assert.Equal(0, game.PatchCount);
                Assert.Null(Expansion.At(0));
                Assert.DoesNotContain("Bounty Paper", game.Run("shop " + Session.Store));
            }
            finally
            {
                // Unpatched in finally so later tests look up methods normally even if an assert
                // fails.
                hide.UnpatchAll("tests.missing");
            }
        }

        [Fact]
        public void EditedSettingsTakeEffectAtTheNextStart()
        {
            using var game = Session.WithSettings(("10 Chersonese/Scroll price", "25"), ("10 Chersonese/Restock hours", "0"),
                ("Global multiplier", "NaN"), ("Compass size", "1000"), ("Compass color", " #00ccff "),
                ("02 Target selection/Exclude", " Hyena, ,Golem"), ("10 Chersonese/Enabled", "false"));
            Rates rates = Expansion.At(0).rates;
            Assert.Equal(25, rates.Price);
            // A restock of 0 is raised to 1.
            Assert.Equal(1, rates.Restock);
            Assert.False(rates.Enabled);
            Assert.True(Expansion.At(1).rates.Enabled);
            // A NaN global multiplier falls back to 1.
            Assert.Equal(1f, rates.Opt.Global);
            // A compass size of 1000 is capped at 60.
            Assert.Equal(60f, rates.Opt.CompassSize);
            // The colour is trimmed of spaces before parsing; cc is 204, and 204/255 = 0.8.
            Assert.Equal((0f, 0.8f, 1f), (rates.Opt.CompassColor.r, rates.Opt.CompassColor.g, rates.Opt.CompassColor.b));
            // Entries are trimmed and the blank one is dropped.
            Assert.Equal(new[] { "Hyena", "Golem" }, rates.Opt.Exclude);
            string written = File.ReadAllText(game.Config);
            // The clamped value replaces the edited one in the file.
            Assert.Contains("Restock hours = 1\n", written);

            using Session again = game.Restart();
            // A second start leaves the written file exactly as it was.
            Assert.Equal(written, File.ReadAllText(again.Config));
        }
    }
}
