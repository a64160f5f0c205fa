using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RalneLin;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bounties.Tests
{
    /// <summary>
    /// One run of the game through the driver, as the README's start command plays it: the plugin
    /// folder (a copy of the build output, less the templates a test leaves out) loaded by the
    /// stand-in chainloader, in a game folder of its own. Everything printed is kept.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        internal const string Store = "jFw7BReLDkW6NT5msHloig", Town = "CierzoNewTerrain", Region = "ChersoneseNewTerrain";
        internal const int Paper = -847590, Journal = -847591;
        internal static readonly string Name = typeof(Expansion).GetCustomAttribute<BepInEx.BepInPlugin>().Name;
        internal readonly string Game;
        private readonly string plugins;
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        internal Driver Driver { get; private set; }

        internal Session(string game = null, params string[] leaveOut)
        {
            Game = game ?? Directory.CreateTempSubdirectory("game").FullName;
            plugins = Directory.CreateTempSubdirectory("plugins").FullName;
            string built = Path.GetDirectoryName(typeof(Expansion).Assembly.Location);
            File.Copy(typeof(Expansion).Assembly.Location, Path.Combine(plugins, "Bounties.dll"));
            Directory.CreateDirectory(Path.Combine(plugins, "SideLoader", "Items"));
            foreach (string template in Directory.GetFiles(Path.Combine(built, "SideLoader", "Items")))
                if (!leaveOut.Contains(Path.GetFileNameWithoutExtension(template)))
                    File.Copy(template, Path.Combine(plugins, "SideLoader", "Items", Path.GetFileName(template)));
            Console.SetOut(output);
            Driver = new Driver(plugins, Game);
        }

        internal string Config => Path.Combine(Game, "BepInEx", "config", Expansion.PluginId + ".cfg");
        internal Character Player => Driver.Player;
        internal int Silver => Player.Inventory.AvailableMoney;
        internal Contract Contract(int region = 0) => Expansion.At(region).Save(Player);
        internal Character Enemy(string uid) => CharacterManager.Instance.GetCharacter(uid);
        internal int PatchCount => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Expansion.PluginId));

        /// <summary>Runs the command lines and returns what they printed.</summary>
        internal string Run(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string line in lines) Driver.Run(line);
            return output.ToString().Substring(start);
        }

        internal string Printed => output.ToString();

        /// <summary>Quits and starts again in the same game folder; the given edits go into the config first.</summary>
        internal Session Restart(params (string key, string value)[] edits)
        {
            Dispose();
            Edit(Game, edits);
            return new Session(Game);
        }

        /// <summary>Sets "key = value" lines in the plugin's config file; "section/key" names the section.</summary>
        internal static void Edit(string game, params (string key, string value)[] edits)
        {
            string path = Path.Combine(game, "BepInEx", "config", Expansion.PluginId + ".cfg");
            var lines = File.ReadAllLines(path).ToList();
            foreach (var (name, value) in edits)
            {
                string[] parts = name.Split('/');
                string key = parts[^1];
                int from = parts.Length == 1 ? 0 : lines.IndexOf("[" + parts[0] + "]");
                int i = lines.FindIndex(Math.Max(0, from), l => l.StartsWith(key + " = ", StringComparison.Ordinal));
                Assert.True(from >= 0 && i >= 0, name);
                lines[i] = key + " = " + value;
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>A new game whose config is written once and then edited before the start that is returned.</summary>
        internal static Session WithSettings(params (string key, string value)[] edits)
        {
            using var first = new Session();
            return first.Restart(edits);
        }

        public void Dispose()
        {
            if (Driver == null) return;
            Driver.Quit();
            Driver = null;
            Console.SetOut(console);
        }
    }
}
