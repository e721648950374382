// Stand-in for the Guilds mod (a hard dependency of the plugin): a plugin with GUID
// org.bepinex.plugins.guilds, a registry of guilds and their members, and the API calls that the
// plugin makes. AddPlayerToGuild is the stand-in call with which the host puts a player in a guild.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Guilds
{
    [BepInPlugin("org.bepinex.plugins.guilds", "Guilds", "1.0.0")]
    public class GuildsPlugin : BaseUnityPlugin
    {
        internal static GuildsPlugin instance;
        private ZRoutedRpc m_registeredWith;

        private void Awake()
        {
            instance = this;
            new Terminal.ConsoleCommand("g", "[text] - sends a message to your guild", args =>
            {
                Guild guild = Player.m_localPlayer != null ? API.GetPlayerGuild(Player.m_localPlayer) : null;
                if (guild == null)
                {
                    args.Context.AddString("You are not in a guild.");
                    return;
                }

                ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Guilds GuildChat", guild.Name, Player.m_localPlayer.GetPlayerName(),
                    args.FullLine.Substring(args.Args[0].Length).Trim());
            });
        }

        private void Update()
        {
            if (ZRoutedRpc.instance != null && m_registeredWith != ZRoutedRpc.instance)
            {
                m_registeredWith = ZRoutedRpc.instance;
                m_registeredWith.Register<string, string, string>("Guilds GuildChat", RPC_GuildChat);
                m_registeredWith.Register<string, string, string>("Guilds SetGuild", RPC_SetGuild);
                m_registeredWith.Register<string>("Guilds Roster", RPC_Roster);
                m_registeredWith.m_onNewPeer += OnNewPeer;
            }
        }

        private static void OnNewPeer(long peer)
        {
            if (ZNet.instance.IsServer())
            {
                SendRoster();
            }
            else if (Player.m_localPlayer != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Guilds SetGuild", Player.m_localPlayer.GetPlayerID().ToString(), Player.m_localPlayer.GetPlayerName(),
                    API.GetPlayerGuild(Player.m_localPlayer)?.Name ?? "");
            }
        }

        private static void SendRoster() => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Guilds Roster",
            string.Join("\n", API.GetGuilds().SelectMany(g => g.Members.Select(m => $"{g.Name}\t{m.id}\t{m.name}"))));

        private static void RPC_SetGuild(long sender, string id, string name, string guild)
        {
            if (ZNet.instance.IsServer())
            {
                API.AddPlayerToGuild(new PlayerReference { id = id, name = name }, guild);
                Engine.Print($"[Guilds] {name} is in guild {(guild.Length > 0 ? guild : "none")}");
                SendRoster();
            }
        }

        private static void RPC_Roster(long sender, string roster)
        {
            if (ZNet.instance.IsServer())
            {
                return;
            }

            string own = Player.m_localPlayer != null ? API.GetPlayerGuild(Player.m_localPlayer)?.Name : null;
            API.GetGuilds().Clear();
            foreach (string[] entry in roster.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')))
            {
                API.AddPlayerToGuild(new PlayerReference { id = entry[1], name = entry[2] }, entry[0]);
            }

            if (Player.m_localPlayer != null)
            {
                API.AddPlayerToGuild(PlayerReference.fromPlayer(Player.m_localPlayer), own);
            }
        }

        private static void RPC_GuildChat(long sender, string guildName, string playerName, string text)
        {
            if (Player.m_localPlayer != null && API.GetPlayerGuild(Player.m_localPlayer)?.Name == guildName)
            {
                Engine.Print($"[Guild] <{guildName}> {playerName}: {text}");
            }
        }
    }

    public struct PlayerReference
    {
        public string id;
        public string name;

        public static PlayerReference fromPlayer(Player player) => new() { id = player.GetPlayerID().ToString(), name = player.GetPlayerName() };

        public static PlayerReference fromPlayerInfo(ZNet.PlayerInfo playerInfo) => new() { id = playerInfo.m_playerID.ToString(), name = playerInfo.m_name };
    }

    public class Guild
    {
        public string Name = "";
        public readonly List<PlayerReference> Members = new();
        internal Sprite Icon;
    }

    public static class API
    {
        private static readonly List<Guild> s_guilds = new();

        public static bool IsLoaded() => GuildsPlugin.instance != null;

        public static List<Guild> GetGuilds() => s_guilds;

        public static Guild GetGuild(string name) => s_guilds.FirstOrDefault(g => g.Name == name);

        public static Guild GetPlayerGuild(Player player) => GetPlayerGuild(PlayerReference.fromPlayer(player));

        public static Guild GetPlayerGuild(PlayerReference player) => s_guilds.FirstOrDefault(g => g.Members.Any(m => m.id == player.id && m.name == player.name));

        public static Sprite GetGuildIcon(Guild guild) => guild.Icon ??= new Sprite { name = guild.Name + " icon" };

        public static void AddPlayerToGuild(PlayerReference player, string guildName)
        {
            RemovePlayerFromGuild(player);
            if (string.IsNullOrEmpty(guildName))
            {
                return;
            }

            Guild guild = GetGuild(guildName);
            if (guild == null)
            {
                guild = new Guild { Name = guildName };
                s_guilds.Add(guild);
            }

            guild.Members.Add(player);
        }

        public static void RemovePlayerFromGuild(PlayerReference player)
        {
            foreach (Guild guild in s_guilds)
            {
                guild.Members.RemoveAll(m => m.id == player.id && m.name == player.name);
            }

            s_guilds.RemoveAll(g => g.Members.Count == 0);
        }
    }
}
