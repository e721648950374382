/*
 * Holds the one game world that every in-process test shares. It is started once by the static
 * constructor as PlayerA in Wolves, with Wolves and Ravens allied, and console output is captured
 * line by line. Helpers spawn and tame creatures, add players and guilds, advance time in fixed
 * ticks, hit characters and capture what an action printed. Clear puts creatures, wards, input,
 * the local player and the changed config values back, so tests must not run in parallel. The
 * assembly attribute enforces that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using TameGuildWars;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The one world that the in-process tests share: loaded once as the example loads it.</summary>
public static class GameWorld
{
    /// <summary>
    /// Console writer that splits everything written into complete lines. The TextWriter base
    /// routes its other Write overloads through Write(char), so only this one is overridden.
    /// </summary>
    private sealed class Recorder : TextWriter
    {
        public readonly List<string> Lines = new();
        private readonly StringBuilder m_line = new();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            // Guards both the line list and the partial-line buffer while they change.
            lock (Lines)
            {
                if (value == '\n')
                {
                    // Trims a carriage return so that "\r\n" and "\n" endings give the same line.
                    // Text after the last newline stays buffered and is not yet in Lines.
                    Lines.Add(m_line.ToString().TrimEnd('\r'));
                    m_line.Clear();
                }
                else
                {
                    m_line.Append(value);
                }
            }
        }
    }

    private static readonly Recorder Output = new();

    /// <summary>
    /// Per-process temp folder, so parallel test runs don't share config files.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "tgw-tests-" + Environment.ProcessId);

    public static string ConfigDir => Path.Combine(Dir, "BepInEx", "config");

    public static readonly Player Local;

    static GameWorld()
    {
        // Redirected before Host.Start so startup output is recorded too.
        Console.SetOut(Output);
        Directory.CreateDirectory(ConfigDir);
        // The allies file must exist before the host starts so it loads Wolves–Ravens as allied.
        // Clear restores the same key.
        File.WriteAllText(Path.Combine(ConfigDir, "TameGuildWarsAllies.txt"), "tgw_ally_wolves_ravens\n");
        Local = Host.Start("PlayerA", "Wolves", Dir);
        Tick(1f);
    }

    public static void Tick(float seconds)
    {
        // Whole steps of Host.TickSeconds while t is below seconds, so a partial step still runs
        // one full tick.
        for (float t = 0f; t < seconds; t += Host.TickSeconds)
        {
            Engine.Tick(Host.TickSeconds);
        }
    }

    /// <summary>Types a console line and returns what was printed while it ran.</summary>
    public static List<string> Type(string line)
    {
        // Printed output is found by the line count before and after. A line still unfinished when
        // the call returns is not included.
        int mark = Output.Lines.Count;
        Host.Type(line);
        return Output.Lines.Skip(mark).ToList();
    }

    public static List<string> Printed(Action action)
    {
        int mark = Output.Lines.Count;
        action();
        return Output.Lines.Skip(mark).ToList();
    }

    /// <summary>Spawns and tames a Wolf through the console, as a player does, at the given offset.</summary>
    public static TamedGuildMob SpawnTamedWolf(Vector3 offset)
    {
        Type("spawn Wolf");
        // The console spawn is assumed to be the newest character whose name starts with Wolf. It
        // is moved only after the tame command has run.
        Character wolf = Character.GetAllCharacters().Last(c => c.name.StartsWith("Wolf"));
        Type("tame");
        wolf.transform.position = Local.transform.position + offset;
        return wolf.GetComponent<TamedGuildMob>();
    }

    public static Player AddPlayer(string name, string guild, Vector3 position)
    {
        Player player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        player.m_playerName = name;
        // IDs come from the name through Host.PlayerIdFor. Tests that need a specific order
        // overwrite m_playerID.
        player.m_playerID = Host.PlayerIdFor(name);
        SetGuild(player, guild);
        return player;
    }

    public static void SetGuild(Player player, string guild)
    {
        Guilds.API.AddPlayerToGuild(Guilds.PlayerReference.fromPlayer(player), guild);
        // The plugin caches player guilds, so the cache is dropped after every change or the old
        // guild would still be seen.
        GuildUtils.InvalidatePlayerGuildCache();
    }

    /// <summary>Runs an action with another player as the local one, and returns what was printed.</summary>
    public static List<string> As(Player player, Action action)
    {
        // Swaps the local player for the action. The finally block restores Local even when the
        // action throws.
        Player.m_localPlayer = player;
        try
        {
            return Printed(action);
        }
        finally
        {
            Player.m_localPlayer = Local;
        }
    }

    /// <summary>A Wolf that the game tames beside the given player.</summary>
    public static TamedGuildMob WolfTamedBy(Player tamer)
    {
        // Placed 1 m beside the tamer and tamed by the game, so the plugin takes its guild from
        // that player.
        GameObject wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), tamer.transform.position + new Vector3(1f, 0f, 0f), Quaternion.identity);
        wolf.GetComponent<Tameable>().Tame();
        return wolf.GetComponent<TamedGuildMob>();
    }

    /// <summary>Removes every creature and every player but the local one, and resets the settings the tests change.</summary>
    public static void Clear()
    {
        // Copied to a list first because destroying characters while enumerating the live
        // collection would change it.
        foreach (Character character in Character.GetAllCharacters().Where(c => c != Local).ToList())
        {
            UnityEngine.Object.Destroy(character.gameObject);
        }

        foreach (PrivateArea ward in PrivateArea.m_allAreas.ToList())
        {
            UnityEngine.Object.Destroy(ward.gameObject);
        }

        Input.ReleaseAll();
        Local.EquipItem(null);
        TameGuildWarsPlugin.ConfigAlarmDurationSeconds.Value = 30f;
        TameGuildWarsPlugin.ConfigGuardLeashDistance.Value = 125f;
        SetGuild(Local, "Wolves");
        Local.transform.position = Vector3.zero;
        Local.m_noPlacementCost = false;
        TameGuildWarsPlugin.ConfigMobActionLogging.Value = TameGuildWarsPlugin.Toggle.Off;
        TameGuildWarsPlugin.ConfigObedienceDecayRate.Value = 0.1f;
        TameGuildWarsPlugin.ConfigHostileToNeutrals.Value = TameGuildWarsPlugin.Toggle.On;
        TameGuildWarsPlugin.ConfigDeathNotifications.Value = TameGuildWarsPlugin.Toggle.On;
        TameGuildWarsPlugin.ConfigAllowBossConfusion.Value = TameGuildWarsPlugin.Toggle.Off;
        // Same ally key as the static constructor writes, restoring the default Wolves–Ravens
        // alliance.
        SetAllies("tgw_ally_wolves_ravens");
    }

    /// <summary>Writes the allies file and its synced value as the server holds them.</summary>
    public static void SetAllies(params string[] keys)
    {
        // The file and the synced value are both written, so host-side and synced readers agree.
        // No keys gives an empty file and an empty synced string.
        File.WriteAllLines(Path.Combine(ConfigDir, "TameGuildWarsAllies.txt"), keys);
        TameGuildWarsPlugin.SyncedAllies.Value = string.Join("\n", keys);
    }

    public static HitData Hit(Character target, Character attacker, float damage)
    {
        HitData hit = new() { m_damage = damage };
        hit.SetAttacker(attacker);
        // The plugin may change the hit during Damage. It is returned so callers can see, for
        // example, m_damage set to 0.
        target.Damage(hit);
        return hit;    }
}
