/*
 * Checks how a tamed creature's obedience changes over time. It recovers near its tamer and decays
 * away from it, faster near strangers or when the tamer is not in the creature's guild. It reverts
 * to neutral at zero, is lowered by food from another guild, and can pass to a new feeder once it
 * has no obedience. Each test clears the world and sets the decay rate to 2. It measures the
 * change over one 10 s tick, and the assertions depend on that rate.
 */
using System.Linq;
using TameGuildWars;
using UnityEngine;
using Xunit;

namespace Tests;

public class ObedienceTests
{
    public ObedienceTests()
    {
        GameWorld.Clear();
        // A rate of 2 means a full decay step far from the tamer is −2 per update, and multipliers
        // show as multiples of it.
        TameGuildWarsPlugin.ConfigObedienceDecayRate.Value = 2f;
    }

    private static TamedGuildMob WolfAt90(Vector3 position)
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(Vector3.zero);
        // One obedience drop brings a freshly tamed wolf to 90, as the name says. The 5.5 s tick
        // after the move lets the next measurement start from a settled state.
        wolf.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_ObedienceDrop");
        wolf.transform.position = position;
        GameWorld.Tick(5.5f);
        return wolf;
    }

    /// <summary>How much one 10 s obedience update changes the wolf.</summary>
    private static float OneUpdate(TamedGuildMob wolf)
    {
        float before = wolf.Obedience;
        GameWorld.Tick(10f);
        return wolf.Obedience - before;
    }

    /// <summary>
    /// Puts five of the item in the player's inventory and drops one. It returns the newest
    /// ItemDrop in the scene as the dropped stack, and the kept stack comes back through left.
    /// </summary>
    private static ItemDrop Drop(Player player, string itemName, out ItemDrop.ItemData left)
    {
        left = ObjectDB.instance.CreateItem(itemName);
        left.m_stack = 5;
        player.GetInventory().AddItem(left);
        player.DropItem(player.GetInventory(), left, 1);
        return Object.FindObjectsOfType<ItemDrop>().Last();
    }

    [Fact]
    public void ObedienceRecoversNearTheTamerAndDecaysAwayFromIt()
    {
        TamedGuildMob wolf = WolfAt90(new Vector3(10f, 0f, 0f));
        // 10 m from the tamer obedience recovers +1 per update. At 100 m it decays by the rate,
        // −2.
        Assert.Equal(1f, OneUpdate(wolf), 3);

        wolf.transform.position = new Vector3(100f, 0f, 0f);
        Assert.Equal(-2f, OneUpdate(wolf), 3);
    }

    [Fact]
    public void DecayIsMultipliedNearStrangersAndForATamerOutsideTheCreaturesGuild()
    {
        TamedGuildMob wolf = WolfAt90(new Vector3(100f, 0f, 0f));
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(110f, 0f, 0f));
        // A stranger within reach triples the decay to −6, and a guildless player counts as a
        // stranger too.
        Assert.Equal(-6f, OneUpdate(wolf), 3);

        Player loner = GameWorld.AddPlayer("Loner", null, new Vector3(90f, 0f, 0f));
        bear.transform.position = new Vector3(1000f, 0f, 0f);
        Assert.Equal(-6f, OneUpdate(wolf), 3);

        GameWorld.AddPlayer("PlayerC", "Wolves", new Vector3(95f, 0f, 0f));
        // A guildmate nearby brings the decay back to −2 even with the loner still close.
        Assert.Equal(-2f, OneUpdate(wolf), 3);
        loner.transform.position = new Vector3(1000f, 0f, 0f);

        // A tamer with no guild, or in another guild than the wolf's Wolves, multiplies the rate
        // by 5: −10 per update.
        GameWorld.SetGuild(GameWorld.Local, null);
        Assert.Equal(-10f, OneUpdate(wolf), 3);
        GameWorld.SetGuild(GameWorld.Local, "Bears");
        Assert.Equal(-10f, OneUpdate(wolf), 3);
    }

    [Fact]
    public void AtZeroTheCreatureRevertsToNeutralAndSkipDecayStopsEverything()
    {
        TamedGuildMob wolf = WolfAt90(new Vector3(100f, 0f, 0f));
        // SkipDecay stops both recovery near the tamer and decay far from it.
        wolf.SkipDecay = true;
        Assert.Equal(0f, OneUpdate(wolf));
        wolf.transform.position = Vector3.zero;
        Assert.Equal(0f, OneUpdate(wolf));

        wolf.SkipDecay = false;
        wolf.transform.position = new Vector3(100f, 0f, 0f);
        wolf.RaiseAlarm(GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(1000f, 0f, 0f)));
        // Rate 95 takes the wolf from 90 below zero in one update. It is held at 0, reverted to
        // neutral with a logged line, and its alarm is cleared.
        TameGuildWarsPlugin.ConfigObedienceDecayRate.Value = 95f;
        Assert.Contains($"[Info   :TameGuildWars] Mob $enemy_wolf lost obedience to tamer {GameWorld.Local.GetPlayerID()} and reverted to neutral.",
            GameWorld.Printed(() => OneUpdate(wolf)));
        Assert.Equal(0f, wolf.Obedience);
        Assert.Equal(0L, wolf.AlarmPlayerId);
    }

    [Fact]
    public void FoodOfAnotherGuildLowersObedienceWhenTheCreatureEatsIt()
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(new Vector3(3f, 0f, 0f));
        // A second tamed wolf 40 m away; only the near wolf's obedience is checked.
        GameWorld.SpawnTamedWolf(new Vector3(40f, 0f, 0f));
        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(3f, 0f, -1f));

        ItemDrop food = Drop(bear, "RawMeat", out ItemDrop.ItemData left);
        // Only the dropped stack is tagged with the dropper's guild and ID. The 4 left in the
        // inventory stay untagged.
        Assert.Equal("Bears:" + bear.GetPlayerID(), food.m_itemData.m_customData["TGW_Guild"]);
        Assert.False(left.m_customData.ContainsKey("TGW_Guild"));
        Assert.Equal(4, left.m_stack);

        // Food from Bears is eaten within 0.2 s and lowers the wolf from its spawn value to 90.
        GameWorld.Tick(0.2f);
        Assert.Null(GameObject.Find("RawMeat(Clone)"));
        Assert.Equal(90f, wolf.Obedience);

        GameWorld.Local.transform.position = new Vector3(3f, 0f, -1f);
        // The owner's own food is eaten too but leaves obedience where it was.
        Drop(GameWorld.Local, "RawMeat", out _);
        GameWorld.Tick(0.2f);
        Assert.Null(GameObject.Find("RawMeat(Clone)"));
        Assert.Equal(90f, wolf.Obedience);
    }

    [Fact]
    public void ACreatureWithoutObedienceTakesANearbyFeederAsTamerAndKeepsItsGuild()
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(new Vector3(3f, 0f, 0f));
        // Ten drops take a freshly tamed wolf to no obedience, the state in which a feeder can
        // take over.
        for (int i = 0; i < 10; i++)
        {
            wolf.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_ObedienceDrop");
        }

        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", new Vector3(3f, 0f, -1f));
        Drop(bear, "RawMeat", out _);
        // Fed but then 40 m away, the feeder is too far, so PlayerA stays the tamer.
        bear.transform.position = new Vector3(40f, 0f, 0f);
        GameWorld.Tick(0.2f);
        Assert.Equal("PlayerA", wolf.TamerName);

        bear.transform.position = new Vector3(3f, 0f, -1f);
        Drop(bear, "RawMeat", out _);
        // At 25 m the Bears player becomes tamer by name and ID, but the wolf keeps its Wolves
        // guild.
        bear.transform.position = new Vector3(25f, 0f, 0f);
        GameWorld.Tick(0.2f);
        Assert.Equal("PlayerB", wolf.TamerName);
        Assert.Equal(bear.GetPlayerID(), wolf.TamerID);
        Assert.Equal("Wolves", wolf.GuildName);
    }
}
