/*
 * Stand-in for the respawnableUniques plugin, a soft dependency: the plugin reads its instance list
 * uniqueDEEnemies (death quest event names) and its static questEvents (quest event UIDs) by
 * reflection. Here both are filled from this stand-in's own config file.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;

[BepInPlugin("johbenji.respawnableUniques", "Respawnable Uniques stand-in", "1.0.0")]
public class RespawnableUniques : BaseUnityPlugin
{
    private List<string> uniqueDEEnemies = new List<string>();
    private static Dictionary<string, string> questEvents = new Dictionary<string, string>();

    private void Awake()
    {
        uniqueDEEnemies = Split(Config.Bind("Uniques", "Death events", "", "Quest event names of unique deaths, comma separated.").Value);
        questEvents = Split(Config.Bind("Uniques", "Quest event UIDs", "", "Quest event UIDs of unique encounters, comma separated.").Value)
            .ToDictionary(uid => "event_" + uid, uid => uid);
    }

    private static List<string> Split(string text) => text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
}
