// Stand-in for the game's characters: Character, Humanoid, Player, HitData, MessageHud and
// Inventory. Methods that the plugin patches are real methods with plain vanilla bodies.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class HitData
{
    public float m_damage;
    private Character m_attacker;

    public Character GetAttacker() => m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public void ApplyModifier(float multiplier) => m_damage *= multiplier;

    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Boss
    }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    public int m_level = 1;
    public ZNetView m_nview;
    private float m_currentHealth = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_currentHealth < 0f)
        {
            m_currentHealth = m_health;
        }

        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed) => m_tamed = tamed;

    public bool IsBoss() => m_boss;

    public int GetLevel() => m_level;

    public void SetLevel(int level) => m_level = level;

    public float GetHealth() => m_currentHealth;

    public void SetHealth(float health) => m_currentHealth = health;

    public float GetMaxHealth() => m_health;

    public bool IsDead() => m_currentHealth <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    /// <summary>
    /// Damage calls RPC_Damage directly on this machine, whereas in the game the hit is sent
    /// through the character's ZNetView as an RPC to the object's owner.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }

        m_currentHealth -= hit.GetTotalDamage();
        if (m_currentHealth <= 0f)
        {
            m_currentHealth = 0f;
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        Destroy(gameObject, 0f);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }

        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        m_inventory = new Inventory();
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;

    /// <summary>
    /// StartAttack only reports whether an attack could begin (a weapon with an attack is equipped
    /// and the holder is alive). No attack animation, hit or effect runs here, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        return m_rightItem?.m_shared.m_attack != null && !IsDead();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item.m_dropPrefab == null || !inventory.ContainsItem(item))
        {
            return false;
        }

        GameObject dropped = Instantiate(item.m_dropPrefab, transform.position + new Vector3(0f, 0f, 1f), Quaternion.identity);
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    private static readonly List<Player> s_players = new();

    public static Player m_localPlayer;

    public long m_playerID;
    public string m_playerName = "";
    public bool m_ghostMode;
    public bool m_noPlacementCost;

    public new void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }

        base.OnDestroy();
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p.GetPlayerID() == playerID);

    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => Vector3.Distance(p.transform.position, point) < maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public bool NoCostCheat() => m_noPlacementCost;

    public bool InGhostMode() => m_ghostMode;

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>
    /// Only the local player's messages appear here, printed to the console with the type in
    /// brackets. In the game they show on the MessageHud, and messages to other players go by RPC
    /// to their clients; here those are dropped.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer)
        {
            Engine.Print($"[{type}] {Localization.instance.Localize(msg)}");
        }
    }
}
