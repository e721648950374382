// The example host: loads the plugins through the stand-in Chainloader as BepInEx does, starts
// the world on the stand-ins, then types each line of standard input into the game console
// ("click <label>" clicks a button of the on-screen window). It ticks about 20 times a second;
// the end of input quits.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Guilds;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public static class Host
{
    public const float TickSeconds = 0.05f;

    public static Terminal Console { get; private set; }

    public static void Main(string[] args)
    {
        bool dedicated = Array.IndexOf(args, "--server") >= 0;
        string name = dedicated ? null : Option(args, "--name") ?? "Player";
        ZNet.s_port = int.TryParse(Option(args, "--port"), out int port) ? port : 0;
        ZNet.s_connectAddress = Option(args, "--connect");
        ZNet.s_isServer = ZNet.s_connectAddress == null;
        Start(name, Option(args, "--guild"), Option(args, "--dir") ?? Path.Combine("run", name ?? "Server"));
        Run(System.Console.In);
    }

    private static string Option(string[] args, string option)
    {
        int index = Array.IndexOf(args, option);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    public static long PlayerIdFor(string name)
    {
        long hash = 17;
        foreach (char c in name)
        {
            hash = hash * 31 + c;
        }

        return Math.Abs(hash % 1_000_000_000L) + 1;
    }

    /// <summary>Loads the plugins and starts the world with the local player (none on a dedicated server).</summary>
    public static Player Start(string name, string guild, string dir, params Assembly[] plugins)
    {
        Paths.BepInExRootPath = Path.GetFullPath(Path.Combine(dir, "BepInEx"));
        long id = PlayerIdFor(name ?? "Server");
        ZNet.SetUID(id);
        Chainloader.LoadPlugins(plugins.Length > 0 ? plugins : new[] { typeof(GuildsPlugin).Assembly, Assembly.Load("TameGuildWars") });

        new GameObject("_NetScene", typeof(ZNetScene));
        new GameObject("_ObjectDB", typeof(ObjectDB));
        new GameObject("_ZoneSystem", typeof(ZoneSystem));
        Player player = null;
        if (name != null)
        {
            player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            player.m_playerName = name;
            player.m_playerID = id;
            Player.m_localPlayer = player;
            API.AddPlayerToGuild(PlayerReference.fromPlayer(player), guild);
        }

        new GameObject("_ZNet", typeof(ZNet));
        if (player != null && ZNet.s_isServer)
        {
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_peerID = id, m_playerID = id });
        }

        new GameObject("_EnemyHud", typeof(EnemyHud));
        new GameObject("_Chat", typeof(Chat));
        Console = new GameObject("_Console", typeof(Terminal)).GetComponent<Terminal>();
        return player;
    }

    /// <summary>Runs one console line as the player types it, or clicks a window button.</summary>
    public static void Type(string line)
    {
        if (line.StartsWith("click "))
        {
            GUI.Click(line.Substring(6).Trim());
        }
        else
        {
            Console.TryRunCommand(line);
        }
    }

    public static void Run(TextReader input)
    {
        BlockingCollection<string> lines = new();
        new Thread(() =>
        {
            for (string line = input.ReadLine(); line != null; line = input.ReadLine())
            {
                lines.Add(line);
            }

            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out string line, TimeSpan.FromSeconds(TickSeconds)))
            {
                Type(line);
            }

            Engine.Tick(TickSeconds);
        }

        for (int i = 0; i < 20; i++)
        {
            Engine.Tick(TickSeconds);
        }

        Object.Destroy(ZNet.instance.gameObject);
        Object.Destroy(Chainloader.ManagerObject);
    }
}
