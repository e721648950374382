/*
 * Checks how the plugin claims tamed creatures for a guild and what players then see and may do
 * with them: claiming on taming, the guild_order console command, hover text and name colours as
 * seen by the tamer, guild mates and other guilds, the Alt, Ctrl and O modifiers on interact, loss
 * of obedience and reclaiming, and action logging. Each test starts from GameWorld.Clear, in which
 * the local player is PlayerA of guild Wolves. GameWorld.As runs code as another player and
 * returns the lines printed meanwhile. Input.Hold and Input.Release bracket the interacts that use
 * a modifier key.
 */
using System.Linq;
using TameGuildWars;
using UnityEngine;
using Xunit;

namespace Tests;

public class ClaimTests
{
    /// <summary>
    /// This is the key hint printed before "Cycle Orders" and "Claim for Guild" in the expected
    /// hover texts.
    /// </summary>
    private const string Alt = "[<color=yellow><b>Alt + E</b></color>] ";

    public ClaimTests() => GameWorld.Clear();

    /// <summary>
    /// Each call runs the creature's RPC_ObedienceDrop handler once in this process. The tests
    /// below show that ten drops take obedience from 100 to 0.
    /// </summary>
    private static void DropObedience(TamedGuildMob mob, int times)
    {
        for (int i = 0; i < times; i++)
        {
            mob.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_ObedienceDrop");
        }
    }

    [Fact]
    public void TamingNearAGuildPlayerClaimsTheCreatureForThatGuild()
    {
        // The wolf is tamed 2 m away from the local Wolves player, so it is claimed with full
        // obedience 100 and the Guard stance.
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(new Vector3(2f, 0f, 0f));

        Assert.Equal("Wolves", wolf.GuildName);
        Assert.Equal("PlayerA", wolf.TamerName);
        Assert.Equal(GameWorld.Local.GetPlayerID(), wolf.TamerID);
        Assert.Equal(100f, wolf.Obedience);
        Assert.Equal(GuildMobStance.Guard, wolf.Stance);
    }

    [Fact]
    public void OnlyAGuildPlayerWithinTwentyMetresClaims()
    {
        GameWorld.SetGuild(GameWorld.Local, null);
        // A player with no guild claims nothing, and the tamer id stays 0.
        Assert.Equal(0L, GameWorld.SpawnTamedWolf(Vector3.zero).TamerID);

        GameWorld.SetGuild(GameWorld.Local, "Wolves");
        Player far = GameWorld.AddPlayer("Faraway", "Wolves", new Vector3(500f, 0f, 0f));
        // The wolf is 21 m from Faraway, who stands at x=500, just past the 20 m limit, so it
        // stays unclaimed.
        GameObject wolf = Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), new Vector3(521f, 0f, 0f), Quaternion.identity);
        wolf.GetComponent<Tameable>().Tame();
        Assert.Equal(0L, wolf.GetComponent<TamedGuildMob>().TamerID);

        // The spawned skeleton gets the plugin component, but no tamer, because nothing tamed it.
        GameWorld.Type("spawn Skeleton_Friendly");
        Character skeleton = Character.GetAllCharacters().Last();
        Assert.NotNull(skeleton.GetComponent<TamedGuildMob>());
        Assert.Equal(0L, skeleton.GetComponent<TamedGuildMob>().TamerID);
        // Player.GetPlayer finds the added player by the id that Example.Host gave for the name.
        Assert.Equal(far, Player.GetPlayer(Example.Host.PlayerIdFor("Faraway")));
    }

    [Fact]
    public void GuildOrderSetsTheStanceOfOwnGuildCreaturesWithinTheRadius()
    {
        TamedGuildMob near = GameWorld.SpawnTamedWolf(new Vector3(10f, 0f, 0f));
        TamedGuildMob far = GameWorld.SpawnTamedWolf(new Vector3(40f, 0f, 0f));
        TamedGuildMob bears = GameWorld.WolfTamedBy(GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(-100f, 0f, 0f)));
        // The Bears wolf is moved inside the 30 m radius. The reply still counts only 1, because
        // orders reach only the local guild's creatures. The wolf at x=40 is outside the radius
        // and keeps Guard.
        bears.transform.position = new Vector3(5f, 0f, 0f);

        Assert.Contains("[Console] Ordered 1 guild mobs to 'Follow' within 30m.", GameWorld.Type("guild_order follow 30"));
        // Each order word is mapped to the stance it sets, and each one is checked on the near
        // wolf in turn.
        foreach (var (word, stance) in new[] { ("guard", GuildMobStance.Guard), ("stay", GuildMobStance.Stay), ("ward", GuildMobStance.GuardWard),
                     ("follow", GuildMobStance.Follow), ("attack", GuildMobStance.FollowAttack), ("static", GuildMobStance.Static) })
        {
            GameWorld.Type("guild_order " + word + " 30");
            Assert.Equal(stance, near.Stance);
        }

        Assert.Equal(GuildMobStance.Guard, far.Stance);
        Assert.Equal(GuildMobStance.Guard, bears.Stance);
    }

    [Fact]
    public void HoverTextShowsGuildTamerObedienceStanceAndTheKeysForWhoIsLooking()
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(Vector3.zero);
        Tameable tameable = wolf.GetComponent<Tameable>();
        const string vanilla = "Wolf\n( Tame, Happy )\n[<color=yellow><b>E</b></color>] Pet";
        const string owned = "\nTamer: PlayerA\nObedience: 100%";

        // The tamer sees the guild in #00BFFF, the game's own lines, tamer and obedience, the
        // stance, and both key hints.
        Assert.Equal("<color=#00BFFF>Wolves</color> " + vanilla + owned + "\nStance: <color=yellow>Guard</color>\n" + Alt + "Cycle Orders\n[<color=yellow><b>Ctrl + E</b></color>] Lock Orders",
            tameable.GetHoverText());

        wolf.CommandLocked = true;
        GameWorld.Local.m_noPlacementCost = true;
        // A lock adds a red "(Locked)" and changes the hint to Unlock. With m_noPlacementCost set,
        // the decay toggle hint is added. Both are reset afterwards so that the later lookers see
        // the default.
        Assert.EndsWith("\nStance: <color=yellow>Guard</color> <color=red>(Locked)</color>\n" + Alt + "Cycle Orders\n[<color=yellow><b>Ctrl + E</b></color>] Unlock Orders\n[<color=yellow><b>O + E</b></color>] Disable Obedience Decay",
            tameable.GetHoverText());
        wolf.CommandLocked = false;
        GameWorld.Local.m_noPlacementCost = false;

        Player mate = GameWorld.AddPlayer("PlayerC", "Wolves", Vector3.zero);
        string seen = null;
        GameWorld.As(mate, () => seen = tameable.GetHoverText());
        // A guild mate gets the stance and the cycle hint, but not the lock hint.
        Assert.EndsWith(owned + "\nStance: <color=yellow>Guard</color>\n" + Alt + "Cycle Orders", seen);

        GameWorld.As(GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero), () => seen = tameable.GetHoverText());
        // A Bears player sees the guild in orange and no stance line or key hints. A Ravens player
        // sees the guild in #FFC0CB.
        Assert.Equal("<color=orange>Wolves</color> " + vanilla + owned, seen);
        GameWorld.As(GameWorld.AddPlayer("PlayerR", "Ravens", Vector3.zero), () => seen = tameable.GetHoverText());
        Assert.StartsWith("<color=#FFC0CB>Wolves</color> Wolf", seen);

        GameWorld.SetGuild(GameWorld.Local, "Bears");
        // Once the tamer's own guild differs from the creature's, plain E offers to sync the
        // creature to the tamer's current guild.
        Assert.EndsWith("Lock Orders\n[<color=yellow><b>E</b></color>] Sync to Current Guild", tameable.GetHoverText());
    }

    [Fact]
    public void HoverTextOfATamedCreatureWithoutTameableOffersTheClaim()
    {
        GameWorld.Type("spawn Skeleton_Friendly");
        Character skeleton = Character.GetAllCharacters().Last();

        // A tamed skeleton with no guild offers Alt + E to claim it, or asks the looker to join a
        // guild first.
        Assert.Equal("<color=#ADFF2F>Skeleton</color>\n" + Alt + "Claim for Guild", skeleton.GetHoverText());
        GameWorld.SetGuild(GameWorld.Local, null);
        Assert.Equal("<color=#ADFF2F>Skeleton</color>\nJoin a Guild to Claim", skeleton.GetHoverText());

        GameWorld.SetGuild(GameWorld.Local, "Wolves");
        Input.Hold(KeyCode.LeftAlt);
        Assert.Contains("[Center] Mob claimed for guild: Wolves", GameWorld.Printed(() => GameWorld.Local.Interact(skeleton.gameObject, false, false)));
        // Once claimed, it shows guild, tamer and obedience but no stance line.
        Assert.Equal("<color=#00BFFF>Wolves</color> Skeleton\nTamer: PlayerA\nObedience: 100%", skeleton.GetHoverText());

        Input.Release(KeyCode.LeftAlt);
        GameWorld.SetGuild(GameWorld.Local, "Bears");
        // Without Alt, E by the tamer, now in Bears, moves the creature to the tamer's guild.
        Assert.Contains("[Center] Mob updated to guild: Bears", GameWorld.Printed(() => GameWorld.Local.Interact(skeleton.gameObject, false, false)));
        Assert.Equal("Bears", skeleton.GetComponent<TamedGuildMob>().GuildName);
    }

    [Fact]
    public void NameColourFollowsTheOrderOfTheRules()
    {
        TamedGuildMob own = GameWorld.SpawnTamedWolf(Vector3.zero);
        Character wolf = own.Character;
        // The tamer sees the creature's own name in green.
        Assert.Equal("<color=#00BFFF>Wolves</color> <color=green>Wolf</color>", wolf.GetHoverName());

        Player mate = GameWorld.AddPlayer("PlayerC", "Wolves", Vector3.zero);
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero);
        Player raven = GameWorld.AddPlayer("PlayerR", "Ravens", Vector3.zero);
        string NameFor(Player looker)
        {
            string name = null;
            GameWorld.As(looker, () => name = wolf.GetHoverName());
            return name;
        }

        // The colour of the creature's name depends on the looker: a mate sees #00BFFF, Ravens
        // #FFC0CB and Bears orange. It turns red for a looker the creature targets or has raised
        // an alarm on.
        Assert.Equal("<color=#00BFFF>Wolves</color> <color=#00BFFF>Wolf</color>", NameFor(mate));
        Assert.Equal("<color=#FFC0CB>Wolves</color> <color=#FFC0CB>Wolf</color>", NameFor(raven));
        Assert.Equal("<color=orange>Wolves</color> <color=orange>Wolf</color>", NameFor(bear));
        own.MonsterAi.SetTarget(bear);
        Assert.Equal("<color=orange>Wolves</color> <color=red>Wolf</color>", NameFor(bear));
        own.MonsterAi.SetTarget(null);
        own.RaiseAlarm(bear);
        Assert.Equal("<color=orange>Wolves</color> <color=red>Wolf</color>", NameFor(bear));

        DropObedience(own, 10);
        // After ten drops the test expects yellow, even though the alarm was raised just before. A
        // confusion of 60 then gives #ff00ff, even to the tamer.
        Assert.Equal("<color=orange>Wolves</color> <color=yellow>Wolf</color>", NameFor(bear));
        own.Confusion = 60f;
        Assert.Equal("<color=#00BFFF>Wolves</color> <color=#ff00ff>Wolf</color>", wolf.GetHoverName());

        GameWorld.Type("spawn Skeleton_Friendly");
        Assert.Equal("<color=#ADFF2F>Skeleton</color>", Character.GetAllCharacters().Last().GetHoverName());
    }

    [Fact]
    public void InteractingCyclesLocksTogglesDecayAndPetsForThoseWhoMayCommand()
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(Vector3.zero);
        GameObject go = wolf.gameObject;
        Player a = GameWorld.Local;

        Input.Hold(KeyCode.LeftAlt);
        // Alt + E cycles Guard to Stay for the tamer, and then Stay to GuardWard for a guild mate,
        // so mates may cycle too.
        Assert.Contains("[Center] Wolf order: Stay", GameWorld.Printed(() => a.Interact(go, false, false)));
        Player mate = GameWorld.AddPlayer("PlayerC", "Wolves", Vector3.zero);
        Assert.Contains("[Center] Wolf order: GuardWard", GameWorld.As(mate, () => mate.Interact(go, false, false)));
        Input.Release(KeyCode.LeftAlt);

        Input.Hold(KeyCode.LeftControl);
        Assert.Contains("[Center] Wolf command lock: On", GameWorld.Printed(() => a.Interact(go, false, false)));
        // A mate's Ctrl + E must not undo the tamer's lock.
        Assert.DoesNotContain("[Center] Wolf command lock: Off", GameWorld.As(mate, () => mate.Interact(go, false, false)));
        Input.Release(KeyCode.LeftControl);
        Input.Hold(KeyCode.LeftAlt);
        // While the lock is on, Alt + E is refused and the stance stays GuardWard.
        Assert.Contains("[Center] Wolf command is locked!", GameWorld.Printed(() => a.Interact(go, false, false)));
        Assert.Equal(GuildMobStance.GuardWard, wolf.Stance);
        Input.Release(KeyCode.LeftAlt);

        // Each plain E pet creates one more fx_pet(Clone) object, which is what is counted here.
        int Pets() => Object.FindObjectsOfType<Transform>().Count(t => t.name == "fx_pet(Clone)");
        int pets = Pets();
        a.Interact(go, false, false);
        Assert.Equal(pets + 1, Pets());

        Input.Hold(KeyCode.O);
        // O + E does nothing until m_noPlacementCost is set on the player. It then turns skipping
        // of obedience decay on.
        a.Interact(go, false, false);
        Assert.False(wolf.SkipDecay);
        a.m_noPlacementCost = true;
        Assert.Contains("[Center] Wolf skip obedience decay: On", GameWorld.Printed(() => a.Interact(go, false, false)));
        Assert.True(wolf.SkipDecay);
        Input.Release(KeyCode.O);

        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero);
        // A player of another guild gets only a refusal.
        Assert.Contains("[Center] This beast belongs to another.", GameWorld.As(bear, () => bear.Interact(go, false, false)));
    }

    [Fact]
    public void BrokenObedienceLetsOnlyTheTamerReclaimAndAMovedTamerTakesTheCreatureAlong()
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(Vector3.zero);
        GameObject go = wolf.gameObject;
        DropObedience(wolf, 10);
        Assert.Equal(0f, wolf.Obedience);

        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero);
        Input.Hold(KeyCode.LeftAlt);
        // At 0 obedience, another guild still cannot take the creature. The tamer's Alt + E
        // reclaims it and resets obedience to 100.
        Assert.Contains("[Center] This beast is wild, but belongs to another.", GameWorld.As(bear, () => bear.Interact(go, false, false)));
        Assert.Contains("[Center] Mob claimed for guild: Wolves", GameWorld.Printed(() => GameWorld.Local.Interact(go, false, false)));
        Assert.Equal(100f, wolf.Obedience);
        Input.Release(KeyCode.LeftAlt);

        GameWorld.SetGuild(GameWorld.Local, "Bears");
        // After the tamer moves to Bears, plain E takes the creature along to the new guild.
        Assert.Contains("[Center] Mob updated to guild: Bears", GameWorld.Printed(() => GameWorld.Local.Interact(go, false, false)));
        Assert.Equal("Bears", wolf.GuildName);
    }

    [Fact]
    public void MobActionLoggingLogsStanceChangesAndAlarmsAndAddsTheDebugLine()
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(Vector3.zero);
        TameGuildWarsPlugin.ConfigMobActionLogging.Value = TameGuildWarsPlugin.Toggle.On;

        // With logging on, the stance change is logged with the creature's localization key and
        // the name of the player who ordered it.
        Assert.Contains("[Info   :TameGuildWars] [GuildMob:$enemy_wolf] stance changed to Stay by PlayerA", GameWorld.Type("guild_order stay"));
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero);
        Assert.Contains("[Info   :TameGuildWars] [GuildMob:$enemy_wolf] alarm raised on player Human", GameWorld.Printed(() => wolf.RaiseAlarm(bear)));
        // The logging setting also adds a debug line to the hover text, with target, alarm, stance
        // and follow state.
        Assert.EndsWith("\n<color=orange>Debug:</color> Target: none | Alarm: PlayerB | Stance: Stay | Follow: none (non-follow)", wolf.GetComponent<Tameable>().GetHoverText());
    }
}
