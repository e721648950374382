// Stand-in for the game's creature behaviour: BaseAI, MonsterAI, Tameable, Procreation, Growup
// and EggGrow. The tick calls UpdateAI; nothing moves by itself.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;
    public float m_viewRange = 30f;
    protected bool m_alerted;
    protected Vector3 m_patrolPoint;
    protected bool m_patrol;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    private void Update() => UpdateAI(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt)
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !m_character.IsDead();
    }

    public virtual Character GetTargetCreature() => null;

    public virtual void SetAlerted(bool alert) => m_alerted = alert;

    /// <summary>
    /// The body is empty here, while in the game StopMoving halts the creature's movement.
    /// </summary>
    public void StopMoving()
    {
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void ResetPatrolPoint() => m_patrol = false;

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || a == null || b == null)
        {
            return false;
        }

        Character.Faction factionA = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction factionB = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return factionA != factionB;
    }
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private Vector3 m_lastKnownTargetPos;
    private GameObject m_follow;
    public List<ItemDrop> m_consumeItems = new();
    public float m_consumeRange = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        if (m_targetCreature != null && m_targetCreature.IsDead())
        {
            m_targetCreature = null;
        }

        if (m_targetCreature == null)
        {
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => !c.IsDead() && IsEnemy(c) && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        }

        if (m_targetCreature != null)
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
        }

        // Only tamed creatures eat here, and with no hunger check. In the game, wild tameable
        // creatures also eat nearby food, which is how taming progresses, and they eat only when
        // hungry.
        if (m_character.IsTamed())
        {
            TryConsumeItem();
        }

        return true;
    }

    private void TryConsumeItem()
    {
        ItemDrop food = Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(drop =>
            Vector3.Distance(drop.transform.position, transform.position) <= m_consumeRange &&
            m_consumeItems.Any(item => item.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name));
        if (food == null)
        {
            return;
        }

        Destroy(food.gameObject);
        GetComponent<Tameable>()?.OnConsumedItem(food);
    }

    public override Character GetTargetCreature() => m_targetCreature;

    public void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
        if (attacker != null)
        {
            m_lastKnownTargetPos = attacker.transform.position;
        }
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public GameObject GetFollowTarget() => m_follow;
}

public class Tameable : MonoBehaviour, Interactable
{
    public Character m_character;
    public ZNetView m_nview;
    public EffectList m_petEffect = new();
    public float m_fedDuration = 30f;
    private float m_lastFedTime = float.MinValue;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (m_character.IsTamed() || m_character.IsDead())
        {
            return;
        }

        m_character.SetTamed(true);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Localization.instance.Localize(m_character.m_name) + " has been tamed");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string name = Localization.instance.Localize(m_character.m_name);
        return m_character.IsTamed() ? name + "\n( Tame, Happy )\n[<color=yellow><b>E</b></color>] Pet" : name + "\n( Wild )";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_character.IsTamed())
        {
            return false;
        }

        m_petEffect.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize(m_character.m_name) + " loves you");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool IsHungry() => Time.time - m_lastFedTime > m_fedDuration;

    public void ResetFeedingTimer() => m_lastFedTime = float.MinValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        m_lastFedTime = Time.time;
    }
}

/// <summary>A fed tamed creature with a partner of its kind close by has one offspring.</summary>
public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public float m_updateInterval = 10f;
    public float m_partnerCheckRange = 3f;
    private Character m_character;
    private Tameable m_tameable;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating(nameof(Procreate), m_updateInterval, m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        // The offspring is spawned at once when a fed, tamed partner of the same name is in range.
        // The game's Procreation also rolls a pregnancy chance, waits out a pregnancy duration and
        // caps the number of nearby creatures.
        if (!m_character.IsTamed() || m_tameable.IsHungry() || !Character.GetAllCharacters().Any(c =>
                c != m_character && c.IsTamed() && c.name == m_character.name && Vector3.Distance(c.transform.position, transform.position) <= m_partnerCheckRange))
        {
            return;
        }

        m_tameable.ResetFeedingTimer();
        GameObject child = Instantiate<GameObject>(m_offspring, transform.position + new Vector3(1f, 0f, 0f), Quaternion.identity);
        child.GetComponent<Character>()?.SetTamed(true);
        if (child.TryGetComponent(out EggGrow egg))
        {
            egg.m_tamed = true;
        }
    }
}

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public float m_growTime = 60f;
    private float m_spawnTime;

    private void Awake()
    {
        m_spawnTime = Time.time;
        InvokeRepeating(nameof(GrowUpdate), 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (Time.time - m_spawnTime < m_growTime)
        {
            return;
        }

        Character character = GetComponent<Character>();
        GameObject adult = Instantiate<GameObject>(m_grownPrefab, transform.position, transform.rotation);
        adult.GetComponent<Character>()?.SetTamed(character != null && character.IsTamed());
        Destroy(gameObject);
    }
}

public class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public float m_growTime = 60f;
    public bool m_tamed;
    private float m_spawnTime;

    private void Awake()
    {
        m_spawnTime = Time.time;
        InvokeRepeating(nameof(GrowUpdate), 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        // The egg hatches on elapsed time alone, while in the game an egg also needs warmth and a
        // roof over it before it grows.
        if (Time.time - m_spawnTime < m_growTime)
        {
            return;
        }

        GameObject hatchling = Instantiate<GameObject>(m_grownPrefab, transform.position, transform.rotation);
        hatchling.GetComponent<Character>()?.SetTamed(m_tamed);
        Destroy(gameObject);
    }
}
