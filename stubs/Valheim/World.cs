// Stand-in for the rest of the game world that the plugin reaches: ZNetScene (prefabs by name),
// Localization, ZoneSystem (flat ground), PrivateArea (wards), Aoe and EnemyHud.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(GameContent.Prefabs);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_translations = new();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([\w\.]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    /// <summary>
    /// In this stub, any point reports solid ground at height 0 and returns true. The game samples
    /// the terrain and can return false.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new();

    public float m_radius = 32f;
    public bool m_enabled = true;

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;
}

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    private bool m_done;

    private void Update()
    {
        if (m_done)
        {
            return;
        }

        m_done = true;
        foreach (Collider collider in FindObjectsOfType<Collider>()
                     .Where(c => c.GetComponentInParent<Character>() != null && Vector3.Distance(c.transform.position, transform.position) <= m_radius))
        {
            OnHit(collider, collider.transform.position);
        }

        Destroy(gameObject, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint)
    {
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public GameObject m_gui;
    }

    public static EnemyHud instance;

    public float m_maxShowDistance = 10f;
    private readonly Dictionary<Character, HudData> m_huds = new();

    private void Awake() => instance = this;

    private bool InRange(Character c) =>
        c != null && Player.m_localPlayer != null && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= m_maxShowDistance;

    private void Update()
    {
        foreach (Character gone in m_huds.Keys.Where(c => !InRange(c)).ToList())
        {
            Destroy(m_huds[gone].m_gui);
            m_huds.Remove(gone);
        }

        foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && InRange(c)).ToList())
        {
            ShowHud(c, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        if (!m_huds.ContainsKey(c))
        {
            GameObject gui = new("EnemyHud(Clone)");
            gui.transform.SetParent(transform, false);
            m_huds[c] = new HudData { m_gui = gui };
        }
    }
}
