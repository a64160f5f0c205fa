/*
 * Reads every setting the mod uses once, inside the constructor, and keeps the results in readonly
 * fields so later code reads plain values instead of config entries. The Bind, Number, Scale and
 * List helpers are also called by Rates to bind per-region sections into the same ConfigFile. Tint
 * turns hex text into a Unity colour. Matches is the case-insensitive substring test behind every
 * name filter list.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RalneLin
{
    /// <summary>
    /// Every value is read in the constructor, so an entry changed after construction is not
    /// reflected in these fields.
    /// </summary>
    internal sealed class Options
    {
        internal const string Economy = "01 Economy";
        internal const string Pool = "02 Target selection";
        internal const string Categories = "03 Category weights";
        internal const string Tracking = "04 Tracking";
        internal const string General = "05 Journal and recovery";
        /// <summary>
        /// Kept so Rates can bind its regional sections into the same file through the helpers
        /// below.
        /// </summary>
        internal readonly ConfigFile File;
        /// <summary>
        /// Silver fallbacks that Rates.Quote uses only when neither a prefab rate nor a named rate
        /// applies.
        /// </summary>
        internal readonly int Ordinary, Unique;
        internal readonly float Global, Poll, MapSize, CompassSize, Offset, EdgeAlpha, Near;
        internal readonly bool Map, Compass, Clock, Sound, Vanilla, Added, Uniques, Notices, Recover, Edge, Verbose;
        internal readonly Color MapColor, CompassColor;
        /// <summary>
        /// Lists built by List; an empty array means no filter for Include and matches nothing for
        /// Exclude and ExtraUnique.
        /// </summary>
        internal readonly string[] Exclude, Include, ExtraUnique;

        /// <summary>
        /// Returns the entry's current value; the given default is written only when the key does
        /// not yet exist.
        /// </summary>
        internal T Bind<T>(string section, string key, T value, string text) =>
            File.Bind(section, key, value, text).Value;

        /// <summary>
        /// The acceptable-value range lets BepInEx keep the stored integer within min..max.
        /// </summary>
        internal int Number(string section, string key, int value, int min, int max, string text) =>
            File.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<int>(min, max))).Value;

        internal float Scale(string section, string key, float value, float min, float max, string text)
        {
            var v = File.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max))).Value;
            // NaN and infinity cannot be brought into range by bounds checks, so they fall back to
            // the default; a file value of NaN for Global yields 1.
            return float.IsNaN(v) || float.IsInfinity(v) ? value : v;
        }

        /// <summary>
        /// Splits on commas, trims, and drops empty pieces, so "" or " , " gives an empty array and
        /// " Hyena, ,Golem" gives two entries.
        /// </summary>
        internal string[] List(string section, string key, string text) =>
            Bind(section, key, "", text + " Separate partial names or prefab names with commas. Case insensitive. Blank means no filter.")
                .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

        /// <summary>
        /// Case-insensitive substring test against each entry; "wolf" matches "Wolfgang Captain".
        /// An empty list always returns false.
        /// </summary>
        internal static bool Matches(string[] list, string text)
        {
            foreach (var x in list)
                if (text.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        private Color Tint(string key)
        {
            // A leading '#' and surrounding spaces are removed before parsing.
            var v = Bind(Tracking, key, "FFD431", "Six hexadecimal RGB digits, for example 00CCFF. Invalid values use the original gold.").Trim().TrimStart('#');
            // A wrong length, unparsable text, or the default text itself all give the fixed gold
            // colour. Otherwise each byte is scaled to 0..1: "00CCFF" gives red 0, green 204/255 =
            // 0.8, blue 1.
            return v.Length != 6 || v.Equals("FFD431", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int c) ?
                new Color(1, .83f, .19f) : new Color(((c >> 16) & 255) / 255f, ((c >> 8) & 255) / 255f, (c & 255) / 255f);
        }

        /// <summary>
        /// Keys must equal the strings returned by Rates.Category, because Rates.Chance indexes
        /// this dictionary directly with them.
        /// </summary>
        internal readonly Dictionary<string, float> Weights = new Dictionary<string, float>();

        internal Options(ConfigFile file)
        {
            File = file;
            Ordinary = Number(Economy, "Ordinary fallback", 50, 1, 100000, "Silver for unlisted ordinary enemies. Explicit regional rates take priority.");
            Unique = Number(Economy, "Unique fallback", 150, 1, 100000, "Silver for recognized uniques without a listed rate.");
            // Rates.Money multiplies this together with the regional Factor before rounding and
            // clamping.
            Global = Scale(Economy, "Global multiplier", 1, .01f, 100, "Multiplies regional rates and fallbacks. Already quoted rewards stay fixed. Final range 1 to 1000000 silver.");
            Sound = Bind(Economy, "Silver sound", true, "Play the native coin pickup sound once on payment.");
            Vanilla = Bind(Pool, "Vanilla actors", true, "Allow actors with original overworld scene IDs. Keep both origin switches on for maximum compatibility.");
            Added = Bind(Pool, "Modded actors", true, "Allow actors with new IDs, including copies and unknown IDs. Mods reusing original IDs count as vanilla.");
            Uniques = Bind(Pool, "Unique enemies", true, "Allow recognized unique enemies, including eligible respawns. This mod never creates or respawns enemies.");
            // Include filters only when it has at least one entry; Rates.Chance checks it after
            // both exclusion lists.
            Include = List(Pool, "Include only", "Restrict new assignments to matches. Safety checks always apply.");
            Exclude = List(Pool, "Exclude", "Never draw matching enemies. Exclusion wins over inclusion.");
            ExtraUnique = List(Pool, "Extra uniques", "Treat matches as unique for eligibility, weights and fallback pricing.");
            // Weight 0 makes Rates.Chance return 0 for every actor in that category.
            foreach (var n in new[] { "Unique", "Humanoids", "Wildlife", "Golems", "Horrors", "Undead", "Elementals", "Other monsters" })
                Weights[n] = Scale(Categories, n, 1, 0, 100, "Relative chance per " + n + " actor. Zero excludes this category. Unique takes precedence over other categories.");
            Map = Bind(Tracking, "Map visible", true, "Show the active target on the regional map.");
            MapSize = Scale(Tracking, "Map size", 22, 4, 80, "Map dot diameter in UI units.");
            // Both colour keys share one default and one parsing rule through Tint.
            MapColor = Tint("Map color");
            Compass = Bind(Tracking, "Compass visible", true, "Show the target bearing on the HUD compass.");
            CompassSize = Scale(Tracking, "Compass size", 11, 3, 60, "Compass dot diameter before native scaling.");
            CompassColor = Tint("Compass color");
            Offset = Scale(Tracking, "Compass vertical offset", -2, -100, 100, "Vertical adjustment in UI units. Negative moves down.");
            // Zero keeps the bearing visible at any distance.
            Near = Scale(Tracking, "Compass hide distance", 2, 0, 50, "Hide the bearing inside this distance in metres.");
            Edge = Bind(Tracking, "Compass edge indicator", true, "Keep off-screen targets at the nearest compass edge.");
            EdgeAlpha = Scale(Tracking, "Compass edge opacity", .65f, 0, 1, "Opacity for bearings outside the compass view.");
            Clock = Bind(General, "Show countdown", true, "Display hours and minutes left in the journal. Has no effect on expiration.");
            Notices = Bind(General, "Status notifications", true, "Show assignment, expiration and recovery notices. Paper-use errors are always shown.");
            Recover = Bind(General, "Recover orphan journal", true, "Resume a known journal with no saved contract flags. Legacy recovered contracts have no new deadline.");
            // Bounded to 0.1..5 seconds by the range; NaN or infinity falls back to 0.25.
            Poll = Scale(General, "Death check seconds", .25f, .1f, 5, "Real seconds between fallback death checks. The normal death event remains active.");
            Verbose = Bind(General, "Selection diagnostics", false, "Log candidate names, category and origin at assignment. No character save data is included.");
        }
    }
}
