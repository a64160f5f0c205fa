/*
 * Stand-in for the game itself (global namespace): each class and member that the plugin calls, with
 * the plainest working body, plus what the driver needs to play them. A method the plugin patches has
 * one overload and is never inlined, so the patch always runs. The prefabs are this stand-in's own:
 * a ration, one recipe scroll and one quest, the donors that the plugin's item templates copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item : MonoBehaviour
{
    public int ItemID;
    internal string m_name;
    internal int Value;
    public string Description;
    public int RemainingAmount = 1;
    public bool IsPendingDestroy;
    internal ItemContainer ParentContainer;
    public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get => m_name; }
    public Character OwnerCharacter => ParentContainer ? ParentContainer.Owner : null;

    public void RemoveQuantity(int quantity)
    {
        RemainingAmount -= quantity;
        if (RemainingAmount > 0) return;
        IsPendingDestroy = true;
        if (ParentContainer) ParentContainer.Remove(this);
        Destroy(gameObject);
    }

    /// <summary>The item's base value, whoever buys it and wherever.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetBuyValue(Character _player, Merchant _merchant, bool _useMerchantMultiplier) => Value;
}

public class RecipeItem : Item
{
    internal string Recipe;

    /// <summary>Teaches the recipe and uses the scroll up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Use(Character _character)
    {
        if (!_character || _character.Inventory.Recipes.Contains(Recipe)) return false;
        _character.Inventory.Recipes.Add(Recipe);
        Console.WriteLine("Learned the recipe " + Recipe + ".");
        RemoveQuantity(1);
        return true;
    }
}

public class QuestLogEntry
{
    public readonly string Text;
    public bool Completed { get; private set; }
    public QuestLogEntry(string _text, int _uid) { Text = _text; }
    public void SetIsCompleted(bool _completed) => Completed = _completed;
}

public class Quest : Item
{
    private bool completed;
    public IList<QuestLogEntry> LogEntries
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            QuestProgress progress = GetComponent<QuestProgress>();
            return progress && progress.Log != null ? progress.Log : new List<QuestLogEntry>();
        }
    }
    public bool IsCompleted { [MethodImpl(MethodImplOptions.NoInlining)] get => completed; }
    public void SetIsCompleted() => completed = true;
}

public class QuestProgress : MonoBehaviour
{
    internal string[] DonorLines = new string[0];
    internal List<QuestLogEntry> Log;

    /// <summary>Starts the quest's own log lines.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableQuest() => Log = DonorLines.Select(line => new QuestLogEntry(line, 0)).ToList();
}

public class QuestEvent { public string EventName; }
public class QuestEventReference { public string UID; public QuestEvent Event; }
public class QuestEventOnDeath : MonoBehaviour
{
    private QuestEventReference m_questEventRef;
    internal void Link(QuestEventReference reference) => m_questEventRef = reference;
}
public class LootableOnDeath : MonoBehaviour { }

/// <summary>Items held as children of the container's transform.</summary>
public class ItemContainer : MonoBehaviour
{
    private readonly List<Item> items = new List<Item>();
    internal Character Owner;
    internal IEnumerable<Item> Items => items.Where(item => item).ToList();
    internal void Add(Item item)
    {
        if (item.ParentContainer) item.ParentContainer.Remove(item);
        items.Add(item);
        item.ParentContainer = this;
        item.transform.SetParent(transform, false);
    }
    internal void Remove(Item item)
    {
        items.Remove(item);
        item.ParentContainer = null;
    }
    internal Item Find(int id) => Items.FirstOrDefault(item => item.ItemID == id);
}

public class Dropable
{
    internal readonly int[] ItemIDs;
    internal Dropable(params int[] ids) { ItemIDs = ids; }
    internal void GenerateContents(ItemContainer container)
    {
        foreach (int id in ItemIDs) container.Add(ResourcesPrefabManager.Instance.GenerateItem(id));
    }
}

public class MerchantPouch : ItemContainer
{
    public Merchant Merchant { get; internal set; }

    /// <summary>Clears the pouch and fills it again from the merchant's drop table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshInventory(Dropable _dropable)
    {
        foreach (Item item in Items) { Remove(item); Destroy(item.gameObject); }
        _dropable.GenerateContents(this);
    }
    public List<Item> GetItemsFromID(int _itemID) => Items.Where(item => item.ItemID == _itemID).ToList();
}

public class CartLine { public Item Item; public int Quantity; }
public class ShoppingCart { public readonly List<CartLine> ItemsInCart = new List<CartLine>(); }

public class Merchant : MonoBehaviour
{
    /// <summary>Game hours between two refreshes of the merchant's own stock.</summary>
    internal const double RefreshHours = 72;
    public string HolderUID;
    public MerchantPouch MerchantPouch { get; private set; }
    public ShoppingCart BuyCart { get; } = new ShoppingCart();
    internal ShoppingCart SellCart { get; } = new ShoppingCart();
    public Character Buyer { get; private set; }
    internal Dropable Stock;
    private double nextRefresh = double.MinValue;

    internal static Merchant Create(string holderUid, Dropable stock)
    {
        var go = new GameObject("Merchant_" + holderUid);
        Merchant merchant = go.AddComponent<Merchant>();
        merchant.HolderUID = holderUid;
        merchant.Stock = stock;
        merchant.MerchantPouch = new GameObject("MerchantPouch").AddComponent<MerchantPouch>();
        merchant.MerchantPouch.Merchant = merchant;
        merchant.MerchantPouch.transform.SetParent(go.transform, false);
        return merchant;
    }

    /// <summary>Opens the shop for the buyer; the stock is refreshed when its time has come.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveConfirmStartShopping(bool _confirmed, Character _buyer)
    {
        if (!_confirmed) return;
        Buyer = _buyer;
        if (EnvironmentConditions.GameTime < nextRefresh) return;
        nextRefresh = EnvironmentConditions.GameTime + RefreshHours;
        MerchantPouch.RefreshInventory(Stock);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSellCart(Item _item, int _quantity) => SellCart.ItemsInCart.Add(new CartLine { Item = _item, Quantity = _quantity });

    /// <summary>On success the bought items go to the buyer for their price and the sold ones to the merchant.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveTransactionResult(bool _success)
    {
        if (_success)
        {
            foreach (CartLine line in BuyCart.ItemsInCart)
            {
                Buyer.Inventory.AvailableMoney -= line.Item.GetBuyValue(Buyer, this, true);
                Buyer.Inventory.Pouch.Add(line.Item);
            }
            foreach (CartLine line in SellCart.ItemsInCart)
            {
                Buyer.Inventory.AvailableMoney += line.Item.Value;
                MerchantPouch.Add(line.Item);
            }
        }
        BuyCart.ItemsInCart.Clear();
        SellCart.ItemsInCart.Clear();
    }
}

public class CharacterUI : MonoBehaviour
{
    /// <summary>
    /// Prints the text to the console in this stub, where the game shows it as an on-screen
    /// notification.
    /// </summary>
    public void ShowInfoNotification(string _text) => Console.WriteLine("[Notice] " + _text);
}

public class CharacterQuestKnowledge : ItemContainer
{
    public bool IsItemLearned(int _itemID) => Find(_itemID);
    public Item GetItemFromItemID(int _itemID) => Find(_itemID);

    /// <summary>Makes the quest from its prefab and enables its progress.</summary>
    public void ReceiveQuest(int _questID)
    {
        if (!(ResourcesPrefabManager.Instance.GenerateItem(_questID) is Quest quest)) return;
        Add(quest);
        QuestProgress progress = quest.GetComponent<QuestProgress>();
        if (progress) progress.EnableQuest();
    }
}

public class CharacterInventory : MonoBehaviour
{
    public CharacterQuestKnowledge QuestKnowledge { get; internal set; }
    internal ItemContainer Pouch;
    internal int AvailableMoney;
    internal readonly List<string> Recipes = new List<string>();
    public void ReceiveMoneyReward(int _amount) => AvailableMoney += _amount;
}

public class Character : MonoBehaviour
{
    public enum Factions { NONE, Player, Bandits, Mercs, Animals, Golems, Undead, Eldrazi }
    public string UID;
    public string Name;
    public Factions Faction;
    public bool IsAI, IsDead, Initialized, Invincible, IsLocalPlayer, IsWorldHost;
    public string SummonerUID;
    public CharacterUI CharacterUI { get; internal set; }
    public CharacterInventory Inventory { get; internal set; }

    /// <summary>
    /// Only marks the character dead in this stub. There is no loot, no quest event from a linked
    /// QuestEventOnDeath and none of the game's other death handling.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die() => IsDead = true;

    private void OnDestroy()
    {
        if (CharacterManager.Instance && CharacterManager.Instance.GetCharacter(UID) == this)
            CharacterManager.Instance.Characters.Remove(UID);
    }
}

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; private set; }
    public Dictionary<string, Character> Characters { get; } = new Dictionary<string, Character>();
    private void Awake() => Instance = this;
    public Character GetCharacter(string _uid) => _uid != null && Characters.TryGetValue(_uid, out Character c) ? c : null;
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance { get; private set; }
    public bool IsOverallLoadingDone { get; internal set; } = true;
    private void Awake() => Instance = this;
}

public class GlobalAudioManager : MonoBehaviour
{
    public enum Sounds { Pickup_Silver }
    /// <summary>
    /// Plays no sound in this stub and only prints the sound's name. The delay, volume and pitch
    /// arguments are ignored.
    /// </summary>
    public void PlaySound(Sounds _sound, float _delay, float _volume, float _pitch, float _minPitch, float _maxPitch) =>
        Console.WriteLine("[Sound] " + _sound);
}

public static class Global
{
    public static GlobalAudioManager AudioManager { get; internal set; }
}

public static class EnvironmentConditions
{
    /// <summary>Game hours since the world began.</summary>
    public static double GameTime;
}

public class ResourcesPrefabManager
{
    public static ResourcesPrefabManager Instance { get; } = new ResourcesPrefabManager();
    private readonly Dictionary<int, Item> prefabs = new Dictionary<int, Item>();
    public Item GetItemPrefab(int _itemID) => prefabs.TryGetValue(_itemID, out Item item) ? item : null;

    /// <summary>Keeps an inactive object as the prefab of its item id.</summary>
    internal void Register(Item prefab)
    {
        prefab.gameObject.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab.gameObject);
        prefabs[prefab.ItemID] = prefab;
    }
    internal Item GenerateItem(int id)
    {
        Item prefab = GetItemPrefab(id);
        if (!prefab) return null;
        Item item = UnityEngine.Object.Instantiate(prefab);
        item.gameObject.SetActive(true);
        return item;
    }
    internal void Clear() => prefabs.Clear();
}

public class UICompass : MonoBehaviour
{
    internal const float StripHalfWidth = 300;
    public Character LocalCharacter;
    public Transform TargetTransform;
    /// <summary>The way the character faces, flat on the ground.</summary>
    public Vector3 CompassDir { get; internal set; } = Vector3.forward;
    public float CompassAngleWidth = 120;

    /// <summary>
    /// Empty in this stub, so CompassDir never turns from straight ahead along +z. In the game the
    /// compass follows the player's view each frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    /// <summary>Places a bearing on the strip: the centre is straight ahead, each end half the angle width away.</summary>
    public bool IsVisibleOnCompass(float _angle, out Vector3 _position, out float _scale)
    {
        _position = new Vector3(_angle / (CompassAngleWidth * 0.5f) * StripHalfWidth, 0, 0);
        _scale = 1;
        return Mathf.Abs(_angle) <= CompassAngleWidth * 0.5f;
    }
}

public class MapSceneData { public string SceneName; }

public class MapDisplay : MonoBehaviour
{
    public bool IsDisplayed { get; private set; }
    public RectTransform WorldMapMarkers { get; internal set; }
    public MapSceneData CurrentMapScene { get; private set; }
#pragma warning disable CS0414 // read by the plugin through reflection
    private bool m_currentAreaHasMap;
    private float m_zoomLevelSmooth = 1;
#pragma warning restore CS0414

    internal void Show()
    {
        IsDisplayed = true;
        m_currentAreaHasMap = true;
        CurrentMapScene = new MapSceneData { SceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name };
        UpdateWorldMarkers();
    }
    private void Update() { if (IsDisplayed) UpdateWorldMarkers(); }

    /// <summary>
    /// Empty in this stub, so no markers are placed or moved unless the plugin's patch does it. In
    /// the game this refreshes the map's markers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWorldMarkers() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHide() => IsDisplayed = false;
}

public class MapWorldMarker : MonoBehaviour
{
    public Vector2 MapPosition { get; private set; }

    /// <summary>World x and z to map units at the given zoom.</summary>
    public void CalculateMapPosition(MapSceneData _scene, int _index, float _zoom) =>
        MapPosition = new Vector2(transform.position.x, transform.position.z) * _zoom;
}
