// Stand-in for the Jotunn modding library: prefab event and look-up, cloned custom items, localization.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn { public static class Main { public const string ModGuid="com.jotunn.jotunn"; } }

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NoNeedForSync }
    public enum VersionStrictness { None }
    public sealed class NetworkCompatibility(CompatibilityLevel enforceModOnClients,VersionStrictness enforceSameVersion) : Attribute { }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; }=new();
        public static event Action OnVanillaPrefabsAvailable;
        // For the start, once the game's prefabs are loaded.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name) => ObjectDB.instance.m_items.FirstOrDefault(i=>i.name==name);
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; }=new();
        public bool AddItem(Entities.CustomItem item)
        {
            if(PrefabManager.Instance.GetPrefab(item.ItemPrefab.name)) return false;
            ObjectDB.instance.m_items.Add(item.ItemPrefab);return true;
        }
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; }=new();
        readonly Dictionary<(string,string),string> words=new();
        public void AddLocalization(Entities.CustomLocalization localization){foreach(var (key,text) in localization.words) words[key]=text;}
        // For the start: a $key's text in the language.
        public string Translate(string key,string language) => words.GetValueOrDefault((language,key.TrimStart('$')),key);
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        // A clone of the base prefab under the new name with its own item data.
        public CustomItem(string name,string basePrefabName)
        {
            var basePrefab=Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if(!basePrefab) return;
            ItemPrefab=UnityEngine.Object.Clone(basePrefab,null);ItemPrefab.name=name;
            // The clone's item data starts empty here, with no name or description, whereas
            // Jotunn's cloned item keeps a copy of the base item's data.
            ItemDrop=ItemPrefab.GetComponent<ItemDrop>();ItemDrop.m_itemData=new();
        }
    }

    public sealed class CustomLocalization(BepInEx.BepInPlugin sourceMod)
    {
        internal readonly Dictionary<(string,string),string> words=new();
        public void AddTranslation(string language,Dictionary<string,string> translations){foreach(var (key,text) in translations) words[(language,key)]=text;}
    }
}
