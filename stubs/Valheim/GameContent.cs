// Stand-in for the game's own content that the plugin's jobs need: the player prefab, a tameable
// Wolf with the food it eats and the cub that grows into it, the vanilla items that the recipes
// name, and the crafting stations. ZNetScene and ObjectDB take their prefabs from here.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameContent
{
    private static List<GameObject> s_prefabs;

    private static readonly string[] VanillaItems =
        { "Resin", "Coal", "LeatherScraps", "Ooze", "Obsidian", "Crystal", "Bilebag", "BlackCore", "FineWood", "Bronze", "RawMeat" };

    public static List<GameObject> Prefabs => s_prefabs ??= Build();

    private static List<GameObject> Build()
    {
        List<GameObject> prefabs = new() { GameObject.CreatePrefab("Player", typeof(ZNetView), typeof(Player), typeof(Collider)) };
        prefabs[0].GetComponent<Player>().m_name = "Human";
        foreach (string item in VanillaItems)
        {
            GameObject prefab = GameObject.CreatePrefab(item, typeof(ZNetView), typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + item.ToLowerInvariant();
            Localization.instance.AddWord("item_" + item.ToLowerInvariant(), item);
            prefabs.Add(prefab);
        }

        GameObject wolf = Creature("Wolf", "Wolf", 80f, typeof(Tameable), typeof(Procreation));
        wolf.GetComponent<MonsterAI>().m_consumeItems.Add(prefabs.Find(p => p.name == "RawMeat").GetComponent<ItemDrop>());
        GameObject cub = Creature("Wolf_cub", "Wolf cub", 20f, typeof(Growup));
        cub.GetComponent<Growup>().m_grownPrefab = wolf;
        wolf.GetComponent<Procreation>().m_offspring = cub;
        GameObject petEffect = GameObject.CreatePrefab("fx_pet");
        wolf.GetComponent<Tameable>().m_petEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = petEffect } };
        GameObject skeleton = Creature("Skeleton_Friendly", "Skeleton", 40f);
        skeleton.GetComponent<Character>().m_tamed = true;
        prefabs.Add(wolf);
        prefabs.Add(skeleton);
        prefabs.Add(petEffect);
        prefabs.Add(cub);
        GameObject hen = Creature("Hen", "Hen", 20f, typeof(Tameable), typeof(Procreation));
        hen.GetComponent<MonsterAI>().m_consumeItems.Add(prefabs.Find(p => p.name == "RawMeat").GetComponent<ItemDrop>());
        GameObject chick = Creature("Chicken", "Chicken", 10f, typeof(Growup));
        chick.GetComponent<Growup>().m_grownPrefab = hen;
        GameObject egg = GameObject.CreatePrefab("ChickenEgg", typeof(ZNetView), typeof(ItemDrop), typeof(EggGrow));
        egg.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_chicken_egg";
        egg.GetComponent<EggGrow>().m_grownPrefab = chick;
        hen.GetComponent<Procreation>().m_offspring = egg;
        Localization.instance.AddWord("item_chicken_egg", "Egg");
        prefabs.AddRange(new[] { hen, chick, egg });
        prefabs.Add(Station("piece_workbench", "Workbench"));
        prefabs.Add(Station("piece_magetable", "Galdr table"));
        return prefabs;
    }

    private static GameObject Creature(string name, string displayName, float health, params Type[] extra)
    {
        List<Type> components = new() { typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Collider) };
        components.AddRange(extra);
        GameObject prefab = GameObject.CreatePrefab(name, components.ToArray());
        string token = "enemy_" + name.ToLowerInvariant().Replace("_", "");
        Character character = prefab.GetComponent<Character>();
        character.m_name = "$" + token;
        character.m_health = health;
        Localization.instance.AddWord(token, displayName);
        return prefab;
    }

    private static GameObject Station(string name, string displayName)
    {
        GameObject prefab = GameObject.CreatePrefab(name, typeof(CraftingStation));
        prefab.GetComponent<CraftingStation>().m_name = "$" + name;
        Localization.instance.AddWord(name, displayName);
        return prefab;
    }
}
