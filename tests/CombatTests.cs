/*
 * Checks, against the shared in-process world, how the plugin decides who counts as an enemy,
 * which hits it drops or lets through, and what follows from a hit. Each test starts from
 * GameWorld.Clear, so the local PlayerA is in Wolves and Wolves is allied with Ravens. It spawns
 * wolves that PlayerA tames, plus other players and untamed wolves, then asserts on
 * BaseAI.IsEnemy, MonsterAI targets, health, alarms and printed lines. Config values that a test
 * changes are put back by the next test's Clear or at the end of the test.
 */
using System.Linq;
using TameGuildWars;
using UnityEngine;
using Xunit;

namespace Tests;

public class CombatTests
{
    public CombatTests() => GameWorld.Clear();

    /// <summary>
    /// Instantiates a Wolf prefab without taming it, so it belongs to no guild and has no tamer.
    /// </summary>
    private static Character Wild(Vector3 position) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), position, Quaternion.identity).GetComponent<Character>();

    /// <summary>
    /// A wolf tamed beside a Bears player far from the origin, used as a creature of another guild.
    /// </summary>
    private static TamedGuildMob BearsWolf() => GameWorld.WolfTamedBy(GameWorld.AddPlayer("Tamer", "Bears", new Vector3(500f, 0f, 0f)));

    [Fact]
    public void GuildsAlliesAndNeutralsDecideWhoIsAnEnemy()
    {
        // The wolf tamed by PlayerA in Wolves; Bears are strangers and Ravens are allies from the
        // default allies file.
        Character wolf = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f)).Character;
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero);
        Player raven = GameWorld.AddPlayer("PlayerR", "Ravens", Vector3.zero);
        Player loner = GameWorld.AddPlayer("Loner", null, Vector3.zero);
        Character wild = Wild(new Vector3(100f, 0f, 0f));

        Assert.True(BaseAI.IsEnemy(wolf, bear));
        Assert.False(BaseAI.IsEnemy(wolf, GameWorld.Local));
        Assert.False(BaseAI.IsEnemy(wolf, raven));
        Assert.False(BaseAI.IsEnemy(BearsWolf().Character, bear));
        // A guildless player counts as an enemy in both directions while hostility to neutrals is
        // on.
        Assert.True(BaseAI.IsEnemy(wolf, loner));
        Assert.True(BaseAI.IsEnemy(loner, wolf));
        Assert.True(BaseAI.IsEnemy(wild, GameWorld.Local));
        Assert.False(BaseAI.IsEnemy(wild, Wild(new Vector3(100f, 0f, 5f))));

        // Replaces the default wolves_ravens key, so Ravens become enemies, while the loner and
        // Bears are no longer enemies under these keys.
        GameWorld.SetAllies("tgw_ally_wolves_loner", "tgw_ally_bears_wolves", "tgw_ally_wolves_playerb");
        Assert.False(BaseAI.IsEnemy(wolf, loner));
        Assert.False(BaseAI.IsEnemy(wolf, bear));
        Assert.True(BaseAI.IsEnemy(wolf, raven));
        GameWorld.SetAllies();
        // With hostility to neutrals off, the loner is no enemy either way, even with no ally key.
        TameGuildWarsPlugin.ConfigHostileToNeutrals.Value = TameGuildWarsPlugin.Toggle.Off;
        Assert.False(BaseAI.IsEnemy(wolf, loner));
        Assert.False(BaseAI.IsEnemy(loner, wolf));

        // An item with m_tamedOnly makes the local player treat its own guild's wolf as an enemy,
        // but not the Bears wolf.
        GameWorld.Local.EquipItem(new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_tamedOnly = true } });
        Assert.True(BaseAI.IsEnemy(GameWorld.Local, wolf));
        Assert.False(BaseAI.IsEnemy(GameWorld.Local, BearsWolf().Character));
    }

    [Fact]
    public void ConfusionStanceAndFollowingNarrowOrWidenWhoIsAnEnemy()
    {
        TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(200f, 0f, 0f));
        // Confusion 60 turns the wolf against its own guild, but never against itself.
        mob.Confusion = 60f;
        Assert.True(mob.MonsterAi.IsEnemy(GameWorld.Local));
        Assert.False(BaseAI.IsEnemy(mob.Character, mob.Character));
        mob.Confusion = 0f;

        // Stay stops the wolf from choosing a stranger as its enemy, but the stranger still sees
        // the wolf as one.
        mob.SetStance(GuildMobStance.Stay);
        Assert.False(mob.MonsterAi.IsEnemy(bear));
        Assert.True(BaseAI.IsEnemy(bear, mob.Character));

        // While following, an untamed wolf becomes an enemy only once it targets the tamer or the
        // follower itself. An explicit SetTarget overrides the follow filter.
        GameWorld.Type("guild_order follow");
        Assert.False(mob.MonsterAi.IsEnemy(bear));
        Character wild = Wild(new Vector3(200f, 0f, 0f));
        Assert.False(mob.MonsterAi.IsEnemy(wild));
        wild.GetComponent<MonsterAI>().SetTarget(GameWorld.Local);
        Assert.True(mob.MonsterAi.IsEnemy(wild));
        wild.GetComponent<MonsterAI>().SetTarget(mob.Character);
        Assert.True(mob.MonsterAi.IsEnemy(wild));
        mob.MonsterAi.SetTarget(bear);
        Assert.True(mob.MonsterAi.IsEnemy(bear));
    }

    [Fact]
    public void GhostsAreNoEnemiesSyncTheirFlagAndAreDroppedAsTargets()
    {
        TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        Player spirit = GameWorld.AddPlayer("Spirit", "Bears", new Vector3(40f, 0f, 0f));
        mob.MonsterAi.SetTarget(spirit);
        // Setting the synced TGW_GhostMode flag on another player's ZDO is enough to stop it
        // counting as an enemy. One 0.1 s tick then clears it as a target.
        spirit.GetComponent<ZNetView>().GetZDO().Set("TGW_GhostMode", true);
        Assert.False(BaseAI.IsEnemy(mob.Character, spirit));
        GameWorld.Tick(0.1f);
        Assert.Null(mob.MonsterAi.GetTargetCreature());

        ZDO local = GameWorld.Local.GetComponent<ZNetView>().GetZDO();
        // The local player's m_ghostMode is copied into its own ZDO flag, both on and off, within
        // 6 s of ticking.
        GameWorld.Local.m_ghostMode = true;
        GameWorld.Tick(6f);
        Assert.True(local.GetBool("TGW_GhostMode"));
        GameWorld.Local.m_ghostMode = false;
        GameWorld.Tick(6f);
        Assert.False(local.GetBool("TGW_GhostMode"));
    }

    [Fact]
    public void HitsBetweenFriendsAreDroppedAndConfusedCreaturesCanBeHit()
    {
        TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        // A hit from a friendly player has its m_damage set to 0, so the wolf keeps its 80 health.
        HitData hit = GameWorld.Hit(mob.Character, GameWorld.Local, 10f);
        Assert.Equal(0f, hit.m_damage);
        Assert.Equal(80f, mob.Character.GetHealth());

        // Confusion 60 lets the owner hit the wolf for 80 → 70 without untaming it.
        mob.Confusion = 60f;
        GameWorld.Hit(mob.Character, GameWorld.Local, 10f);
        Assert.Equal(70f, mob.Character.GetHealth());
        Assert.True(mob.Character.IsTamed());

        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(40f, 0f, 0f));
        mob.Confusion = 0f;
        // A stranger's hit lands (70 → 60) and records that player as the wolf's alarm.
        GameWorld.Hit(mob.Character, bear, 10f);
        Assert.Equal(60f, mob.Character.GetHealth());
        Assert.Equal(bear.GetPlayerID(), mob.AlarmPlayerId);

        // Guard at −5 m and a Bears wolf at 5 m: when the owner hits a wild wolf, the guard
        // targets it. When the owner hits the Bears player, only the guard is alarmed and the
        // Bears wolf's alarm stays 0.
        TamedGuildMob guard = GameWorld.SpawnTamedWolf(new Vector3(-5f, 0f, 0f));
        TamedGuildMob bears = BearsWolf();
        bears.transform.position = new Vector3(0f, 0f, 5f);
        Character wild = Wild(new Vector3(0f, 0f, -40f));
        GameWorld.Hit(GameWorld.Local, wild, 1f);
        Assert.Equal(wild, guard.MonsterAi.GetTargetCreature());
        GameWorld.Hit(GameWorld.Local, bear, 1f);
        Assert.Equal(bear.GetPlayerID(), guard.AlarmPlayerId);
        Assert.Equal(0L, bears.AlarmPlayerId);
    }

    [Fact]
    public void HittingAnAllyBreaksTheAllianceUnlessItIsNew()
    {
        TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
        Player raven = GameWorld.AddPlayer("PlayerR", "Ravens", Vector3.zero);
        // Runs as the Ravens player, so the center message is the one that player sees and the
        // shout names it.
        var printed = GameWorld.As(raven, () => GameWorld.Hit(mob.Character, raven, 10f));
        Assert.Contains("[Center] You have broken your guild's alliance with Wolves!", printed);
        Assert.Contains("[Shout] PlayerR: Guild Ravens has broken their alliance with Wolves!", printed);
        Assert.False(GuildUtils.IsAlly("Wolves", "Ravens"));
        // The breaking hit still deals its damage: 80 → 70.
        Assert.Equal(70f, mob.Character.GetHealth());

        Player loner = GameWorld.AddPlayer("Loner", null, Vector3.zero);
        GameWorld.SetAllies("tgw_ally_wolves_loner");
        // A player-level alliance breaks the same way. The synced allies value ends up empty
        // because the loner key was its only entry.
        printed = GameWorld.As(loner, () => GameWorld.Hit(mob.Character, loner, 10f));
        Assert.Contains("[Center] You have broken your alliance with Wolves!", printed);
        Assert.Contains("[Shout] Loner: Player Loner has broken their alliance with Wolves!", printed);
        Assert.Equal("", TameGuildWarsPlugin.SyncedAllies.Value);

        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero);
        // An alliance made just now survives the hit, while the damage still lands (70 → 60).
        GuildUtils.SetAlly("Bears", "Wolves", true);
        GameWorld.Hit(mob.Character, bear, 10f);
        Assert.Equal(60f, mob.Character.GetHealth());
        Assert.True(GuildUtils.IsAlly("Bears", "Wolves"));
    }

    [Fact]
    public void ConfusionBombsAddTheirTiersRollLessHealthBasedResistance()
    {
        // Equal minimum and maximum for each bomb tier take the randomness out of the roll. A huge
        // duration keeps confusion from decaying within the 0.05 s tick.
        TameGuildWarsPlugin.ConfigConfusionDurationSeconds.Value = 1e6f;
        TameGuildWarsPlugin.ConfigConfusionResistanceMinHealth.Value = 0f;
        TameGuildWarsPlugin.ConfigConfusionResistanceMaxHealth.Value = 160f;
        TameGuildWarsPlugin.ConfigConfusionResistanceMaxValue.Value = 0.5f;
        TameGuildWarsPlugin.ConfigConfusionBomb2Min.Value = TameGuildWarsPlugin.ConfigConfusionBomb2Max.Value = 40f;
        TameGuildWarsPlugin.ConfigConfusionBomb3Min.Value = TameGuildWarsPlugin.ConfigConfusionBomb3Max.Value = 80f;
        TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(30f, 0f, 0f));
        // A second tamed wolf 10 m from the first; each assertion reads only the first wolf's
        // confusion.
        GameWorld.SpawnTamedWolf(new Vector3(40f, 0f, 0f));
        // Resets confusion, drops an Aoe object named after the bomb 1 m from the wolf, ticks once
        // and returns the confusion it left.
        float Bomb(string name)
        {
            mob.Confusion = 0f;
            new GameObject(name, typeof(Aoe)).transform.position = new Vector3(31f, 0f, 0f);
            GameWorld.Tick(0.05f);
            return mob.Confusion;
        }

        // At full health, a fixed tier-2 roll of 40 is reduced by health-based resistance to 30.
        // The tier-3 name gives 60.
        Assert.Equal(30f, Bomb("tgw_confusionbomb2_aoe"), 2);
        Assert.Equal(60f, Bomb("tgw_confusionbomb1_tgw_confusionbomb3"), 2);
        // An Aoe whose name matches no confusion bomb tier has no effect.
        Assert.Equal(0f, Bomb("bomb_aoe"));
        mob.Character.SetHealth(40f);
        // At 40 health the resistance is smaller, so the same roll leaves 31.5 instead of 30.
        Assert.Equal(31.5f, Bomb("tgw_confusionbomb2_aoe"), 2);
        // Bosses are immune until boss confusion is allowed.
        mob.Character.m_boss = true;
        Assert.Equal(0f, Bomb("tgw_confusionbomb2_aoe"));
        TameGuildWarsPlugin.ConfigAllowBossConfusion.Value = TameGuildWarsPlugin.Toggle.On;
        Assert.Equal(31.5f, Bomb("tgw_confusionbomb2_aoe"), 2);

        mob.Confusion = 20f;
        // Below the confused level the hover text shows Dazed. At 60 the whole line is wrapped in
        // magenta and reads Confused.
        Assert.Equal("<color=#00BFFF>Wolves</color> Wolf (Dazed 20%)", mob.GetComponent<Tameable>().GetHoverText().Split('\n')[0]);
        mob.Confusion = 60f;
        Assert.Equal("<color=#ff00ff><color=#00BFFF>Wolves</color> Wolf (Confused 60%)</color>", mob.GetComponent<Tameable>().GetHoverText().Split('\n')[0]);

        mob.Confusion = 100f;
        // With the huge duration, 25.5 s barely moves confusion from 100. With a 20 s duration,
        // the same span brings it to 0.
        GameWorld.Tick(25.5f);
        Assert.True(mob.Confusion > 99f);
        TameGuildWarsPlugin.ConfigConfusionDurationSeconds.Value = 20f;
        GameWorld.Tick(25.5f);
        Assert.Equal(0f, mob.Confusion);
        TameGuildWarsPlugin.ConfigConfusionDurationSeconds.Value = 120f;
    }

    [Fact]
    public void KillingAHighLevelGuildCreaturePostsOneGuildWarLineFromTheLowestGuildmate()
    {
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(40f, 0f, 0f));
        // Spawns a wolf at the given level and confuses it so any attacker's hit lands. The killer
        // then hits it for 1000, and only the [Guild] chat lines printed are kept.
        string[] Kill(Character killer, int level)
        {
            TamedGuildMob mob = GameWorld.SpawnTamedWolf(new Vector3(5f, 0f, 0f));
            mob.Character.SetLevel(level);
            mob.Confusion = 60f;
            return GameWorld.Printed(() => GameWorld.Hit(mob.Character, killer, 1000f)).Where(l => l.StartsWith("[Guild]")).ToArray();
        }

        // Level 3 is reported as 2 Star and posted once, by PlayerA as the Wolves guild's lowest
        // ID. A guildless killer is described as a lone warrior.
        string line = Assert.Single(Kill(bear, 3));
        Assert.StartsWith("[Guild] <Wolves> PlayerA: <color=red>GUILD WAR:</color> ", line);
        Assert.Contains("<Bears> PlayerB", line);
        Assert.Contains("2 Star", line);
        Assert.Contains("a lone warrior", Assert.Single(Kill(GameWorld.AddPlayer("Loner", null, Vector3.zero), 3)));

        // No line is posted for a level 2 creature, for a kill by a guildmate, or while death
        // notifications are off.
        Assert.Empty(Kill(bear, 2));
        Assert.Empty(Kill(GameWorld.AddPlayer("PlayerC", "Wolves", Vector3.zero), 3));
        TameGuildWarsPlugin.ConfigDeathNotifications.Value = TameGuildWarsPlugin.Toggle.Off;
        Assert.Empty(Kill(bear, 3));
        TameGuildWarsPlugin.ConfigDeathNotifications.Value = TameGuildWarsPlugin.Toggle.On;
        // Elder joins Wolves with ID 1, which is lower than PlayerA's. The line is then left to
        // Elder, so the local side prints nothing.
        Player elder = GameWorld.AddPlayer("Elder", null, Vector3.zero);
        elder.m_playerID = 1L;
        GameWorld.SetGuild(elder, "Wolves");
        Assert.Empty(Kill(bear, 3));
    }
}
