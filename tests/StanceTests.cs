/*
 * Exercises the stances of guild-tamed creatures in a shared test world. The command horn and the
 * guild_order console command set the stances. Advancing the world with GameWorld.Tick then shows
 * how each stance drives targets, patrol points, follow targets and alarms. Each test spawns
 * creatures at fixed positions so that their distances decide who is in reach. Some tests change
 * plugin config values, and the alarm test also sleeps in real time between ticks.
 */
using System.Linq;
using TameGuildWars;
using UnityEngine;
using Xunit;

namespace Tests;

public class StanceTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this clear runs before each one.
    /// </summary>
    public StanceTests() => GameWorld.Clear();

    private static Vector3 PatrolPoint(TamedGuildMob mob)
    {
        // Fails the test when the AI reports no patrol point, so callers only ever get a point
        // that was really set.
        Assert.True(mob.MonsterAi.GetPatrolPoint(out Vector3 point));
        return point;
    }

    /// <summary>
    /// Spawns an untamed creature from the "Wolf" prefab to serve as a target that belongs to no
    /// guild.
    /// </summary>
    private static Character Wild(Vector3 position) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), position, Quaternion.identity).GetComponent<Character>();

    [Fact]
    public void TheCommandHornCyclesTheStanceOfOwnGuildCreaturesInItsRadius()
    {
        Player a = GameWorld.Local;
        // At 5, 25 and 40 from the origin, near and edge fall inside the horn's reach and far
        // falls outside it; every later stance check relies on that split.
        TamedGuildMob near = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        TamedGuildMob edge = GameWorld.SpawnTamedWolf(new Vector3(25f, 0f, 0f));
        TamedGuildMob far = GameWorld.SpawnTamedWolf(new Vector3(40f, 0f, 0f));
        TamedGuildMob locked = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 5f));
        // This creature is about 7.07 away, well inside the radius, but it is command-locked, so
        // it must not be counted or changed.
        locked.CommandLocked = true;
        // A wolf of the "Bears" guild at 3 is also in range, yet it is left out of the "2 mobs"
        // count because it belongs to another guild.
        GameWorld.WolfTamedBy(GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(3f, 0f, 0f)));

        ItemDrop.ItemData horn = ObjectDB.instance.CreateItem("tgw_command");
        a.EquipItem(horn);
        // The first blow reports Guard for near and edge only. The horn sound spawns at the
        // player, the item has no durability, and it has no start effects.
        Assert.Contains("[Center] Horn order: Guard (2 mobs)", GameWorld.Printed(() => a.StartAttack(null, false)));
        Assert.Equal(a.transform.position, GameObject.Find("sfx_viking-horn(Clone)").transform.position);
        Assert.False(horn.m_shared.m_useDurability);
        Assert.Empty(horn.m_shared.m_startEffect.m_effectPrefabs);

        // Each further blow moves one step: Guard, then Stay, GuardWard, Follow, FollowAttack, and
        // back to Guard on the fifth.
        foreach (GuildMobStance expected in new[] { GuildMobStance.Stay, GuildMobStance.GuardWard, GuildMobStance.Follow, GuildMobStance.FollowAttack, GuildMobStance.Guard })
        {
            a.StartAttack(null, false);
            Assert.Equal(expected, near.Stance);
            Assert.Equal(expected, edge.Stance);
        }

        // Neither the out-of-range creature nor the locked one moved off its starting Guard.
        Assert.Equal(GuildMobStance.Guard, far.Stance);
        Assert.Equal(GuildMobStance.Guard, locked.Stance);

        Player mate = GameWorld.AddPlayer("PlayerC", "Wolves", Vector3.zero);
        mate.EquipItem(ObjectDB.instance.CreateItem("tgw_command"));
        // A second member of "Wolves" reaches the same two creatures, so the creatures answer any
        // guildmate and not only their tamer.
        Assert.Contains("[Center] Horn order: Guard (2 mobs)", GameWorld.As(mate, () => mate.StartAttack(null, false)));

        // Without a guild the horn only prints a notice; with a non-horn item such as Resin
        // equipped, attacking prints nothing.
        GameWorld.SetGuild(a, null);
        Assert.Contains("[Center] You are not in a guild.", GameWorld.Printed(() => a.StartAttack(null, false)));
        GameWorld.SetGuild(a, "Wolves");
        a.EquipItem(ObjectDB.instance.CreateItem("Resin"));
        Assert.Empty(GameWorld.Printed(() => a.StartAttack(null, false)));
    }

    [Fact]
    public void StaticStopsTheAiAndStayDropsTargetsAndAlarms()
    {
        TamedGuildMob stay = GameWorld.SpawnTamedWolf(new Vector3(-5f, 0f, 0f));
        stay.SetStance(GuildMobStance.Stay);
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(10f, 0f, 10f));
        // The Stay creature gets both an alarm and a target, and both must be gone after the tick.
        stay.RaiseAlarm(bear);
        stay.MonsterAi.SetTarget(bear);
        TamedGuildMob still = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        TamedGuildMob guard = GameWorld.SpawnTamedWolf(new Vector3(0f, 0f, 5f));
        still.SetStance(GuildMobStance.Static);

        // The bear is about 11.2 from the Guard creature, which picks it up as a target; Static
        // and Stay hold none.
        GameWorld.Tick(2.5f);
        Assert.Equal(bear, guard.MonsterAi.GetTargetCreature());
        Assert.Null(still.MonsterAi.GetTargetCreature());
        Assert.Null(stay.MonsterAi.GetTargetCreature());
        Assert.Equal(0L, stay.AlarmPlayerId);
    }

    [Fact]
    public void GuardReturnsToItsAnchorAndDropsItsTargetBeyondTheLeash()
    {
        TameGuildWarsPlugin.ConfigGuardLeashDistance.Value = 10f;
        TamedGuildMob guard = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(100f, 0f, 0f));
        guard.MonsterAi.SetTarget(bear);
        // At 12 the creature is 7 from where it spawned, inside the leash of 10, so it keeps its
        // target.
        guard.transform.position = new Vector3(12f, 0f, 0f);
        GameWorld.Tick(2.5f);
        Assert.Equal(bear, guard.MonsterAi.GetTargetCreature());

        // At 20 it is 15 away, past the leash, so the target is dropped and a new patrol point is
        // set.
        guard.transform.position = new Vector3(20f, 0f, 0f);
        GameWorld.Tick(2.5f);
        Assert.Null(guard.MonsterAi.GetTargetCreature());
        Assert.Equal(new Vector3(2f, 0f, 0f), PatrolPoint(guard));
    }

    [Fact]
    public void GuardWardPatrolsTheNearestWardsCircleAtGroundHeightAndMovesOnWhenStuck()
    {
        TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(50f, 0f, 0f));
        mob.SetStance(GuildMobStance.GuardWard);
        GameWorld.Tick(2.5f);
        // With no ward present, the patrol point is the creature's own position.
        Assert.Equal(mob.transform.position, PatrolPoint(mob));

        // The ward stands 5 above the ground with radius 10. A second ward, created disabled at
        // the origin, is added beside it.
        GameObject ward = new("guard_stone", typeof(PrivateArea));
        ward.transform.position = new Vector3(50f, 5f, 0f);
        ward.GetComponent<PrivateArea>().m_radius = 10f;
        new GameObject("guard_stone", typeof(PrivateArea)).GetComponent<PrivateArea>().m_enabled = false;
        GameWorld.Tick(2.5f);
        Vector3 point = PatrolPoint(mob);
        Assert.Equal(0f, point.y);
        // The point sits at height 0, yet at the ward's height it lies on the circle, 10 from the
        // centre to three decimals.
        Assert.Equal(10f, Vector3.Distance(new Vector3(point.x, 5f, point.z), ward.transform.position), 3);

        // The creature never moves in this test. The point holds through 16 seconds and changes
        // once 24 seconds have passed in all.
        GameWorld.Tick(16f);
        Assert.Equal(point, PatrolPoint(mob));
        GameWorld.Tick(8f);
        Assert.NotEqual(point, PatrolPoint(mob));
    }

    [Fact]
    public void FollowFollowsTheOrderingPlayerAndALoadedCreatureTakesUpItsStanceAgain()
    {
        TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        Player mate = GameWorld.AddPlayer("PlayerC", "Wolves", Vector3.zero);
        // The attack order comes from the mate, so the mate becomes the follow target and the ZDO
        // stores the mate's name.
        GameWorld.As(mate, () => GameWorld.Type("guild_order attack"));
        Assert.Equal(mate.gameObject, mob.MonsterAi.GetFollowTarget());
        Assert.Equal("PlayerC", mob.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow));

        // The follow target is cleared while the creature is inactive; after it is re-enabled and
        // ticks for 0.3 seconds, it follows the mate again.
        mob.gameObject.SetActive(false);
        mob.MonsterAi.SetFollowTarget(null);
        mob.gameObject.SetActive(true);
        GameWorld.Tick(0.3f);
        Assert.Equal(mate.gameObject, mob.MonsterAi.GetFollowTarget());

        // A guard order clears both the live follow target and the stored name, leaving an empty
        // string.
        GameWorld.Type("guild_order guard");
        Assert.Null(mob.MonsterAi.GetFollowTarget());
        Assert.Equal("", mob.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow));
    }

    [Fact]
    public void AnAlarmCallsGuildmatesInTheSwarmRadiusButNotThoseInStayOrFollow()
    {
        TamedGuildMob hit = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        TamedGuildMob mate = GameWorld.SpawnTamedWolf(new Vector3(10f, 0f, 0f));
        TamedGuildMob staying = GameWorld.SpawnTamedWolf(new Vector3(15f, 0f, 0f));
        TamedGuildMob following = GameWorld.SpawnTamedWolf(new Vector3(20f, 0f, 0f));
        // Distances from the hit creature are 5, 10, 15 and 65; only the Guard mate at 10 joins,
        // while Stay, Follow and the one 65 away ignore the alarm.
        TamedGuildMob distant = GameWorld.SpawnTamedWolf(new Vector3(70f, 0f, 0f));
        staying.SetStance(GuildMobStance.Stay);
        following.SetStance(GuildMobStance.Follow);
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(-40f, 0f, 0f));

        HitData hitData = new() { m_damage = 1f };
        hitData.SetAttacker(bear);
        hit.Character.Damage(hitData);

        // The hit creature records the attacker's player ID as its alarm and targets the attacker.
        Assert.Equal(bear.GetPlayerID(), hit.AlarmPlayerId);
        Assert.Equal(bear, hit.MonsterAi.GetTargetCreature());
        Assert.Equal(bear, mate.MonsterAi.GetTargetCreature());
        Assert.Equal(bear.GetPlayerID(), mate.AlarmPlayerId);
        Assert.Null(staying.MonsterAi.GetTargetCreature());
        Assert.Null(following.MonsterAi.GetTargetCreature());
        Assert.Null(distant.MonsterAi.GetTargetCreature());
    }

    [Fact]
    public void AnAlarmEndsAfterItsDurationBeyondItsLeashOrWhenThePlayerTurnsGhost()
    {
        TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        mob.SetStance(GuildMobStance.GuardWard);
        Player bear = GameWorld.AddPlayer("Ghost", "Bears", new Vector3(60f, 0f, 0f));

        mob.RaiseAlarm(bear);
        GameWorld.Tick(2.5f);
        Assert.Equal(bear.GetPlayerID(), mob.AlarmPlayerId);
        // The duration is cut to 0.2 seconds and 0.3 seconds of real time pass, so the next tick
        // ends the alarm.
        TameGuildWarsPlugin.ConfigAlarmDurationSeconds.Value = 0.2f;
        System.Threading.Thread.Sleep(300);
        GameWorld.Tick(2.5f);
        Assert.Equal(0L, mob.AlarmPlayerId);

        TameGuildWarsPlugin.ConfigAlarmDurationSeconds.Value = 30f;
        mob.RaiseAlarm(bear);
        // Moving the player to 90, which is 85 from the creature, ends a fresh alarm through the
        // leash.
        bear.transform.position = new Vector3(90f, 0f, 0f);
        GameWorld.Tick(2.5f);
        Assert.Equal(0L, mob.AlarmPlayerId);

        bear.transform.position = new Vector3(60f, 0f, 0f);
        mob.RaiseAlarm(bear);
        // The ghost flag is set on the player's ZDO, and more than two seconds pass before the
        // tick that must end the alarm.
        bear.GetComponent<ZNetView>().GetZDO().Set("TGW_GhostMode", true);
        System.Threading.Thread.Sleep(2100);
        GameWorld.Tick(2.5f);
        Assert.Equal(0L, mob.AlarmPlayerId);
    }

    [Fact]
    public void IdleGuildmatesJoinAFightAndChaseTheRememberedTarget()
    {
        TamedGuildMob fighter = GameWorld.SpawnTamedWolf(new Vector3(0f, 0f, 20f));
        TamedGuildMob idle = GameWorld.SpawnTamedWolf(new Vector3(0f, 0f, -20f));
        Character wild = Wild(new Vector3(0f, 0f, 40f));

        // The fighter is 20 from the wild wolf and targets it within 0.1 seconds; the idle
        // creature is 60 away and has nothing yet.
        GameWorld.Tick(0.1f);
        Assert.Equal(wild, fighter.MonsterAi.GetTargetCreature());
        Assert.Null(idle.MonsterAi.GetTargetCreature());
        GameWorld.Tick(2.5f);
        // After 2.5 seconds the idle creature has joined the fight on the same target.
        Assert.Equal(wild, idle.MonsterAi.GetTargetCreature());

        // With its target cleared and the wolf moved, the idle creature retakes the wolf within a
        // second and patrols to its new position.
        idle.MonsterAi.SetTarget(null);
        wild.transform.position = new Vector3(0f, 0f, 45f);
        GameWorld.Tick(1f);
        Assert.Equal(wild, idle.MonsterAi.GetTargetCreature());
        Assert.Equal(wild.transform.position, PatrolPoint(idle));
    }
}
