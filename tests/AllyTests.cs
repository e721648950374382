/*
 * Checks the plugin's alliance rules from the outside: how ally keys and pending-request keys are
 * built, how requests expire, the add cooldown and the alliance-break grace period, the checks the
 * server makes on routed ally calls, the guild_ally console replies, reloading of the allies file,
 * and how a client applies the settings a ServerSync server sends. xUnit builds a new instance for
 * each test, so the constructor's GameWorld.Clear resets the shared static world before every
 * test. Routed calls are fed straight to ZRoutedRpc.HandleRoutedRPC with a chosen sender id, which
 * runs the registered handler in this process. Log and console output are checked as the captured
 * lines that GameWorld.Printed and GameWorld.Type return.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using ServerSync;
using TameGuildWars;
using Xunit;

namespace Tests;

public class AllyTests
{
    public AllyTests() => GameWorld.Clear();

    /// <summary>
    /// This is the session id of this process. Passing it as the sender of HandleRoutedRPC makes a
    /// call look as if it came from the local player, whose guild is Wolves in these tests.
    /// </summary>
    private static long LocalPeer => ZNet.GetUID();

    [Fact]
    public void AllyKeysAreDirectionalAndIgnoreCaseAndPadding()
    {
        // Names are trimmed and lowercased, and the first guild comes first in the key. So "
        // Wolves " and "Bears " give "tgw_ally_wolves_bears", and the lookups below ignore case
        // and padding too.
        Assert.Equal("tgw_ally_wolves_bears", GuildUtils.BuildAllyKey(" Wolves ", "Bears "));
        GameWorld.SetAllies("tgw_ally_wolves_bears");
        Assert.True(GuildUtils.IsAlly("wolves", " BEARS"));
        // The stored key only covers wolves to bears, so the reverse lookup fails and Bears has no
        // allies: an alliance has a direction.
        Assert.False(GuildUtils.IsAlly("Bears", "Wolves"));
        Assert.Equal(new[] { "bears" }, GuildUtils.GetAlliesForGuild("Wolves"));
        Assert.Empty(GuildUtils.GetAlliesForGuild("Bears"));
    }

    [Fact]
    public void PendingRequestsAreKeyedWithoutCaseAndExpire()
    {
        // The pending key is "requester::target", trimmed and lowercased in the same way as ally
        // keys.
        Assert.Equal("wolves::bears", GuildUtils.BuildPendingAllyRequestKey(" Wolves", "BEARS "));
        GuildUtils.CreatePendingAllyRequest("Wolves", "Bears", 7L);
        Assert.True(GuildUtils.TryGetPendingAllyRequest("wolves ", "bears", out GuildUtils.PendingAllyRequest request));
        Assert.Equal(7L, request.SenderPeerId);

        // Reflection reaches the private static dictionary so an entry can be written back with an
        // expiry one second in the past, under the same key the lookup uses.
        IDictionary pending = (IDictionary)typeof(GuildUtils).GetField("PendingIncomingAllyRequests", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        request.ExpiresAtTicks = DateTime.UtcNow.AddSeconds(-1).Ticks;
        pending["wolves::bears"] = request;
        // The test expects an expired lookup to return false, to give a request whose sender is 0,
        // and to remove the entry from the dictionary.
        Assert.False(GuildUtils.TryGetPendingAllyRequest("Wolves", "Bears", out request));
        Assert.Equal(0L, request.SenderPeerId);
        Assert.False(pending.Contains("wolves::bears"));
    }

    [Fact]
    public void AnAddStartsACooldownAndAGracePeriodThatARemovalClears()
    {
        // SetAllies is called with no keys, so the test starts with no alliances.
        GameWorld.SetAllies();
        Assert.True(GuildUtils.SetAlly("Wolves", "Owls", true));
        // The grace period is also directional: it holds for Wolves to Owls but not for Owls to
        // Wolves.
        Assert.True(GuildUtils.IsAllianceBreakGraceActive("Wolves", "Owls"));
        Assert.False(GuildUtils.IsAllianceBreakGraceActive("Owls", "Wolves"));
        // A second add inside the cooldown is refused and logged with 10.0 s left. The next check
        // only asks for more than 9 s, so up to a second may pass between the two calls.
        Assert.Contains("[Info   :TameGuildWars] Rejected ally add for 'tgw_ally_wolves_owls' due to cooldown (10.0s remaining).",
            GameWorld.Printed(() => Assert.False(GuildUtils.SetAlly("Wolves", "Owls", true))));
        Assert.True(GuildUtils.TryGetAllyAddCooldownRemaining("Wolves", "Owls", out double remaining) && remaining > 9);

        // A removal is accepted during the cooldown and ends the grace period. After it, the
        // allies file has no lines. The add that follows at once succeeds, which shows that the
        // removal also cleared the cooldown.
        Assert.True(GuildUtils.SetAlly("Wolves", "Owls", false));
        Assert.False(GuildUtils.IsAllianceBreakGraceActive("Wolves", "Owls"));
        Assert.Equal(new string[0], File.ReadAllLines(Path.Combine(GameWorld.ConfigDir, "TameGuildWarsAllies.txt")));
        Assert.True(GuildUtils.SetAlly("Wolves", "Owls", true));
        Assert.Equal("tgw_ally_wolves_owls", TameGuildWarsPlugin.SyncedAllies.Value);
    }

    [Fact]
    public void TheServerRejectsAllyCallsWhoseClaimedGuildIsNotTheSenders()
    {
        // The local sender belongs to Wolves but claims Bears, so the request is refused and no
        // pending request from Bears is created.
        Assert.Contains($"[Warning:TameGuildWars] Rejected TGW_RequestAlly from sender {LocalPeer}: claimed guild 'Bears' but actual guild was 'Wolves'.",
            GameWorld.Printed(() => ZRoutedRpc.instance.HandleRoutedRPC(LocalPeer, "TGW_RequestAlly", new object[] { "Bears", "Ravens" })));
        Assert.False(GuildUtils.TryGetPendingAllyRequest("Bears", "Ravens", out _));
        // Sender 12345 is not a known peer, so no guild can be found for it at all.
        Assert.Contains("[Warning:TameGuildWars] Rejected TGW_RequestAlly from sender 12345: unable to resolve guild for claimed guild 'Wolves'.",
            GameWorld.Printed(() => ZRoutedRpc.instance.HandleRoutedRPC(12345L, "TGW_RequestAlly", new object[] { "Wolves", "Ravens" })));
        // A target made only of spaces counts as blank.
        Assert.Contains("[Warning:TameGuildWars] Rejected TGW_RequestAlly because requester guild or target was blank.",
            GameWorld.Printed(() => ZRoutedRpc.instance.HandleRoutedRPC(LocalPeer, "TGW_RequestAlly", new object[] { "Wolves", " " })));
        Assert.Contains($"[Warning:TameGuildWars] Rejected ally update from sender {LocalPeer}: claimed guild 'Bears' but actual guild was 'Wolves'.",
            GameWorld.Printed(() => ZRoutedRpc.instance.HandleRoutedRPC(LocalPeer, "TGW_SetAlly", new object[] { "Bears", "Wolves", true })));
        Assert.False(GuildUtils.IsAlly("Bears", "Wolves"));

        // Only the requested target answers a request, by its guild or its player name.
        GameWorld.Type("guild_ally add Bears");
        // The local player belongs to Wolves and is not 'Bears', so accepting the request it just
        // sent to Bears is refused.
        Assert.Contains($"[Warning:TameGuildWars] Rejected TGW_RespondAllyRequest from sender {LocalPeer}: sender is not the requested target 'Bears'.",
            GameWorld.Type("guild_ally accept Wolves Bears"));
        Assert.False(GuildUtils.IsAlly("Wolves", "Bears"));
        // This pending request names the local player's own name as target, with sender peer 7.
        // Accepting with "playera" works because the name is matched without case, and the shout
        // shows the target lowercased.
        GuildUtils.CreatePendingAllyRequest("Bears", "PlayerA", 7L);
        Assert.Contains("[Shout] PlayerA: Alliance formed between Bears and playera.", GameWorld.Type("guild_ally accept Bears playera"));
        Assert.True(GuildUtils.IsAlly("Bears", "PlayerA"));
    }

    [Fact]
    public void GuildAllyRepliesToMissingWordsMissingRequestsAndPlayersWithoutAGuild()
    {
        // With no subcommand, the general usage line is printed. With "add" and no name, or with
        // accept or deny missing a name, the test expects the accept/deny usage line.
        Assert.Contains("[Console] Usage: guild_ally [add/remove/list/accept/deny] [PlayerOrGuildName]", GameWorld.Type("guild_ally"));
        Assert.Contains("[Console] Usage: guild_ally [accept/deny] [RequesterGuild] [TargetNameOrGuild]", GameWorld.Type("guild_ally add"));
        Assert.Contains("[Console] Usage: guild_ally [accept/deny] [RequesterGuild] [TargetNameOrGuild]", GameWorld.Type("guild_ally deny Bears"));
        Assert.Contains("[Console] No pending ally request found for 'Owls' -> 'Wolves'.", GameWorld.Type("guild_ally accept Owls Wolves"));
        // With the local player's guild set to null, even "list" is refused.
        GameWorld.SetGuild(GameWorld.Local, null);
        Assert.Contains("[Console] You are not in a guild. You cannot set or view allies.", GameWorld.Type("guild_ally list"));
    }

    [Fact]
    public void EditingTheAlliesFileByHandChangesTheSyncedAllies()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // The loop waits until the hand-written key is picked up. It tries at most 100 times,
        // sleeping 20 ms and ticking the world 0.05 s each time, which is about 2 s of real time
        // and 5 s of game time.
        File.WriteAllText(Path.Combine(GameWorld.ConfigDir, "TameGuildWarsAllies.txt"), "tgw_ally_wolves_foxes\n");
        for (int i = 0; i < 100 && !GuildUtils.IsAlly("Wolves", "Foxes"); i++)
        {
            Thread.Sleep(20);
            GameWorld.Tick(0.05f);
        }

        Assert.True(GuildUtils.IsAlly("Wolves", "Foxes"));
    }

    [Fact]
    public void AClientTakesTheServersValuesAndKeepsItsOwnAside()
    {
        // The routed method used by this sync is named "<name> ConfigSync", so "TestSync
        // ConfigSync" here. The versions set here go into the package that the version checks
        // further down compare against.
        ConfigSync sync = new("TestSync") { CurrentVersion = "1.0.0", MinimumRequiredVersion = "1.0.0" };
        ConfigFile file = new(Path.Combine(GameWorld.Dir, "test.cfg"), true);
        SyncedConfigEntry<float> synced = sync.AddConfigEntry(file.Bind("S", "Synced", 1f, "d"));
        SyncedConfigEntry<float> local = sync.AddConfigEntry(file.Bind("S", "Local", 1f, "d"));
        // The Local entry is excluded from syncing, so its value of 7 must not be applied on the
        // client.
        local.SynchronizedConfig = false;
        CustomSyncedValue<string> custom = new(sync, "Custom", "theirs");
        synced.Value = 5f;
        local.Value = 7f;

        string package = null;
        // Announcing a new peer 42 makes the server send its settings. m_send captures only the
        // TestSync package, sent while Synced = 5, Local = 7 and Custom = "theirs", and is then
        // cleared so that later calls cannot overwrite it.
        ZRoutedRpc.instance.m_send = (_, _, method, args) => package = method == "TestSync ConfigSync" ? (string)args[0] : package;
        ZRoutedRpc.instance.m_onNewPeer(42L);
        ZRoutedRpc.instance.m_send = null;

        // The values are reset to 1 and "mine" before acting as a client, so that the checks after
        // applying the package show exactly what came from it.
        synced.Value = 1f;
        local.Value = 1f;
        custom.AssignLocalValue("mine");
        Assert.Equal("mine", custom.Value);
        // s_isServer is static and shared by every test, so the finally block must restore it even
        // when an assertion fails.
        ZNet.s_isServer = false;
        try
        {
            // Sender 1 plays the server. The synced entry takes 5 while keeping its local base of
            // 1. The unsynced entry stays at 1, the custom value takes "theirs" and keeps "mine"
            // as its base, and the file on disk keeps Synced = 1.
            ZRoutedRpc.instance.HandleRoutedRPC(1L, "TestSync ConfigSync", new object[] { package });
            Assert.Equal(5f, synced.Value);
            Assert.Equal(1f, synced.LocalBaseValue);
            Assert.Equal(1f, local.Value);
            Assert.Equal("theirs", custom.Value);
            Assert.Equal("mine", custom.LocalBaseValue);
            Assert.Contains("Synced = 1", File.ReadAllText(file.ConfigFilePath));

            // While the server's value is in force, setting Value or calling AssignLocalValue only
            // changes LocalBaseValue, and the effective value stays at the server's 5 or "theirs".
            synced.Value = 3f;
            Assert.Equal(5f, synced.Value);
            Assert.Equal(3f, synced.LocalBaseValue);
            synced.AssignLocalValue(9f);
            custom.AssignLocalValue("again");
            Assert.Equal(9f, synced.LocalBaseValue);
            Assert.Equal("theirs", custom.Value);
            Assert.Equal("again", custom.LocalBaseValue);

            ConfigSync old = new("OldSync") { CurrentVersion = "0.9.0", MinimumRequiredVersion = "0.9.0" };
            ConfigSync strict = new("StrictSync") { CurrentVersion = "2.0.0", MinimumRequiredVersion = "2.0.0" };
            // The same package, sent with CurrentVersion and MinimumRequiredVersion 1.0.0, is
            // checked in both directions. A 0.9.0 client is below the server's minimum, and a
            // 1.0.0 server is below a client that requires 2.0.0. Both refuse it, and
            // IsSourceOfTruth stays true.
            Assert.Contains("[Error  :ServerSync] OldSync 0.9.0 is older than the server's minimum required version 1.0.0. No settings were taken from the server.",
                GameWorld.Printed(() => ZRoutedRpc.instance.HandleRoutedRPC(1L, "OldSync ConfigSync", new object[] { package })));
            Assert.Contains("[Error  :ServerSync] The server's StrictSync 1.0.0 is older than this client's minimum required version 2.0.0. No settings were taken from the server.",
                GameWorld.Printed(() => ZRoutedRpc.instance.HandleRoutedRPC(1L, "StrictSync ConfigSync", new object[] { package })));
            Assert.True(old.IsSourceOfTruth && strict.IsSourceOfTruth);
        }
        finally
        {
            ZNet.s_isServer = true;
        }
    }
}
