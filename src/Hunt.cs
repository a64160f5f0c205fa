/*
 * Runs one regional bounty hunt: a town merchant stocks a bounty paper, reading it opens a
 * contract, and a weighted random enemy in the region becomes the target. Harmony patches on the
 * merchant, item, quest, compass, map and character code call the internal methods, while the
 * plugin forwards scene loads and per-frame updates. All state lives in one Contract owned by the
 * saving host player; StateFor loads it lazily and Save hands it back. Target assignment may be
 * deferred until the player enters the region, and ResumeBounty restores or reassigns it after
 * loads. Everything is gated on offline play through Offline().
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SL = SideLoader;

namespace RalneLin;

/// <summary>
/// One instance per region; it holds only that region's contract, target and marker objects, so
/// several hunts can run side by side without sharing UI state.
/// </summary>
internal sealed class Hunt
{
    private const GlobalAudioManager.Sounds SilverPickupSound = GlobalAudioManager.Sounds.Pickup_Silver;
    internal readonly int PaperId;
    internal readonly int JournalId;
    private readonly string Town;
    private readonly string Region;
    private readonly string MerchantUid;
    private readonly string AlternateMerchantUid;
    private readonly Func<Character, Contract> read;
    internal readonly Rates rates;
    private readonly Options opt;
    private readonly Expansion host;
    /// <summary>
    /// The only character whose contract is held; Save and every reward, notice and compass check
    /// go through this character.
    /// </summary>
    private Character saveOwner;
    private Contract state;
    /// <summary>
    /// Running ResumeBounty coroutine, or null; it is cleared inside the coroutine so SceneLoaded
    /// can start a new one later.
    /// </summary>
    private Coroutine assignment;

    internal Hunt(Expansion plugin, int paper, int journal, string town, string region,
        string uid, string alt, Func<Character, Contract> reader, Rates settings)
    {
        host = plugin;
        PaperId = paper;
        JournalId = journal;
        Town = town;
        Region = region;
        MerchantUid = uid;
        AlternateMerchantUid = alt;
        read = reader;
        rates = settings;
        opt = rates.Opt;
    }

    /// <summary>
    /// Destroys every Unity object this hunt created, including the generated texture and sprite,
    /// which Unity does not free with their users.
    /// </summary>
    internal void Dispose()
    {
        if (assignment != null && host) host.StopCoroutine(assignment);
        if (mapDot) UnityEngine.Object.Destroy(mapDot.gameObject);
        if (mapProjection) UnityEngine.Object.Destroy(mapProjection.gameObject);
        if (compassDot) UnityEngine.Object.Destroy(compassDot.gameObject);
        if (dotSprite) UnityEngine.Object.Destroy(dotSprite);
        if (dotTexture) UnityEngine.Object.Destroy(dotTexture);
    }
    internal void Load(Character owner, Contract data)
    {
        // Only the world host loads a contract; calls for other characters leave the current state
        // untouched.
        if (!host || !host.enabled || !owner || !owner.IsWorldHost) return;
        // Stops any earlier resume so two ResumeBounty runs never modify the same state at once.
        if (assignment != null) host.StopCoroutine(assignment);
        saveOwner = owner;
        // A missing contract becomes a fresh, inactive one, so the other methods can assume state
        // is non-null once an owner is set.
        state = data ?? new Contract();
        // The cached target belongs to the previous owner or scene, so it is dropped and
        // ResumeBounty re-resolves it from TargetUid.
        liveTarget = null;
        if (rates.Enabled) assignment = host.StartCoroutine(ResumeBounty());
    }

    internal Contract Save(Character owner)
    {
        // Returns null for any character other than the owner, so another player's save never
        // receives this contract.
        if (!owner || owner != saveOwner) return null;
        return state;
    }

    private bool Offline()
    {
        // Also true when connected but not in a room, so only real multiplayer sessions disable
        // the feature.
        return PhotonNetwork.offlineMode || !PhotonNetwork.inRoom;
    }

    private Contract StateFor(Character player)
    {
        // Yields null in multiplayer or for non-host or remote players, which turns stocking,
        // purchases and reading into no-ops for them.
        if (!Offline() || !player || !player.IsLocalPlayer || !player.IsWorldHost) return null;
        if (saveOwner == player) return state;
        // A new local host player gets their contract through the reader delegate, and Load makes
        // them the owner.
        Load(player, read(player));
        return state;
    }

    private bool IsStore(Merchant merchant)
    {
        // The merchant must be in the town scene and carry one of the two configured holder UIDs;
        // the alternate UID is optional.
        return rates.Enabled && Offline() && merchant && merchant.gameObject.scene.name == Town &&
            ((string)merchant.HolderUID == MerchantUid ||
                (AlternateMerchantUid != null && (string)merchant.HolderUID == AlternateMerchantUid));
    }

    private bool Available(Item item)
    {
        return item && !item.IsPendingDestroy && item.RemainingAmount > 0;
    }

    internal void StockShop(Merchant __instance, bool __0, Character __1)
    {
        // The patched call's boolean argument must be true, otherwise the shop is left unchanged.
        if (!__0 || !IsStore(__instance)) return;
        EnsureStock(__instance.MerchantPouch as MerchantPouch, StateFor(__1));
    }

    internal void StockAfterRefresh(MerchantPouch __instance)
    {
        if (IsStore(__instance.Merchant))
            EnsureStock(__instance, StateFor(__instance.Merchant.Buyer));
    }

    private void EnsureStock(MerchantPouch pouch, Contract data)
    {
        // Stocks only after the restock hour. NextRestock defaults to 0, so a fresh contract gets
        // a paper on the first visit.
        if (!pouch || data == null || EnvironmentConditions.GameTime < data.NextRestock) return;
        // A usable paper already in the pouch blocks another, so at most one is stocked per
        // refresh.
        if (pouch.GetItemsFromID(PaperId).Any(Available)) return;
        // Skips the drop when the paper item is not registered, because SideLoader could not
        // create it.
        if (!ResourcesPrefabManager.Instance.GetItemPrefab(PaperId)) return;
        new SL.SL_ItemDrop
        {
            DroppedItemID = PaperId,
            MinQty = 1,
            MaxQty = 1,
        }.GenerateDrop(pouch.transform);
    }

    internal void FreePrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
    {
        // Overrides the price only for this merchant, so the same paper sold elsewhere keeps its
        // normal value.
        if (__instance.ItemID == PaperId && IsStore(__1)) __result = rates.Price;
    }

    internal bool PreventResale(Item __0)
    {
        // As a Harmony prefix, returning false skips the original method for the bounty paper, so
        // it cannot be sold back.
        return !__0 || __0.ItemID != PaperId;
    }

    internal void RecordPurchase(Merchant __instance, bool __0)
    {
        // Only a completed purchase at this store whose cart held at least one paper counts.
        if (!__0 || !IsStore(__instance) ||
            __instance.BuyCart.ItemsInCart.All(line => !line.Item || line.Item.ItemID != PaperId)) return;
        Contract data = StateFor(__instance.Buyer);
        if (data == null) return;
        // The restock timer starts at purchase time. Example: GameTime 100 and Restock 24 give the
        // next paper at game hour 124.
        data.NextRestock = EnvironmentConditions.GameTime + rates.Restock;
        host.Report("Bounty collected. Next stock at game hour " + data.NextRestock);
    }

    private void Notify(Character player, string text)
    {
        if (player && player.CharacterUI) player.CharacterUI.ShowInfoNotification(text);
    }

    /// <summary>
    /// Prefix on reading the paper. It always returns false for the paper, so the original reading
    /// logic never runs. __result is true only once the paper has been consumed.
    /// </summary>
    internal bool ReadBounty(RecipeItem __instance, Character __0, ref bool __result)
    {
        if (__instance.ItemID != PaperId) return true;
        __result = false;
        if (!rates.Enabled)
        {
            Notify(__0, "Bounties disabled in " + rates.Label + ". Your paper was kept.");
            return false;
        }
        Contract data = StateFor(__0);
        // The paper must still be usable and in the reader's own inventory.
        if (data == null || !Available(__instance) || __instance.OwnerCharacter != __0) return false;
        // Expiry is checked first, so an overdue hunt ends here and no longer blocks a new one.
        ExpireIfDue();
        if (data.Active)
        {
            Notify(__0, "You already have an active bounty.");
            return false;
        }
        // Checked before anything is consumed, so a missing journal quest leaves the paper in the
        // inventory.
        if (!(ResourcesPrefabManager.Instance.GetItemPrefab(JournalId) as Quest))
        {
            Notify(__0, "The bounty journal is unavailable. Your paper was kept.");
            return false;
        }
        // Resets every contract field except NextRestock, so nothing from the last hunt carries
        // over.
        data.Active = true;
        data.Completed = false;
        data.Expired = false;
        data.Timed = rates.Timed;
        data.Deadline = 0;
        data.TargetUid = null;
        data.Reward = 0;
        data.TargetName = null;
        __instance.RemoveQuantity(1);
        WriteJournal(__0, false);
        __result = true;
        // Outside the region, or with no eligible enemy, the bounty stays active without a target,
        // and ResumeBounty assigns one on entering the region.
        if ((SceneManager.GetActiveScene().name != Region || !TryAssign(__0)) && opt.Notices)
            Notify(__0, "Bounty accepted. A target will be assigned in the " + rates.Label + " overworld.");
        return false;
    }

    /// <summary>
    /// Accepts only living, initialized, active AI enemies in the given scene. Players, one
    /// excluded faction, summons, enemies without a UID, and NONE-faction characters without a
    /// LootableOnDeath are rejected.
    /// </summary>
    private bool Eligible(Character enemy, Scene scene)
    {
        if (!enemy || enemy.gameObject.scene != scene || !enemy.gameObject.activeInHierarchy ||
            !enemy.Initialized || !enemy.IsAI || enemy.IsDead || enemy.Invincible ||
            enemy.Faction == Character.Factions.Player || enemy.Faction == Character.Factions.Eldrazi ||
            !string.IsNullOrEmpty(enemy.SummonerUID) ||
            (enemy.Faction == Character.Factions.NONE &&
                !enemy.GetComponentInChildren<LootableOnDeath>(true)) ||
            string.IsNullOrEmpty((string)enemy.UID)) return false;
        // In these two regions, objects whose name starts with UNPC_ are excluded.
        if ((Region == "Abrassar" || Region == "AntiqueField") &&
            enemy.gameObject.name.StartsWith("UNPC_", StringComparison.OrdinalIgnoreCase))
            return false;
        // In AntiqueField, Galvanic Golems and these shielded golem objects are never chosen.
        if (Region == "AntiqueField" && (Galvanic(enemy.Name) ||
            enemy.gameObject.name.StartsWith("GolemShielded_OldHarmattan_",
                StringComparison.OrdinalIgnoreCase))) return false;
        // The manager must map this UID back to this exact instance, which rejects duplicate or
        // stale registrations.
        return CharacterManager.Instance.GetCharacter((string)enemy.UID) == enemy;
    }

    private bool Galvanic(string name)
    {
        return Region == "AntiqueField" &&
            string.Equals((name ?? "").Trim(), "Galvanic Golem", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Marks an enemy as unique from the hard-coded UID and name sets. If the respawnableUniques
    /// plugin is loaded, it also reads that plugin's private lists by reflection and matches the
    /// enemy's death quest events against them.
    /// </summary>
    private bool IsUnique(Character enemy)
    {
        // Region-specific GUIDs and known unique names are checked first.
        if ((Region == "ChersoneseNewTerrain" && CustomUniques.Contains((string)enemy.UID)) ||
            UniqueNames.Contains(enemy.Name ?? "")) return true;
        // Respawnable Uniques already identifies encounters protected by quest flags and stores
        // QuestEventReference values.
        if (!Chainloader.PluginInfos.TryGetValue("johbenji.respawnableUniques", out PluginInfo plugin) ||
            !plugin.Instance) return false;
        Type api = plugin.Instance.GetType();
        FieldInfo eventsField = AccessTools.Field(api, "uniqueDEEnemies");
        List<string> events = eventsField == null ? null : eventsField.GetValue(plugin.Instance) as List<string>;
        FieldInfo memoryField = AccessTools.Field(api, "questEvents");
        // questEvents is read as a static field, which is why GetValue receives null.
        Dictionary<string, string> memorized = memoryField == null ?
            null : memoryField.GetValue(null) as Dictionary<string, string>;
        foreach (QuestEventOnDeath death in enemy.GetComponentsInChildren<QuestEventOnDeath>(true))
        {
            // DeathEvent may be null if the private field is absent; the loop then skips every
            // component and the method returns false.
            QuestEventReference link = DeathEvent == null ? null :
                DeathEvent.GetValue(death) as QuestEventReference;
            if (link == null || link.Event == null) continue;
            if (events != null && events.Contains(link.Event.EventName)) return true;
            // The match runs on the stored quest event UID values, not on the dictionary keys.
            if (memorized != null && !string.IsNullOrEmpty(link.UID) && memorized.ContainsValue(link.UID))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gives an enemy a selection weight from rates.Chance, using its display name and object name
    /// as one text. Zero or negative weights are never picked in TryAssign.
    /// </summary>
    private float Weight(Character enemy)
    {
        string uid = (string)enemy.UID;
        string text = (enemy.Name ?? "") + " " + enemy.gameObject.name;
        // The ExtraUnique option can mark further enemies as unique by matching the same combined
        // text.
        bool unique = CheckUnique(enemy) || Options.Matches(opt.ExtraUnique, text);
        if (opt.Verbose) host.Report(text + " / " + Rates.Category(text, unique) + " / " + (rates.Stock.Contains(Rates.Id(uid)) ? "stock" : "added"));
        return rates.Chance(text, uid, unique);
    }

    private bool CheckUnique(Character enemy)
    {
        // Any reflection failure falls back to the name-only check, so an incompatible plugin
        // cannot break assignment.
        try { return IsUnique(enemy); }
        catch (Exception) { return UniqueNames.Contains(enemy.Name ?? ""); }
    }

    /// <summary>
    /// The reward is quoted from the same uniqueness test that Weight uses, so a unique pick also
    /// gets the unique price.
    /// </summary>
    private int GetReward(Character target)
    {
        return rates.Quote(target.Name, target.gameObject.name, (string)target.UID,
            CheckUnique(target) || Options.Matches(opt.ExtraUnique, (target.Name ?? "") + " " + target.gameObject.name));
    }

    private int Payout
    {
        // A missing or non-positive stored reward falls back to the Ordinary amount, for example
        // when no target has been assigned yet.
        get { return state == null || state.Reward <= 0 ? opt.Ordinary : state.Reward; }
    }

    /// <summary>
    /// Picks one target by weight in the active region scene and stores it in the contract. Returns
    /// false, leaving the bounty targetless, when nothing eligible has positive weight.
    /// </summary>
    private bool TryAssign(Character player)
    {
        Scene scene = SceneManager.GetActiveScene();
        if (!rates.Enabled || scene.name != Region || !CharacterManager.Instance) return false;
        List<Character> candidates = CharacterManager.Instance.Characters.Values
            .Where(enemy => Eligible(enemy, scene)).ToList();
        if (candidates.Count == 0) return false;
        float total = 0;
        float[] weights = new float[candidates.Count];
        int index;
        for (index = 0; index < candidates.Count; index++) total += weights[index] = Weight(candidates[index]);
        if (total <= 0) return false;
        // Roulette selection: pick falls in [0,total) and weights are subtracted in order.
        // Example: weights 1 and 3 with pick 2.5 leave 1.5 after the first, then go below zero on
        // the second, which is chosen.
        float pick = UnityEngine.Random.value * total;
        Character target = null;
        for (index = 0; index < candidates.Count; index++)
        {
            // Zero-weight entries are skipped, so rounding at the top end can only land on the
            // last positive-weight candidate.
            if (weights[index] <= 0) continue;
            target = candidates[index];
            if ((pick -= weights[index]) < 0) break;
        }
        if (!target) return false;
        state.TargetUid = (string)target.UID;
        liveTarget = target;
        state.Reward = GetReward(target);
        // The deadline is set only once; a later reassignment keeps the original time limit.
        if (state.Timed && state.Deadline <= 0) state.Deadline = EnvironmentConditions.GameTime + rates.Duration;
        // Strips these characters from the name before it is shown in notices and the journal.
        state.TargetName = (target.Name ?? "Enemy").Replace("#", "").Replace("\\", "").Replace("$", "");
        WriteJournal(player, false);
        if (opt.Notices) Notify(player, "BOUNTY : " + state.TargetName.ToUpperInvariant());
        host.Report("Assigned " + rates.Label + " bounty to " + state.TargetName + " (" +
                    state.TargetUid + ") for " + Payout + " silver from " + candidates.Count + " eligible enemies.");
        return true;
    }

    internal void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Character references from the previous scene are invalid, so the target and both markers
        // are reset before anything else.
        liveTarget = null;
        HideMapDot();
        if (compassDot) compassDot.enabled = false;
        // A zone transition recreates the overworld. Resume setup for an active bounty even if a
        // prior prompt coroutine was interrupted by the transition fade.
        if (rates.Enabled && scene.name == Region && state != null && state.Active && assignment == null)
            assignment = host.StartCoroutine(ResumeBounty());
    }

    /// <summary>
    /// Waits one frame and then until level loading has finished, so characters and quest knowledge
    /// exist before the contract is examined.
    /// </summary>
    private IEnumerator ResumeBounty()
    {
        yield return null;
        while (saveOwner && NetworkLevelLoader.Instance && !NetworkLevelLoader.Instance.IsOverallLoadingDone)
            yield return null;
        // Cleared before the checks below, so an early exit still lets SceneLoaded start a new
        // resume.
        assignment = null;
        Character player = saveOwner;
        if (!rates.Enabled || !player || state == null || !Offline()) yield break;
        ExpireIfDue();
        // If the journal quest is known but the contract is neither active nor finished, the
        // bounty is revived. This keeps a learned journal tied to a live hunt.
        if (opt.Recover && !state.Active && !state.Completed && !state.Expired && player.Inventory.QuestKnowledge &&
            player.Inventory.QuestKnowledge.IsItemLearned(JournalId))
        {
            state.Active = true;
            // A revived contract with no restock time gets one now, so the shop does not restock
            // at once.
            if (state.NextRestock <= 0) state.NextRestock = EnvironmentConditions.GameTime + rates.Restock;
            host.Report("Recovered the existing bounty journal. Target assignment will resume in " + rates.Label + ".");
        }
        if (state.Active || state.Completed) WriteJournal(player, state.Completed);
        if (!state.Active || SceneManager.GetActiveScene().name != Region || !CharacterManager.Instance) yield break;
        Character target = string.IsNullOrEmpty(state.TargetUid) ? null :
            CharacterManager.Instance.GetCharacter(state.TargetUid);
        // The saved target is kept if it is still eligible in this scene; no new reward is quoted.
        if (!Galvanic(state.TargetName) && Eligible(target, SceneManager.GetActiveScene())) { liveTarget = target; host.Report("Restored active bounty target " + state.TargetUid + "."); yield break; }
        // With replacement off, the hunt waits for the saved UID unless that target is an excluded
        // AntiqueField golem, which is always replaced.
        if (!rates.Replace && !string.IsNullOrEmpty(state.TargetUid) && !Galvanic(state.TargetName) &&
            !(Region == "AntiqueField" && target && (Galvanic(target.Name) ||
                target.gameObject.name.StartsWith("GolemShielded_OldHarmattan_",
                    StringComparison.OrdinalIgnoreCase))))
        {
            if (opt.Notices) Notify(player, "Bounty target unavailable. Waiting for the same enemy.");
            yield break;
        }
        // Clearing these fields makes TryAssign quote a new reward, and Payout falls back to
        // Ordinary until then.
        state.TargetUid = null;
        state.TargetName = null;
        state.Reward = 0;
        if (!TryAssign(player) && opt.Notices) Notify(player, "No living enemies are available for this bounty yet.");
    }

    /// <summary>
    /// True only for the contract's target UID, in the region scene, while the bounty is active.
    /// </summary>
    private bool IsTarget(Character enemy)
    {
        return state != null && state.Active && enemy &&
               SceneManager.GetActiveScene().name == Region &&
               enemy.gameObject.scene == SceneManager.GetActiveScene() &&
               !string.IsNullOrEmpty(state.TargetUid) && (string)enemy.UID == state.TargetUid;
    }

    /// <summary>
    /// Ends a timed bounty once GameTime reaches the deadline and returns true only when it expired
    /// now. A deadline of 0 means no target has been assigned yet, so the clock has not started.
    /// </summary>
    private bool ExpireIfDue()
    {
        if (!host || !saveOwner || !Offline() || state == null || !state.Active || !state.Timed ||
            state.Deadline <= 0 || EnvironmentConditions.GameTime < state.Deadline) return false;
        state.Active = false;
        state.Expired = true;
        liveTarget = null;
        HideMapDot();
        if (compassDot) compassDot.enabled = false;
        if (opt.Notices) Notify(saveOwner, "Bounty expired: " + (state.TargetName ?? "Unknown target"));
        host.Report("Bounty expired for " + state.TargetUid + " at game hour " + state.Deadline);
        return true;
    }

    internal void Update()
    {
        if (!rates.Enabled) return;
        if (state != null && state.Active && state.Timed && state.Deadline > 0 &&
            NetworkLevelLoader.Instance && NetworkLevelLoader.Instance.IsOverallLoadingDone) ExpireIfDue();
        // Deaths are polled every Poll seconds of unscaled time, so the check keeps its rate when
        // the game time scale changes.
        if (!liveTarget || Time.unscaledTime < nextDeathCheck) return;
        nextDeathCheck = Time.unscaledTime + opt.Poll;
        if (liveTarget.IsDead) TargetDied(liveTarget);
    }
    internal void UpdateCompass(UICompass __instance)
    {
        // Draws only on the owner's compass, never on another local player's UI.
        if (!host || !saveOwner || __instance.LocalCharacter != saveOwner) return;
        DrawCompassDot(__instance);
    }

    private Character liveTarget;
    private float nextDeathCheck;

    private static readonly FieldInfo AreaHasMap =
        AccessTools.Field(typeof(MapDisplay), "m_currentAreaHasMap");
    private Image compassDot;
    private Image mapDot;
    private MapWorldMarker mapProjection;
    private UICompass bountyCompass;
    private Texture2D dotTexture;
    private Sprite dotSprite;

    /// <summary>
    /// Places the dot on the compass strip from the horizontal signed angle between the compass
    /// direction and the target.
    /// </summary>
    private void DrawCompassDot(UICompass compass)
    {
        if (!opt.Compass || !Offline() || !IsTarget(liveTarget) || liveTarget.IsDead ||
            !compass.TargetTransform)
        {
            if (compassDot) compassDot.enabled = false;
            return;
        }
        if (!compassDot || bountyCompass != compass) CreateCompassDot(compass);

        Vector3 forward = compass.CompassDir;
        Vector3 toTarget = liveTarget.transform.position - saveOwner.transform.position;
        forward.y = 0;
        toTarget.y = 0;
        // The dot is hidden when the target is within Near units; squared lengths are compared to
        // avoid a square root.
        if (forward.sqrMagnitude < 0.001f || toTarget.sqrMagnitude < opt.Near * opt.Near)
        {
            compassDot.enabled = false;
            return;
        }

        float angle = Vector3.SignedAngle(forward, toTarget, Vector3.up);
        // Keeps a 5-degree margin inside each half of the strip. Example: a width of 120 gives a
        // limit of 55 degrees.
        float limit = Mathf.Max(0, compass.CompassAngleWidth * 0.5f - 5f);
        // When Edge is on, off-strip targets are clamped to the border and drawn at EdgeAlpha;
        // when it is off, they are hidden.
        if (!opt.Edge && Mathf.Abs(angle) > limit)
        {
            compassDot.enabled = false;
            return;
        }
        Vector3 position;
        float scale;
        compassDot.enabled = compass.IsVisibleOnCompass(Mathf.Clamp(angle, -limit, limit), out position, out scale);
        compassDot.rectTransform.localPosition = position + Vector3.up * opt.Offset;
        compassDot.rectTransform.localScale = Vector3.one * scale;
        compassDot.color = new Color(opt.CompassColor.r, opt.CompassColor.g, opt.CompassColor.b,
                                     Mathf.Abs(angle) > limit ? opt.EdgeAlpha : 1f);
    }

    /// <summary>
    /// Rebuilds the dot whenever a different compass instance appears, such as after a UI reload,
    /// and parents it under that compass.
    /// </summary>
    private void CreateCompassDot(UICompass compass)
    {
        if (compassDot) UnityEngine.Object.Destroy(compassDot.gameObject);
        EnsureDotSprite();
        bountyCompass = compass;
        RectTransform rect = new GameObject("Bounty Compass Dot",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)).GetComponent<RectTransform>();
        rect.SetParent(compass.transform, false);
        rect.sizeDelta = new Vector2(opt.CompassSize, opt.CompassSize);
        compassDot = rect.GetComponent<Image>();
        compassDot.sprite = dotSprite;
        compassDot.raycastTarget = false;
    }

    /// <summary>
    /// Builds a white 16x16 disc once and shares it between the compass and map dots. Alpha is 7.5
    /// minus the distance from the pixel centre, clamped: pixels within 6.5 are opaque, the edge
    /// fades over one pixel, and the corners are clear.
    /// </summary>
    private void EnsureDotSprite()
    {
        if (dotSprite) return;
        Color[] pixels = new Color[16 * 16];
        for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
        {
            float distance = new Vector2(x - 7.5f, y - 7.5f).magnitude;
            pixels[y * 16 + x] = new Color(1, 1, 1, Mathf.Clamp01(7.5f - distance));
        }
        dotTexture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        dotTexture.SetPixels(pixels);
        // The second argument to Apply marks the texture non-readable, freeing its CPU copy.
        dotTexture.Apply(false, true);
        dotSprite = Sprite.Create(dotTexture, new Rect(0, 0, 16, 16), new Vector2(.5f, .5f));
    }

    internal void TargetDied(Character __instance)
    {
        // Pays only for the tracked target. A kill after the deadline expires the bounty instead,
        // and ExpireIfDue then returns true.
        if (!host || !saveOwner || !Offline() || liveTarget != __instance || !IsTarget(__instance) || ExpireIfDue()) return;
        // The contract is closed before paying, so a repeated death call fails IsTarget and cannot
        // pay twice.
        liveTarget = null;
        HideMapDot();
        if (compassDot) compassDot.enabled = false;
        state.Active = false;
        state.Completed = true;
        saveOwner.Inventory.ReceiveMoneyReward(Payout);
        if (opt.Sound && Global.AudioManager)
            Global.AudioManager.PlaySound(SilverPickupSound, 0, 1, 1, 1, 1);
        WriteJournal(saveOwner, true);
        host.Report("Completed bounty and paid " + Payout + " silver.");
    }

    internal void JournalName(Item __instance, ref string __result)
    {
        // Postfix that renames the journal to show the target once one is assigned.
        if (__instance.ItemID == JournalId && state != null && !string.IsNullOrEmpty(state.TargetName))
            __result = "BOUNTY : " + state.TargetName.ToUpperInvariant();
    }

    internal void JournalCompleted(Quest __instance, ref bool __result)
    {
        // An expired bounty also reports as completed, so the journal leaves the active list
        // either way.
        if (__instance.ItemID == JournalId && state != null) __result = state.Completed || state.Expired;
    }

    /// <summary>
    /// Replaces the journal log: expired gives one line, completed puts the payout line above the
    /// checked goal, and active timed bounties add a countdown.
    /// </summary>
    internal void JournalEntries(Quest __instance, ref IList<QuestLogEntry> __result)
    {
        if (__instance.ItemID != JournalId) return;
        string name = state == null ? null : state.TargetName;
        if (state != null && state.Expired)
        {
            __result = new[] { new QuestLogEntry("Bounty expired.", 0) };
            return;
        }
        bool done = state != null && state.Completed;
        QuestLogEntry goal = new QuestLogEntry(string.IsNullOrEmpty(name) ?
            "Enter the " + rates.Label + " overworld to receive your bounty target." :
            "Hunt " + name + " in " + rates.Label + ". Reward " + Payout + " silver.", 0);
        goal.SetIsCompleted(done);
        if (done)
        {
            QuestLogEntry result = new QuestLogEntry("Bounty completed. Received " + Payout + " silver.", 0);
            result.SetIsCompleted(true);
            __result = new[] { result, goal };
            return;
        }
        if (opt.Clock && state != null && state.Active && state.Timed && state.Deadline > 0)
        {
            // Hours left become whole minutes, rounded up. Example: 1.25 hours gives 75, shown as
            // "Time left: 1h 15m".
            int remaining = (int)Math.Ceiling(Math.Max(0, state.Deadline - EnvironmentConditions.GameTime) * 60);
            QuestLogEntry timer = new QuestLogEntry(
                string.Format("Time left: {0}h {1:00}m", remaining / 60, remaining % 60), 0);
            __result = new[] { goal, timer };
            return;
        }
        __result = new[] { goal };
    }

    /// <summary>
    /// Gives the player the journal quest if it is unknown, and marks it complete only when asked.
    /// </summary>
    private void WriteJournal(Character player, bool completed)
    {
        CharacterQuestKnowledge knowledge = player.Inventory.QuestKnowledge;
        if (!knowledge) return;
        if (!knowledge.IsItemLearned(JournalId)) knowledge.ReceiveQuest(JournalId);
        if (completed && knowledge.GetItemFromItemID(JournalId) is Quest quest)
            quest.SetIsCompleted();
    }

    // Reuse the game's native large-map marker. The projection marker only calculates the
    // MapDisplay world-to-map transform and is never displayed itself.
    internal void HideMapDot()
    {
        if (host && mapDot) mapDot.enabled = false;
    }

    /// <summary>
    /// Read by reflection in IsUnique; it is null when QuestEventOnDeath lacks this private field.
    /// </summary>
    private static readonly FieldInfo DeathEvent =
        AccessTools.Field(typeof(QuestEventOnDeath), "m_questEventRef");
    /// <summary>
    /// Unique character UIDs that apply only in ChersoneseNewTerrain.
    /// </summary>
    private static readonly HashSet<string> CustomUniques = new HashSet<string>
    {
        "S3K6yc1K0USqza9jOGu7vg",
        "6IzmyJJslUGqgp0phzXkPw",
        "wrYpH619U0WzdmzigHoPEA",
        "U7IwgZFReUmWhYm8dSwSGQ",
    };
    /// <summary>
    /// Compared case-insensitively; several bosses are listed with and without "The" so either
    /// display form matches.
    /// </summary>
    private static readonly HashSet<string> UniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Bloody Alexis", "Golden Matriarch", "Troglodyte Archmage", "Rusted Enforcer",
        "Vile Illuminator", "Grandmother Medyse", "Volcanic Gastrocin", "Accursed Wendigo",
        "Annoying Troglodyte", "Ancestral General", "Razorhorn Stekosaur", "Sandrose Horror",
        "Chromatic Elemental", "Cracked Gargoyle", "Crusher", "Executioner Bug",
        "Glacial Tuanosaur", "Greater Grotesque", "Kazite Admiral", "Lightning Dancer",
        "Liquid-Cooled Golem", "Thunderbolt Golem", "Quartz Elemental", "She Who Speaks",
        "The Last Acolyte", "Virulent Hiveman",
        "Royal Manticore", "Tyrant of the Hive", "The First Cannibal", "First Cannibal",
        "The Guardian of the Compass", "Guardian of the Compass",
    };

    /// <summary>
    /// Postfix on the large map; any failed condition hides the dot rather than leaving it at an
    /// old position.
    /// </summary>
    internal void UpdateMapDot(MapDisplay __instance, float ___m_zoomLevelSmooth)
    {
        if (!opt.Map || !host || !Offline() || SceneManager.GetActiveScene().name != Region ||
            !IsTarget(liveTarget) || liveTarget.IsDead || !__instance.IsDisplayed ||
            !__instance.WorldMapMarkers || !(bool)AreaHasMap.GetValue(__instance) ||
            __instance.CurrentMapScene == null)
        {
            HideMapDot();
            return;
        }
        DrawMapDot(__instance, ___m_zoomLevelSmooth);
    }

    /// <summary>
    /// Creates the map dot and a hidden projection helper on first use, then places the dot over
    /// the target each frame.
    /// </summary>
    private void DrawMapDot(MapDisplay map, float zoom)
    {
        if (!mapDot)
        {
            EnsureDotSprite();
            mapDot = new GameObject("Bounty Map Dot",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
            mapDot.rectTransform.sizeDelta = new Vector2(opt.MapSize, opt.MapSize);
            mapDot.sprite = dotSprite;
            mapDot.color = opt.MapColor;
            mapDot.raycastTarget = false;
        }
        if (!mapProjection)
        {
            GameObject projection = new GameObject("Bounty Map Projection");
            // The helper is inactive and parented under the dot, so it never renders and is
            // destroyed with it.
            projection.SetActive(false);
            projection.transform.SetParent(mapDot.transform, false);
            mapProjection = projection.AddComponent<MapWorldMarker>();
        }
        // The dot is reparented whenever the map's marker container changes.
        if (mapDot.transform.parent != map.WorldMapMarkers)
            mapDot.transform.SetParent(map.WorldMapMarkers, false);
        mapProjection.transform.position = liveTarget.transform.position;
        // The smoothed zoom is scaled by a fixed factor before the game's world-to-map projection
        // is computed.
        mapProjection.CalculateMapPosition(map.CurrentMapScene, 0, zoom * 1.0351562f);
        mapDot.rectTransform.localPosition = mapProjection.MapPosition;
        // Moved to the last sibling so it is drawn above the map's other markers.
        if (mapDot.transform.GetSiblingIndex() != map.WorldMapMarkers.childCount - 1)
            mapDot.transform.SetAsLastSibling();
        // Reports only when the dot goes from hidden to shown, not on every frame.
        if (!mapDot.enabled) host.Report("Displayed large bounty map dot for " + state.TargetUid + ".");
        mapDot.enabled = true;
    }
}
