// Stand-in for the game's items and crafting: ItemDrop with its ItemData and SharedData,
// EffectList, Attack, ObjectDB with its recipes, Recipe, Piece.Requirement, CraftingStation.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Create ignores baseParent, scale and variant and only instantiates each enabled prefab at
    /// the given position and rotation. The game's EffectList also parents, scales and selects
    /// effects by variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class Attack
{
    public EffectList m_hitEffect = new();
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public bool m_tamedOnly;
        public bool m_useDurability = true;
        public Attack m_attack = new();
        public EffectList m_startEffect = new();
        public EffectList m_holdStartEffect = new();
        public EffectList m_triggerEffect = new();
        public EffectList m_trailStartEffect = new();
    }

    public class ItemData
    {
        public SharedData m_shared = new();
        public Dictionary<string, string> m_customData = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1;

        public ItemData Clone()
        {
            ItemData clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }
    }

    public ItemData m_itemData = new();

    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab ??= ObjectDB.instance?.GetItemPrefab(name.Replace("(Clone)", ""));
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public static class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_items.AddRange(GameContent.Prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);

    public ItemDrop.ItemData CreateItem(string name)
    {
        ItemDrop.ItemData item = GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = GetItemPrefab(name);
        return item;
    }
}
