/*
 * Holds one region's bounty settings and answers two questions about a candidate enemy: how likely
 * it is to be drawn, and what it would pay. Chance filters by the region switch, the unique
 * setting, actor origin and the include and exclude lists, then returns the weight of the category
 * chosen by Category. Quote finds a base rate from a prefab key, a named rate or the global
 * fallbacks and scales it through Money. Origin is decided by hashing the actor UID with Id and
 * looking the hash up in the Stock set passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RalneLin
{
    internal sealed class Rates
    {
        internal readonly bool Enabled, Timed, Replace;
        internal readonly int Price, Restock, Duration;
        internal readonly float Factor;
        internal readonly string[] Exclude;
        internal readonly string Label;
        internal readonly Options Opt;
        /// <summary>
        /// Hashes made by Id; a hit counts the actor as vanilla, a miss as modded.
        /// </summary>
        internal readonly HashSet<ulong> Stock;
        /// <summary>
        /// The caller's named defaults, compared with the bound values to detect user-changed named
        /// rates.
        /// </summary>
        private readonly Dictionary<string, int> defaults;
        private readonly Dictionary<string, int> names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prefab rates are stored negated when the bound value differs from its default, so Quote
        /// can tell a user override from an untouched default by the sign.
        /// </summary>
        private readonly Dictionary<string, int> variants = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Substrings checked by Category through Options.Matches, after the more specific
        /// categories have been ruled out.
        /// </summary>
        private static readonly string[] humans = {"bandit","archer","kazite","wolfgang","wolfmerc","knight","blood sorcerer","bloodmage","beastmaster","ash giant","ashgiant","scavenger","pirate","mercenary","troglodyte"};
        private static readonly string[] beasts = {"hyena","hound","bird","mantis","shrimp","coralhorn","deer","beetle","shark","veaber","tuanosaur","steko","phytosaur"};

        /// <summary>
        /// Binds a "&lt;section&gt;", a "&lt;section&gt; - Rewards" and a "&lt;section&gt; -
        /// Prefabs" block in the shared config file.
        /// </summary>
        internal Rates(Options o, string section, string label, HashSet<ulong> stock, Dictionary<string,int> named, Dictionary<string,int> prefabs)
        {
            Label = label; Opt = o; Stock = stock;
            Enabled = o.Bind(section, "Enabled", true, "Offer and run bounties in " + label + ". Disabled contracts are retained. Game time still passes.");
            Price = o.Number(section, "Scroll price", 0, 0, 100000, "Silver charged by the regional general store. Zero is free. Resale stays blocked.");
            Restock = o.Number(section, "Restock hours", 48, 1, 24 * 365, "Game hours from successful checkout until another scroll can be offered. Existing timers are retained.");
            Timed = o.Bind(section, "Expiration enabled", true, "Start a deadline on first assignment for newly accepted scrolls. Existing contracts retain their original terms.");
            Duration = o.Number(section, "Hunt hours", 48, 1, 24 * 365, "Game hours from assignment. Travel and sleep count. Replacements keep the original deadline.");
            Replace = o.Bind(section, "Replace missing target", true, "On region load, redraw unavailable or dead targets without paying. False waits for the same actor to return. Quest-gated exclusions always reroll.");
            Factor = o.Scale(section, "Reward multiplier", 1, .01f, 100, "Multiplies this region's base rewards before rounding. Stacks with the global multiplier.");
            Exclude = o.List(section, "Exclude", "Extra exclusions for " + label + ".");
            foreach (var kv in named)
                names[kv.Key] = o.Number(section + " - Rewards", kv.Key, kv.Value, 1, 100000, "Base silver for " + kv.Key + " in " + label + ". Applies to new assignments. Changed prefab rates take priority.");
            foreach (var kv in prefabs)
            {
                int r = o.Number(section + " - Prefabs", kv.Key, kv.Value, 1, 100000, "Advanced rate for this exact actor variant after removing clone suffixes. Change to override the named rate.");
                // Example: a default of 40 left at 40 stores 40; changed to 60 it stores -60.
                variants[kv.Key] = r != kv.Value ? -r : r;
            }
            defaults = named;
        }
        /// <summary>
        /// 64-bit FNV-1a over each UTF-16 char value of the UID; unchecked lets the multiply wrap
        /// instead of throwing.
        /// </summary>
        internal static ulong Id(string uid)
        {
            ulong h = 14695981039346656037L;
            foreach (var c in uid) h = unchecked((h ^ c) * 1099511628211L);
            return h;
        }
        /// <summary>
        /// The order of the checks decides ties: "Golem Horror" is Golems, and a name containing
        /// "ghost" is Undead before the humanoid list is tried.
        /// </summary>
        internal static string Category(string identity, bool unique)
        {
            if (unique) return "Unique";
            var s = identity.ToLowerInvariant();
            if (s.Contains("golem")) return "Golems";
            if (s.Contains("horror") || s.Contains("illuminator") || s.Contains("sublime shell") || s.Contains("supremeshell")) return "Horrors";
            if (s.Contains("ghost") || s.Contains("specter") || s.Contains("lich") || s.Contains("skeleton") || s.Contains("undead")) return "Undead";
            if (s.Contains("elemental") || s.Contains("burning man") || s.Contains("burningman") || s.Contains("ice witch") || s.Contains("icewitch")) return "Elementals";
            if (Options.Matches(humans, s)) return "Humanoids";
            // Because "shrimp" and "mantis" are listed here, "Mantis Shrimp" falls under Wildlife.
            if (Options.Matches(beasts, s)) return "Wildlife";
            return "Other monsters";
        }
        internal float Chance(string identity, string uid, bool unique)
        {
            // A disabled region or a unique actor with uniques switched off always gets 0, before
            // any list is checked.
            if (!Enabled || unique && !Opt.Uniques) return 0;
            var stockAllowed = Stock.Contains(Id(uid)) ? Opt.Vanilla : Opt.Added;
            // Exclusions are checked before Include, so an actor that matches both is excluded.
            if (!stockAllowed || Options.Matches(Exclude, identity) || Options.Matches(Opt.Exclude, identity) ||
                Opt.Include.Length > 0 && !Options.Matches(Opt.Include, identity)) return 0;
            // Returns the configured relative weight; 0 means never drawn.
            return Opt.Weights[Category(identity, unique)];
        }
        /// <summary>
        /// Returns the final silver, always within 1..1000000 after Money.
        /// </summary>
        internal int Quote(string name, string actor, string uid, bool unique)
        {
            // A null name becomes "", so the name comparisons below always have a string to work
            // on.
            name = (name ?? "").Trim();
            int space = actor.IndexOfAny(new[] { ' ', '(' });
            // Cuts the actor name at the first space or '(' and drops a trailing "_x<digits>":
            // "Hyena_x2 (Clone)" becomes "Hyena".
            string key = Regex.Replace(space < 0 ? actor : actor.Substring(0, space), "_x\\d+$", "");
            bool prefab = variants.TryGetValue(key, out int rate);
            // A user-changed prefab rate beats every named rate.
            if (prefab && rate < 0) return Money(-rate);
            string match = name;
            // Remaps display names that share a named rate: anything containing Mana Mantis, a
            // fixed UID treated as Orchid Shrimp, other mantises split into Mantis Shrimp or Rock
            // Mantis, and two prefab keys.
            if (name.IndexOf("Mana Mantis", StringComparison.OrdinalIgnoreCase) >= 0 || actor.IndexOf("MantisMana", StringComparison.OrdinalIgnoreCase) >= 0)
                match = "Mana Mantis";
            else if (name.Equals("Orchid Shrimp", StringComparison.OrdinalIgnoreCase) || uid == "U7IwgZFReUmWhYm8dSwSGQ")
                match = "Orchid Shrimp";
            else if (name.IndexOf("Mantis", StringComparison.OrdinalIgnoreCase) >= 0 || actor.IndexOf("Mantis", StringComparison.OrdinalIgnoreCase) >= 0)
                match = (name + " " + actor).IndexOf("Shrimp", StringComparison.OrdinalIgnoreCase) >= 0 ? "Mantis Shrimp" : "Rock Mantis";
            else if (key.Equals("NewGhostTwoHanded", StringComparison.OrdinalIgnoreCase)) match = "Red Ghost";
            else if (key.StartsWith("TsarGolem_", StringComparison.OrdinalIgnoreCase)) match = "Sword Golem (Tsar variants)";
            // The named rate wins when there is no prefab entry, the named rate was changed from
            // its default, the name was remapped above, or the match is Mana Mantis.
            if (names.TryGetValue(match, out int named) && (!prefab || defaults[match] != named || match != name || match == "Mana Mantis")) return Money(named);
            // Otherwise an untouched prefab default, then the raw name's rate, then the unique or
            // ordinary fallback.
            return Money(prefab ? rate : names.TryGetValue(name, out named) ? named : unique ? Opt.Unique : Opt.Ordinary);
        }
        /// <summary>
        /// Rounds half away from zero and clamps to 1..1000000: 50 × 1.5 × 1 gives 75, and 5 × 0.01
        /// × 0.01 = 0.0005 rounds to 0 and is raised to 1.
        /// </summary>
        private int Money(int rate) => (int)Math.Min(1000000, Math.Max(1, Math.Round(rate * (double)Factor * Opt.Global, MidpointRounding.AwayFromZero)));
    }
}
