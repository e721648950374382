/*
 * Checks the plugin's start-up: the config file it writes, its recipes, prefabs and localized
 * names, its Harmony patch, and its ally-request RPC on both a first and a second network session.
 * It also checks that the plugin refuses to load without the Guilds dependency and how guild_order
 * answers bad input. Tests that swap global state restore it in finally blocks so that later tests
 * see the world unchanged. That state covers the plugin list, the ZNet and ZRoutedRpc instances,
 * and guild membership.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Guilds;
using HarmonyLib;
using TameGuildWars;
using UnityEngine;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void LoadingThePluginWritesItsConfigRegistersItsItemsAndAppliesItsPatches()
    {
        Player player = GameWorld.Local;

        // The file text is matched literally, including section headers, descriptions, setting
        // type and default lines, so any change of wording breaks these checks.
        string config = File.ReadAllText(Path.Combine(GameWorld.ConfigDir, "IxteTro.TameGuildWars.cfg"));
        Assert.Contains("[1 - General]", config);
        Assert.Contains("## Base Obedience Loss per update tick [Synced with Server]\n# Setting type: Single\n# Default value: 0.1\nObedience Decay Rate = 0.1", config);
        Assert.Contains("[Not Synced with Server]\n# Setting type: Toggle\n# Default value: Off\n# Acceptable values: Off, On\nMob Action Logging = Off", config);
        // For these keys only their presence is checked, not their values.
        foreach (string key in new[] { "Swarm Check Interval", "Resistance At 0% Health Multiplier", "Bomb Tier 3 Max", "Allow Boss Confusion", "Guard Leash Distance" })
        {
            Assert.Contains("\n" + key + " = ", config);
        }

        Assert.Contains("[Confusion Bomb I]", config);
        Assert.Contains("Crafting Costs = Resin:8,Coal:4,LeatherScraps:3,Ooze:2", config);
        Assert.Contains("tgw_ally_wolves_ravens", TameGuildWarsPlugin.SyncedAllies.Value);

        // Single fails when there is no such recipe or more than one.
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "tgw_confusionbomb3");
        Assert.Equal("$piece_magetable", recipe.m_craftingStation.m_name);
        Assert.Equal(1, recipe.m_minStationLevel);
        // The sequence is compared in order, so the resource order of the recipe matters.
        Assert.Equal(new[] { "Resin:12", "Ooze:6", "Bilebag:2", "BlackCore:1" },
            recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        Assert.Equal(3, ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "tgw_command").m_minStationLevel);
        foreach (string prefab in new[] { "tgw_confusionbomb1", "tgw_confusionbomb2", "tgw_confusionbomb3", "tgw_command", "sfx_viking-horn" })
        {
            Assert.NotNull(ZNetScene.instance.GetPrefab(prefab));
        }

        Assert.Equal("Command Horn", Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("tgw_command").GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        Assert.Equal("Applies a high confusion amount to tamed mobs in an area.", Localization.instance.Localize("$item_tgw_confusionbomb3_description"));

        // Owners lists the Harmony IDs that patched the method.
        Assert.Contains("IxteTro.TameGuildWars", Harmony.GetPatchInfo(AccessTools.Method(typeof(Tameable), "Tame")).Owners);
        // IsInvoking reports whether a Unity Invoke of that method is still pending; the test
        // expects none.
        Assert.False(Chainloader.PluginInfos["IxteTro.TameGuildWars"].Instance.IsInvoking("TryRegisterAllyRpc"));
        const string prompt = "[Center] Ally request from Bears. Use guild_ally accept Bears Wolves or guild_ally deny Bears Wolves";
        // Everybody includes the local peer, so the handler runs here and prints the prompt.
        Assert.Contains(prompt, GameWorld.Printed(() => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TGW_NotifyAllyRequest", "Bears", "Wolves")));

        // Joining another session brings a new ZNet and ZRoutedRpc, which get the calls too.
        ZNet firstNet = ZNet.instance;
        ZRoutedRpc firstRpc = ZRoutedRpc.instance;
        // Creating a second ZNet is expected to bring a new ZRoutedRpc, as the next assert checks,
        // and the RPC must answer on it too.
        GameObject secondNet = new("_ZNet", typeof(ZNet));
        try
        {
            Assert.NotSame(firstRpc, ZRoutedRpc.instance);
            Assert.Contains(prompt, GameWorld.Printed(() => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TGW_NotifyAllyRequest", "Bears", "Wolves")));
        }
        finally
        {
            // The old instances are put back even on failure, so later tests keep the first
            // session.
            UnityEngine.Object.Destroy(secondNet);
            ZNet.instance = firstNet;
            ZRoutedRpc.instance = firstRpc;
        }
        Assert.Equal(player, Player.m_localPlayer);
    }

    [Fact]
    public void WithoutTheGuildsModThePluginIsNotLoadedAndTheLogSaysWhy()
    {
        // The plugin list is copied before clearing, so it can be restored afterwards.
        var loaded = Chainloader.PluginInfos.ToDictionary(p => p.Key, p => p.Value);
        Chainloader.PluginInfos.Clear();
        try
        {
            // With the list empty, loading the plugin's own assembly finds no Guilds plugin, and
            // the load is refused.
            var printed = GameWorld.Printed(() => Chainloader.LoadPlugins(typeof(TameGuildWarsPlugin).Assembly));
            Assert.Contains("[Error  :BepInEx] Could not load [TameGuildWars 1.0.0] because it has missing dependencies: org.bepinex.plugins.guilds", printed);
            Assert.Empty(Chainloader.PluginInfos);
        }
        finally
        {
            foreach (var pair in loaded)
            {
                Chainloader.PluginInfos[pair.Key] = pair.Value;
            }
        }
    }

    [Fact]
    public void GuildOrderRepliesToItsUsageUnknownOrdersAndPlayersWithoutAGuild()
    {
        GameWorld.Clear();
        Assert.Contains("[Console] Usage: guild_order [guard/stay/ward/follow/attack/static] [radius]", GameWorld.Type("guild_order"));
        Assert.Contains("[Console] Unknown order: dance. Valid orders: guard, stay, ward, follow, attack, static", GameWorld.Type("guild_order dance"));
        // With no creatures spawned, a valid order still replies, reporting 0 and the given radius
        // of 30.
        Assert.Contains("[Console] Ordered 0 guild mobs to 'Stay' within 30m.", GameWorld.Type("guild_order stay 30"));

        PlayerReference reference = PlayerReference.fromPlayer(GameWorld.Local);
        // The guild cache is invalidated after each membership change so that the next lookup sees
        // the change.
        API.RemovePlayerFromGuild(reference);
        GuildUtils.InvalidatePlayerGuildCache();
        try
        {
            Assert.Contains("[Console] You are not in a guild.", GameWorld.Type("guild_order stay 30"));
        }
        finally
        {
            API.AddPlayerToGuild(reference, "Wolves");
            GuildUtils.InvalidatePlayerGuildCache();
        }
    }

    [Fact]
    public void GuildOrderKeepsTheDefaultRadiusWhenTheRadiusDoesNotParse()
    {
        GameWorld.Clear();
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(new Vector3(10f, 0f, 0f));

        // "ten" does not parse, so the default of 20m applies and the wolf at 10 is ordered.
        Assert.Contains("[Console] Ordered 1 guild mobs to 'Stay' within 20m.", GameWorld.Type("guild_order stay ten"));
        Assert.Equal(GuildMobStance.Stay, wolf.Stance);
    }
}
