/*
 * The driver: plays the game's part around the plugin, one typed command a line. It loads a plugin
 * folder as BepInEx and SideLoader do, makes the local host player, loads that character's save and
 * runs frames. The working folder plays the game's folder (BepInEx/config, SaveGames).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SideLoader;
using SideLoader.SaveData;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Stubs
{
    public sealed class Driver
    {
        public const string StartScene = "CierzoNewTerrain";
        public const string PlayerUid = "hostPlayerUID000000000a";
        public const int RationId = 100, RecipeId = 200, QuestId = 300;
        private const string Commands = "scene NAME | enemy \"NAME\" OBJECT UID FACTION X Z [EVENT] | shop UID | buy ID | sell ID | inv | use ID | kill UID | wait HOURS | journal | move X Z | compass | map | close | save | quit";

        public Character Player { get; private set; }
        public UICompass Compass { get; private set; }
        public MapDisplay Map { get; private set; }
        private Merchant shop;
        /// <summary>What each scene holds: the enemies spawned there, made again whenever the scene loads.</summary>
        private readonly Dictionary<string, List<string[]>> spawns = new Dictionary<string, List<string[]>>();

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Stubs PLUGIN_FOLDER   (the plugin's build output)");
                return 2;
            }
            var driver = new Driver(args[0], Directory.GetCurrentDirectory());
            string line;
            while ((line = Console.ReadLine()) != null && driver.Run(line)) { }
            driver.Quit();
            return 0;
        }

        public Driver(string pluginFolder, string gameFolder)
        {
            Engine.Reset();
            Chainloader.Reset();
            ResourcesPrefabManager.Instance.Clear();
            Paths.GameRootPath = gameFolder;
            EnvironmentConditions.GameTime = 0;
            PhotonNetwork.offlineMode = true;
            // PUN's inRoom is a read-only property that follows the connection state, but in this
            // stub it is a plain field, so the driver sets it to false itself to play outside any
            // room.
            PhotonNetwork.inRoom = false;
            MakeWorld();
            Chainloader.Load(typeof(Driver).Assembly, typeof(Driver).Assembly.Location);
            Chainloader.LoadFolder(pluginFolder);
            SL.LoadItems(pluginFolder);
            SceneManager.LoadScene(StartScene);
            MakePlayer();
            LoadGame();
            PlayerSaveExtension.LoadAll(Player, Player.IsWorldHost);
            Engine.Frame();
            Console.WriteLine("In " + StartScene + " at game hour " + EnvironmentConditions.GameTime + " with " + Player.Inventory.AvailableMoney + " silver.");
        }

        private void MakeWorld()
        {
            var game = new GameObject("Game");
            UnityEngine.Object.DontDestroyOnLoad(game);
            game.AddComponent<CharacterManager>();
            game.AddComponent<NetworkLevelLoader>();
            Global.AudioManager = game.AddComponent<GlobalAudioManager>();
            Compass = new GameObject("Compass", typeof(RectTransform)).AddComponent<UICompass>();
            UnityEngine.Object.DontDestroyOnLoad(Compass);
            Map = new GameObject("MapDisplay", typeof(RectTransform)).AddComponent<MapDisplay>();
            Map.WorldMapMarkers = new GameObject("WorldMapMarkers", typeof(RectTransform)).GetComponent<RectTransform>();
            Map.WorldMapMarkers.SetParent(Map.transform, false);
            UnityEngine.Object.DontDestroyOnLoad(Map);

            Prefab<Item>(RationId, "Ration", 10);
            Prefab<RecipeItem>(RecipeId, "Recipe: Ration", 30).Recipe = "Ration";
            Quest quest = Prefab<Quest>(QuestId, "Donor Quest", 0);
            quest.gameObject.AddComponent<QuestProgress>().DonorLines = new[] { "Speak to the donor quest's giver." };
        }

        private static T Prefab<T>(int id, string name, int value) where T : Item
        {
            T item = new GameObject(name).AddComponent<T>();
            item.ItemID = id;
            item.m_name = name;
            item.Value = value;
            ResourcesPrefabManager.Instance.Register(item);
            return item;
        }

        private void MakePlayer()
        {
            var go = new GameObject("PlayerChar");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Player = go.AddComponent<Character>();
            Player.UID = PlayerUid;
            Player.Name = "Player";
            Player.Faction = Character.Factions.Player;
            Player.Initialized = Player.IsLocalPlayer = Player.IsWorldHost = true;
            Player.CharacterUI = go.AddComponent<CharacterUI>();
            Player.Inventory = go.AddComponent<CharacterInventory>();
            Player.Inventory.AvailableMoney = 200;
            Player.Inventory.Pouch = Child<ItemContainer>(go, "Pouch");
            Player.Inventory.Pouch.Owner = Player;
            Player.Inventory.QuestKnowledge = Child<CharacterQuestKnowledge>(go, "QuestKnowledge");
            Player.Inventory.QuestKnowledge.Owner = Player;
            CharacterManager.Instance.Characters[Player.UID] = Player;
            Compass.LocalCharacter = Player;
            Compass.TargetTransform = Player.transform;
        }

        private static T Child<T>(GameObject parent, string name) where T : Component
        {
            T component = new GameObject(name).AddComponent<T>();
            component.transform.SetParent(parent.transform, false);
            return component;
        }

        private string GameSavePath => Path.Combine(Paths.GameRootPath, "SaveGames", PlayerUid, "character.txt");

        /// <summary>The game's own part of the save: game time, silver, items and known quests.</summary>
        private void SaveGame()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GameSavePath));
            File.WriteAllLines(GameSavePath, new[]
            {
                "time=" + EnvironmentConditions.GameTime.ToString(CultureInfo.InvariantCulture),
                "silver=" + Player.Inventory.AvailableMoney,
                "items=" + string.Join(",", Player.Inventory.Pouch.Items.Select(i => i.ItemID)),
                "quests=" + string.Join(",", Player.Inventory.QuestKnowledge.Items.Select(i => i.ItemID)),
            });
        }

        private void LoadGame()
        {
            if (!File.Exists(GameSavePath)) return;
            Dictionary<string, string> save = File.ReadAllLines(GameSavePath).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            EnvironmentConditions.GameTime = double.Parse(save["time"], CultureInfo.InvariantCulture);
            Player.Inventory.AvailableMoney = int.Parse(save["silver"], CultureInfo.InvariantCulture);
            foreach (int id in Ids(save["items"])) Player.Inventory.Pouch.Add(ResourcesPrefabManager.Instance.GenerateItem(id));
            foreach (int id in Ids(save["quests"])) Player.Inventory.QuestKnowledge.ReceiveQuest(id);
        }

        private static IEnumerable<int> Ids(string list) =>
            list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture))
                .Where(id => ResourcesPrefabManager.Instance.GetItemPrefab(id));

        public void Quit()
        {
            Engine.Reset();
            Chainloader.Reset();
            Console.WriteLine("Bye.");
        }

        /// <summary>Runs one command line and one frame after it; false once the player quits.</summary>
        public bool Run(string line)
        {
            List<string> words = Split(line);
            if (words.Count == 0) return true;
            string command = words[0].ToLowerInvariant();
            if (command == "quit") return false;
            try
            {
                if (!Execute(command, words.Skip(1).ToArray())) Console.WriteLine("Unknown or incomplete command. Commands: " + Commands);
            }
            catch (FormatException)
            {
                Console.WriteLine("A number was expected. Commands: " + Commands);
            }
            Engine.Frame();
            return true;
        }

        private bool Execute(string command, string[] a)
        {
            switch (command)
            {
                case "scene" when a.Length == 1: Travel(a[0]); return true;
                case "enemy" when a.Length == 6 || a.Length == 7:
                    spawns.TryAdd(SceneManager.GetActiveScene().name, new List<string[]>());
                    spawns[SceneManager.GetActiveScene().name].Add(a);
                    Spawn(a);
                    return true;
                case "shop" when a.Length == 1: OpenShop(a[0]); return true;
                case "buy" when a.Length == 1: Buy(Number(a[0])); return true;
                case "sell" when a.Length == 1: Sell(Number(a[0])); return true;
                case "inv" when a.Length == 0:
                    Console.WriteLine("Silver: " + Player.Inventory.AvailableMoney);
                    foreach (Item item in Player.Inventory.Pouch.Items) Console.WriteLine("  " + item.ItemID + " " + item.Name);
                    return true;
                case "use" when a.Length == 1: Use(Number(a[0])); return true;
                case "kill" when a.Length == 1: Kill(a[0]); return true;
                case "wait" when a.Length == 1: Wait(Decimal(a[0])); return true;
                case "journal" when a.Length == 0: Journal(); return true;
                case "move" when a.Length == 2:
                    Player.transform.position = new Vector3(Decimal(a[0]), 0, Decimal(a[1]));
                    Console.WriteLine("Player at " + Player.transform.position + ".");
                    return true;
                case "compass" when a.Length == 0: Engine.Frame(); Show("Compass", Compass.transform); return true;
                case "map" when a.Length == 0: Map.Show(); Show("Map", Map.WorldMapMarkers); return true;
                case "close" when a.Length == 0: Map.OnHide(); Show("Map", Map.WorldMapMarkers); return true;
                case "save" when a.Length == 0:
                    SaveGame();
                    PlayerSaveExtension.SaveAll(Player, Player.IsWorldHost);
                    Console.WriteLine("Saved.");
                    return true;
                default: return false;
            }
        }

        private static int Number(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        private static float Decimal(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static List<string> Split(string line)
        {
            var words = new List<string>();
            bool quoted = false;
            var word = new System.Text.StringBuilder();
            foreach (char c in line.Trim() + " ")
            {
                if (c == '"') quoted = !quoted;
                else if (c == ' ' && !quoted)
                {
                    if (word.Length > 0) words.Add(word.ToString());
                    word.Clear();
                }
                else word.Append(c);
            }
            return words;
        }

        /// <summary>Loads a scene as the game does: the level loader is busy for one frame, then done.</summary>
        private void Travel(string scene)
        {
            shop = null;
            NetworkLevelLoader.Instance.IsOverallLoadingDone = false;
            Console.WriteLine("Entering " + scene + ".");
            // Unity's SceneManager.LoadScene takes no callback, but this stub's overload takes
            // one. The driver uses it to spawn again each enemy recorded for that scene and not
            // yet killed.
            SceneManager.LoadScene(scene, () =>
            {
                if (spawns.TryGetValue(scene, out List<string[]> list)) foreach (string[] spec in list) Spawn(spec);
            });
            Engine.Frame();
            NetworkLevelLoader.Instance.IsOverallLoadingDone = true;
        }

        /// <summary>enemy "Display name" ObjectName UID Faction X Z [death quest event]</summary>
        private static void Spawn(string[] a)
        {
            if (!Enum.TryParse(a[3], true, out Character.Factions faction))
            {
                Console.WriteLine("Unknown faction " + a[3] + ": " + string.Join(", ", Enum.GetNames(typeof(Character.Factions))));
                return;
            }
            var go = new GameObject(a[1]);
            Character enemy = go.AddComponent<Character>();
            enemy.UID = a[2];
            enemy.Name = a[0];
            enemy.Faction = faction;
            enemy.IsAI = enemy.Initialized = true;
            go.transform.position = new Vector3(Decimal(a[4]), 0, Decimal(a[5]));
            go.AddComponent<LootableOnDeath>();
            if (a.Length == 7)
                go.AddComponent<QuestEventOnDeath>().Link(new QuestEventReference { UID = a[6], Event = new QuestEvent { EventName = a[6] } });
            CharacterManager.Instance.Characters[enemy.UID] = enemy;
            Console.WriteLine("Spawned " + enemy.Name + " (" + enemy.UID + ") at " + go.transform.position + ".");
        }

        private void OpenShop(string holderUid)
        {
            shop = UnityEngine.Object.FindObjectsOfType<Merchant>().FirstOrDefault(m => m.HolderUID == holderUid)
                ?? Merchant.Create(holderUid, new Dropable(RationId, RecipeId));
            shop.OnReceiveConfirmStartShopping(true, Player);
            Console.WriteLine("Shop " + holderUid + ":");
            foreach (Item item in shop.MerchantPouch.Items)
                Console.WriteLine("  " + item.ItemID + " " + item.Name + " - " + item.GetBuyValue(Player, shop, true) + " silver");
        }

        private Item InShop(int id)
        {
            if (!shop) Console.WriteLine("No shop is open.");
            Item item = shop ? shop.MerchantPouch.Find(id) : null;
            if (shop && !item) Console.WriteLine("The shop has no item " + id + ".");
            return item;
        }

        private Item Owned(int id)
        {
            Item item = Player.Inventory.Pouch.Find(id);
            if (!item) Console.WriteLine("You have no item " + id + ".");
            return item;
        }

        private void Buy(int id)
        {
            Item item = InShop(id);
            if (!item) return;
            int price = item.GetBuyValue(Player, shop, true);
            shop.BuyCart.ItemsInCart.Add(new CartLine { Item = item, Quantity = 1 });
            bool paid = Player.Inventory.AvailableMoney >= price;
            shop.OnReceiveTransactionResult(paid);
            Console.WriteLine(paid ? "Bought " + item.Name + " for " + price + " silver." : "Not enough silver for " + item.Name + ".");
        }

        private void Sell(int id)
        {
            Item item = Owned(id);
            if (!item) return;
            if (!shop)
            {
                Console.WriteLine("No shop is open.");
                return;
            }
            shop.AddToSellCart(item, 1);
            bool accepted = shop.SellCart.ItemsInCart.Any(line => line.Item == item);
            shop.OnReceiveTransactionResult(accepted);
            Console.WriteLine(accepted ? "Sold " + item.Name + " for " + item.Value + " silver." : item.Name + " cannot be sold.");
        }

        private void Use(int id)
        {
            Item item = Owned(id);
            if (!item) return;
            bool used = item is RecipeItem recipe && recipe.Use(Player);
            Console.WriteLine(used ? "Used " + item.Name + "." : item.Name + " was not used.");
        }

        private void Kill(string uid)
        {
            Character enemy = CharacterManager.Instance.GetCharacter(uid);
            if (!enemy || enemy == Player || enemy.IsDead)
            {
                Console.WriteLine("No living enemy " + uid + " here.");
                return;
            }
            enemy.Die();
            if (spawns.TryGetValue(SceneManager.GetActiveScene().name, out List<string[]> list)) list.RemoveAll(spec => spec[2] == uid);
            Console.WriteLine(enemy.Name + " died.");
        }

        private static void Wait(float hours)
        {
            EnvironmentConditions.GameTime += hours;
            for (int i = 0; i < 10; i++) Engine.Frame();
            Console.WriteLine("Game hour " + EnvironmentConditions.GameTime.ToString(CultureInfo.InvariantCulture) + ".");
        }

        private void Journal()
        {
            foreach (Quest quest in Player.Inventory.QuestKnowledge.Items.OfType<Quest>())
            {
                Console.WriteLine(quest.Name + (quest.IsCompleted ? " (completed)" : ""));
                foreach (QuestLogEntry entry in quest.LogEntries) Console.WriteLine("  [" + (entry.Completed ? "x" : " ") + "] " + entry.Text);
            }
        }

        private static void Show(string what, Transform parent)
        {
            Image dot = Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).GetComponent<Image>())
                .FirstOrDefault(image => image && image.enabled);
            Console.WriteLine(!dot ? what + ": no bounty dot." : what + ": bounty dot at " + (Vector2)dot.rectTransform.localPosition +
                " size " + dot.rectTransform.sizeDelta.x + " scale " + dot.rectTransform.localScale.x + " colour " + dot.color + ".");
        }
    }
}
