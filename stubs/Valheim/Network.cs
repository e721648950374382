// Stand-in for the game's networking: ZNet (the session and its player list), ZRoutedRpc (routed
// calls between peers; a listen server delivers to itself without a socket), ZNetView and ZDO
// (an object's synced values and its RPCs). Creatures are not replicated between processes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZDOVars
{
    public static readonly string s_follow = "follow";
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new();
    public long m_owner;

    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void SetOwner(long uid) => m_owner = uid;

    private T Get<T>(string name, T defaultValue) =>
        m_values.TryGetValue(name, out object value) ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;

    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);

    public void Set(string name, string value) => m_values[name] = value;

    public void Set(string name, long value) => m_values[name] = value;

    public void Set(string name, float value) => m_values[name] = value;

    public void Set(string name, int value) => m_values[name] = value;

    public void Set(string name, bool value) => m_values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new();

    /// <summary>
    /// Awake gives each view a new ZDO owned by the local session in this stub, unlike the game,
    /// where a view takes its ZDO from the ZDO manager, which keeps it in step between peers.
    /// </summary>
    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZNet.GetUID());
    }

    private void OnDestroy() => m_zdo = null;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());

    public void Register(string name, Action<long> f) => m_functions[name] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>
    /// InvokeRPC ignores targetID in this stub and at once runs the handler registered in this
    /// process, with the local session id as sender. The game's ZNetView sends the call to the
    /// target peers instead.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f))
        {
            f.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
        }
    }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public long m_peerID;
        public long m_playerID;
    }

    public static ZNet instance;
    private static long s_uid = 1L;

    public static bool s_isServer = true;

    /// <summary>Stand-in settings that the host gives before the world starts: the port a server listens on, the server a client joins.</summary>
    public static int s_port;
    public static string s_connectAddress;

    public List<PlayerInfo> m_players = new();
    private ZLink m_link;

    public static long GetUID() => s_uid;

    /// <summary>Stand-in call: the host gives its session id before the world starts.</summary>
    public static void SetUID(long uid) => s_uid = uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(s_isServer);
        if (s_isServer && s_port > 0)
        {
            m_link = ZLink.Listen(s_port);
        }
        else if (!s_isServer)
        {
            m_link = ZLink.Connect(s_connectAddress, Player.m_localPlayer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        m_link?.Close();
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public bool IsServer() => s_isServer;

    internal void SetPlayers(List<PlayerInfo> players)
    {
        m_players = players;
        foreach (Player remote in Player.GetAllPlayers().Where(p => p != Player.m_localPlayer && players.All(i => i.m_playerID != p.GetPlayerID())).ToList())
        {
            Destroy(remote.gameObject);
        }

        foreach (PlayerInfo info in players.Where(i => i.m_peerID != GetUID() && Player.GetPlayer(i.m_playerID) == null && i.m_playerID != 0L))
        {
            Player remote = Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(10000f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
            remote.m_playerName = info.m_name;
            remote.m_playerID = info.m_playerID;
            remote.GetComponent<ZNetView>().GetZDO().SetOwner(info.m_peerID);
        }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Delegate> m_functions = new();
    private readonly bool m_server;

    public Action<long> m_onNewPeer;

    /// <summary>Set by the network stand-in when this process is a client: the server's peer id.</summary>
    public long m_serverPeerID;

    /// <summary>Set by the network stand-in: sends a call that is not only for this process to the others.</summary>
    public Action<long, long, string, object[]> m_send;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
    }

    public long GetServerPeerID() => m_server ? ZNet.GetUID() : m_serverPeerID;

    public void Register(string name, Action<long> f) => m_functions[name] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID != self)
        {
            m_send?.Invoke(self, targetPeerID, methodName, parameters);
        }

        if (targetPeerID == Everybody || targetPeerID == self)
        {
            HandleRoutedRPC(self, methodName, parameters);
        }
    }

    /// <summary>Runs a call that reached this process.</summary>
    public void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Delegate f))
        {
            try
            {
                f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
            }
            catch (TargetInvocationException ex)
            {
                Engine.Print("[Exception] " + ex.InnerException);
            }
        }
    }
}
