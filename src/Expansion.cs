/*
 * Connects a set of Hunt objects to the game and plugin lifecycle. Awake asks Regions.Create for
 * the hunts, then patches game methods with Harmony. Each patch method passes the call on to every
 * hunt, or only to hunts whose paper or journal id matches the item. Unity's Update and the
 * sceneLoaded event reach the hunts the same way. OnDestroy undoes all of this, and Awake also
 * calls it to roll back after a failure.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace RalneLin
{
    [BepInPlugin(PluginId, "Outward Bounty Hunting Expansion", "1.0.0")]
    [BepInDependency("com.sinai.moremapdetails", BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("ralnelin.cierzobounties")]
    [BepInIncompatibility("ralnelin.enmerkarbounties")]
    [BepInIncompatibility("ralnelin.hallowedmarshbounties")]
    [BepInIncompatibility("ralnelin.abrassarbounties")]
    [BepInIncompatibility("ralnelin.antiqueplateaubounties")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("johbenji.respawnableUniques", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Expansion : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id, so UnpatchSelf
        /// removes only this plugin's patches.
        /// </summary>
        internal const string PluginId = "ralnelin.outwardbountyhuntingexpansion";
        private Harmony harmony;
        /// <summary>
        /// Starts empty, so every forwarding loop does nothing before Awake fills it and again
        /// after OnDestroy clears it.
        /// </summary>
        private static Hunt[] all = new Hunt[0];
        /// <summary>
        /// Returns null for any index past the end, for example 5 when there are only 3 hunts.
        /// </summary>
        internal static Hunt At(int index)
        {
            return index < all.Length ? all[index] : null;
        }
        internal void Report(string message) { Logger.LogInfo(message); }
        private void Awake()
        {
            harmony = new Harmony(PluginId);
            try
            {
                // Config writes are held back while the hunts bind their options, then written to
                // disk once by the single Save call.
                Config.SaveOnConfigSet = false;
                // The hunts are stored before any patching, so that if a hook fails, the catch
                // block's OnDestroy can dispose them.
                all = Regions.Create(this, new Options(Config));
                Config.Save();
                Config.SaveOnConfigSet = true;
                // The fourth argument chooses a prefix (true) or a postfix (false). An empty type
                // array means the method is looked up by name alone.
                Hook(typeof(Merchant), "OnReceiveConfirmStartShopping", nameof(StockShop), true, new Type[0]);
                Hook(typeof(MerchantPouch), "RefreshInventory", nameof(StockAfterRefresh), false, new[] { typeof(Dropable) });
                Hook(typeof(Item), "GetBuyValue", nameof(FreePrice), false, new[] { typeof(Character), typeof(Merchant), typeof(bool) });
                Hook(typeof(Merchant), "AddToSellCart", nameof(PreventResale), true, new[] { typeof(Item), typeof(int) });
                Hook(typeof(Merchant), "OnReceiveTransactionResult", nameof(RecordPurchase), true, new Type[0]);
                Hook(typeof(RecipeItem), "Use", nameof(ReadBounty), true, new[] { typeof(Character) });
                Hook(typeof(Character), "Die", nameof(TargetDied), false, new Type[0]);
                Hook(typeof(UICompass), "Update", nameof(UpdateCompass), false, new Type[0]);
                Hook(typeof(Item), "get_Name", nameof(JournalName), false, new Type[0]);
                Hook(typeof(Quest), "get_LogEntries", nameof(JournalEntries), false, new Type[0]);
                Hook(typeof(Quest), "get_IsCompleted", nameof(JournalCompleted), false, new Type[0]);
                Hook(typeof(QuestProgress), "EnableQuest", nameof(SkipDonorGraph), true, new Type[0]);
                Hook(typeof(MapDisplay), "UpdateWorldMarkers", nameof(UpdateMapDot), false, new Type[0]);
                Hook(typeof(MapDisplay), "OnHide", nameof(HideMapDot), false, new Type[0]);
                SceneManager.sceneLoaded += SceneLoaded;
                Logger.LogInfo("Outward Bounty Hunting Expansion ready.");
            }
            catch (Exception exception)
            {
                // Removes any patches already applied and the scene handler, then disposes the
                // hunts, so a failed start leaves nothing half-installed.
                OnDestroy();
                Logger.LogError(exception);
                enabled = false;
            }
        }
        private void Hook(Type type, string name, string hook, bool prefix = false, params Type[] parameters)
        {
            // Passing null instead of an empty array makes AccessTools match the name without
            // checking parameter types.
            MethodInfo method = AccessTools.Method(type, name, parameters.Length > 0 ? parameters : null);
            // Throwing here sends Awake to its catch block, which disables the whole plugin.
            if (method == null) throw new MissingMethodException(type.FullName, name);
            HarmonyMethod patch = new HarmonyMethod(typeof(Expansion), hook);
            // Harmony binds the hook's parameters by name: __instance, __0 and so on for the
            // arguments, __result for the return value, and ___name for a private field.
            harmony.Patch(method, prefix ? patch : null, prefix ? null : patch);
        }
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            foreach (Hunt hunt in all) hunt.Dispose();
            all = new Hunt[0];
        }
        private void Update() { foreach (Hunt hunt in all) hunt.Update(); }
        private void SceneLoaded(Scene scene, LoadSceneMode mode) { foreach (Hunt hunt in all) hunt.SceneLoaded(scene, mode); }
        private static void StockShop(Merchant __instance, bool __0, Character __1) { foreach (Hunt hunt in all) hunt.StockShop(__instance, __0, __1); }
        private static void StockAfterRefresh(MerchantPouch __instance) { foreach (Hunt hunt in all) hunt.StockAfterRefresh(__instance); }
        private static void FreePrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
        {
            // Postfix: only hunts whose paper id equals the item's id may change the price that
            // was already computed.
            foreach (Hunt hunt in all) if (hunt.PaperId == __instance.ItemID) hunt.FreePrice(__instance, __0, __1, __2, ref __result);
        }
        /// <summary>
        /// Prefix: if any hunt returns false, AddToSellCart is skipped and the loop stops at that
        /// hunt.
        /// </summary>
        private static bool PreventResale(Item __0) { foreach (Hunt hunt in all) if (!hunt.PreventResale(__0)) return false; return true; }
        private static void RecordPurchase(Merchant __instance, bool __0) { foreach (Hunt hunt in all) hunt.RecordPurchase(__instance, __0); }
        private static bool ReadBounty(RecipeItem __instance, Character __0, ref bool __result)
        {
            // The first hunt that owns this paper decides both the result and whether the original
            // Use runs. Items owned by no hunt run normally.
            foreach (Hunt hunt in all) if (hunt.PaperId == __instance.ItemID) return hunt.ReadBounty(__instance, __0, ref __result);
            return true;
        }
        private static void TargetDied(Character __instance) { foreach (Hunt hunt in all) hunt.TargetDied(__instance); }
        private static void UpdateCompass(UICompass __instance) { foreach (Hunt hunt in all) hunt.UpdateCompass(__instance); }
        private static void JournalName(Item __instance, ref string __result)
        {
            int id = __instance.ItemID;
            // Item ids outside this range leave the name unchanged without going through the
            // hunts.
            if (id < -847599 || id > -847591) return;
            foreach (Hunt hunt in all) if (hunt.JournalId == id) hunt.JournalName(__instance, ref __result);
        }
        private static void JournalEntries(Quest __instance, ref IList<QuestLogEntry> __result)
        {
            foreach (Hunt hunt in all) if (hunt.JournalId == __instance.ItemID) hunt.JournalEntries(__instance, ref __result);
        }
        private static void JournalCompleted(Quest __instance, ref bool __result)
        {
            foreach (Hunt hunt in all) if (hunt.JournalId == __instance.ItemID) hunt.JournalCompleted(__instance, ref __result);
        }
        private static bool SkipDonorGraph(QuestProgress __instance)
        {
            Quest quest = __instance.GetComponent<Quest>();
            // Skips EnableQuest only for quests whose id is a hunt's journal id. Objects that have
            // no Quest component, or an unmatched id, run it as normal.
            if (quest) foreach (Hunt hunt in all) if (quest.ItemID == hunt.JournalId) return false;
            return true;
        }
        /// <summary>
        /// m_zoomLevelSmooth is read from the MapDisplay instance through Harmony's
        /// triple-underscore field injection.
        /// </summary>
        private static void UpdateMapDot(MapDisplay __instance, float ___m_zoomLevelSmooth)
        {
            foreach (Hunt hunt in all) hunt.UpdateMapDot(__instance, ___m_zoomLevelSmooth);
        }
        private static void HideMapDot() { foreach (Hunt hunt in all) hunt.HideMapDot(); }
    }
}
