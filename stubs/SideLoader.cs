/*
 * Stand-in for SideLoader, the game's modding library: item templates (*.xml files under SideLoader/Items of a
 * plugin folder, root SL_Item) registered as copies of their donor prefabs, SL_ItemDrop, and the
 * per-character save extensions, written as XML under SaveGames/<character UID>/ in the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SideLoader
{
    public static class SL
    {
        /// <summary>Registers a copy of the donor prefab Target_ItemID under New_ItemID for each template.</summary>
        public static void LoadItems(string pluginFolder)
        {
            string folder = Path.Combine(pluginFolder, "SideLoader", "Items");
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                XElement template = XDocument.Load(file).Root;
                if (template.Name != "SL_Item") continue;
                Item donor = ResourcesPrefabManager.Instance.GetItemPrefab((int)template.Element("Target_ItemID"));
                if (!donor)
                {
                    Console.WriteLine("[SideLoader] " + Path.GetFileName(file) + ": no item " + template.Element("Target_ItemID").Value);
                    continue;
                }
                Item item = UnityEngine.Object.Instantiate(donor);
                item.ItemID = (int)template.Element("New_ItemID");
                item.m_name = (string)template.Element("Name") ?? donor.m_name;
                item.Description = (string)template.Element("Description") ?? donor.Description;
                ResourcesPrefabManager.Instance.Register(item);
            }
        }
    }

    public class SL_ItemDrop
    {
        public int DroppedItemID;
        public int MinQty = 1, MaxQty = 1;

        /// <summary>Puts MinQty to MaxQty new items into the container on that transform.</summary>
        public void GenerateDrop(Transform container)
        {
            ItemContainer target = container.GetComponent<ItemContainer>();
            int count = MinQty + (int)(UnityEngine.Random.value * (MaxQty - MinQty + 0.999f));
            for (int i = 0; i < count; i++)
            {
                Item item = ResourcesPrefabManager.Instance.GenerateItem(DroppedItemID);
                if (item) target.Add(item);
            }
        }
    }
}

namespace SideLoader.SaveData
{
    public abstract class PlayerSaveExtension
    {
        public abstract void Save(Character character, bool isWorldHost);
        public abstract void ApplyLoadedSave(Character character, bool isWorldHost);

        public static T TryLoadExtension<T>(string characterUID) where T : PlayerSaveExtension => (T)Read(typeof(T), characterUID);

        private static string PathOf(Type type, string uid) => Path.Combine(Paths.GameRootPath, "SaveGames", uid, type.FullName + ".xml");

        private static PlayerSaveExtension Read(Type type, string uid)
        {
            string path = PathOf(type, uid);
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            return (PlayerSaveExtension)new XmlSerializer(type).Deserialize(stream);
        }

        /// <summary>Every extension class of the loaded plugins.</summary>
        private static IEnumerable<Type> Types => Chainloader.PluginInfos.Values.Where(info => info.Instance)
            .Select(info => info.Instance.GetType().Assembly).Distinct()
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => typeof(PlayerSaveExtension).IsAssignableFrom(type) && !type.IsAbstract);

        /// <summary>Each extension is made new, saves the character into it and is written.</summary>
        public static void SaveAll(Character character, bool isWorldHost)
        {
            foreach (Type type in Types)
            {
                PlayerSaveExtension extension = (PlayerSaveExtension)Activator.CreateInstance(type);
                extension.Save(character, isWorldHost);
                string path = PathOf(type, character.UID);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using var stream = File.Create(path);
                new XmlSerializer(type).Serialize(stream, extension);
            }
        }

        public static void LoadAll(Character character, bool isWorldHost)
        {
            foreach (Type type in Types)
                (Read(type, character.UID) ?? (PlayerSaveExtension)Activator.CreateInstance(type)).ApplyLoadedSave(character, isWorldHost);
        }
    }
}
