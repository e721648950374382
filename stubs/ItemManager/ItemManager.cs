// Stand-in for the ItemManager library: an Item loads its prefab from the plugin's embedded
// asset bundle and is registered in the game when ObjectDB and ZNetScene wake (its prefab, its
// English name and description, its recipe); Configurable binds the recipe settings into the
// plugin's config file. PrefabManager.RegisterPrefab registers a prefab that is not an item.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    [Flags]
    public enum Configurability
    {
        Disabled = 0,
        Recipe = 1,
        Stats = 2,
        Drop = 4,
        Trader = 8,
        Full = Recipe | Drop | Stats | Trader
    }

    public enum CraftingTable
    {
        Disabled,
        Inventory,
        Workbench,
        Cauldron,
        Forge,
        ArtisanTable,
        StoneCutter,
        MageTable,
        BlackForge
    }

    public class LocalizeKey(string key)
    {
        public string Key { get; } = key;

        public LocalizeKey English(string text)
        {
            Localization.instance.AddWord(Key, text);
            return this;
        }
    }

    public class RequiredResourceList
    {
        public readonly List<(string itemName, int amount)> Requirements = new();

        public void Add(string itemName, int amount) => Requirements.Add((itemName, amount));
    }

    public class CraftingStationList
    {
        public readonly List<(CraftingTable Table, int level)> Stations = new();

        public void Add(CraftingTable table, int level) => Stations.Add((table, level));
    }

    public class Item
    {
        internal static readonly List<Item> RegisteredItems = new();

        private readonly Assembly m_assembly;
        private Configurability m_configurability = Configurability.Full;
        private ConfigEntry<CraftingTable> m_tableConfig;
        private ConfigEntry<int> m_levelConfig;
        private ConfigEntry<string> m_costsConfig;

        public readonly GameObject Prefab;
        public readonly LocalizeKey Name;
        public readonly LocalizeKey Description;
        public readonly RequiredResourceList RequiredItems = new();
        public readonly CraftingStationList Crafting = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            m_assembly = Assembly.GetCallingAssembly();
            Prefab = PrefabManager.Load(m_assembly, assetBundleFileName, prefabName);
            ItemDrop.SharedData shared = Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + prefabName.ToLowerInvariant();
            shared.m_description = shared.m_name + "_description";
            Name = new LocalizeKey(shared.m_name);
            Description = new LocalizeKey(shared.m_description);
            RegisteredItems.Add(this);
        }

        public Configurability Configurable
        {
            get => m_configurability;
            set
            {
                m_configurability = value;
                // Only the Recipe bit binds anything, and only when this setter runs; ItemManager
                // also binds stat, drop and trader settings for those bits, and binds them for
                // items left at the default Full.
                if ((value & Configurability.Recipe) == 0 || m_tableConfig != null)
                {
                    return;
                }

                ConfigFile config = UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>().First(p => p.GetType().Assembly == m_assembly).Config;
                string section = Localization.instance.Localize(Name.Key);
                (CraftingTable table, int level) = Crafting.Stations.FirstOrDefault();
                m_tableConfig = config.Bind(section, "Crafting Station", table, $"Crafting station where {section} is available.");
                m_levelConfig = config.Bind(section, "Crafting Station Level", level, $"Required crafting station level to craft {section}.");
                m_costsConfig = config.Bind(section, "Crafting Costs", string.Join(",", RequiredItems.Requirements.Select(r => $"{r.itemName}:{r.amount}")),
                    $"Item costs to craft {section}");
            }
        }

        internal Recipe CreateRecipe(ObjectDB objectDB)
        {
            (CraftingTable table, int level) = Crafting.Stations.FirstOrDefault();
            IEnumerable<(string itemName, int amount)> costs = RequiredItems.Requirements;
            if (m_tableConfig != null)
            {
                (table, level) = (m_tableConfig.Value, m_levelConfig.Value);
                costs = m_costsConfig.Value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Split(':')).Select(c => (c[0].Trim(), int.Parse(c[1])));
            }

            string stationName = table switch
            {
                CraftingTable.MageTable => "piece_magetable",
                CraftingTable.ArtisanTable => "piece_artisanstation",
                CraftingTable.StoneCutter => "piece_stonecutter",
                _ => "piece_" + table.ToString().ToLowerInvariant()
            };
            return new Recipe
            {
                name = "Recipe_" + Prefab.name,
                m_item = Prefab.GetComponent<ItemDrop>(),
                m_enabled = table != CraftingTable.Disabled,
                m_craftingStation = ZNetScene.instance?.GetPrefab(stationName)?.GetComponent<CraftingStation>(),
                m_minStationLevel = level,
                m_resources = costs.Select(c => new Piece.Requirement { m_resItem = objectDB.GetItemPrefab(c.Item1)?.GetComponent<ItemDrop>(), m_amount = c.Item2 }).ToArray()
            };
        }
    }

    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> Bundles = new();
        private static readonly List<GameObject> Prefabs = new();

        static PrefabManager()
        {
            Harmony harmony = new("org.bepinex.helpers.ItemManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(PrefabManager), nameof(Patch_ZNetSceneAwake)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(PrefabManager), nameof(Patch_ObjectDBAwake)));
        }

        internal static GameObject Load(Assembly assembly, string assetBundleFileName, string prefabName)
        {
            if (!Bundles.TryGetValue(assetBundleFileName, out AssetBundle bundle))
            {
                // folderName is never used: the resource is the one whose name ends with the file
                // name, and no match or several throw, where ItemManager looks up the assembly
                // name, folder and file name joined by dots.
                string resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(assetBundleFileName));
                bundle = Bundles[assetBundleFileName] = AssetBundle.LoadFromStream(assembly.GetManifestResourceStream(resource));
            }

            GameObject prefab = bundle.LoadAsset<GameObject>(prefabName);
            Prefabs.Add(prefab);
            return prefab;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject RegisterPrefab(string assetBundleFileName, string prefabName, string folderName = "assets") =>
            Load(Assembly.GetCallingAssembly(), assetBundleFileName, prefabName);

        private static void Patch_ZNetSceneAwake(ZNetScene __instance) => __instance.m_prefabs.AddRange(Prefabs);

        private static void Patch_ObjectDBAwake(ObjectDB __instance)
        {
            foreach (Item item in Item.RegisteredItems)
            {
                __instance.m_items.Add(item.Prefab);
                item.Prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item.Prefab;
                __instance.m_recipes.Add(item.CreateRecipe(__instance));
            }
        }
    }
}
