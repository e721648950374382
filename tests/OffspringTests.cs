/*
 * Checks what the plugin does around creatures that are born, woken, captured or restored. It
 * covers offspring that inherit guild and tamer, young creatures that retry finding a tamer, and
 * eggs that hatch tamed. It also covers the guild icon on creature HUDs, PortablePals capture and
 * release, and the public data and shortcut calls. Breeding is set off by taming a pair beside the
 * local player and dropping meat, then ticking the shared world until the young creature appears
 * or grows up. Creature data travels as a colon-separated string of obedience, guild, tamer name,
 * tamer ID and confusion.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TameGuildWars;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class OffspringTests
{
    public OffspringTests() => GameWorld.Clear();

    /// <summary>
    /// The last character that is a clone of the prefab, taken as the newest one.
    /// </summary>
    private static TamedGuildMob Newest(string prefab) =>
        Character.GetAllCharacters().Last(c => c.name == prefab + "(Clone)").GetComponent<TamedGuildMob>();

    /// <summary>
    /// Two tamed parents 1 m apart and 2 m from the local player at the origin, fed by meat that
    /// player drops.
    /// </summary>
    private static void FeedPair(string prefab)
    {
        foreach (float x in new[] { 0f, 1f })
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, 2f), Quaternion.identity);
            go.GetComponent<Tameable>().Tame();
        }

        ItemDrop.ItemData meat = ObjectDB.instance.CreateItem("RawMeat");
        GameWorld.Local.GetInventory().AddItem(meat);
        GameWorld.Local.DropItem(GameWorld.Local.GetInventory(), meat, 1);
    }

    private static GameObject WakeTamed(string prefab, Vector3 position)
    {
        GameObject source = ZNetScene.instance.GetPrefab(prefab);
        // The clone of an inactive prefab starts inactive, so SetTamed runs before the clone's
        // components wake up. The prefab itself is re-enabled at once.
        source.SetActive(false);
        GameObject go = Object.Instantiate(source, position, Quaternion.identity);
        source.SetActive(true);
        go.GetComponent<Character>().SetTamed(true);
        go.SetActive(true);
        return go;
    }

    [Fact]
    public void AClaimedParentsCubJoinsItsGuildAndKeepsItWhenGrown()
    {
        FeedPair("Wolf");
        GameWorld.Tick(10.5f);
        TamedGuildMob cub = Newest("Wolf_cub");
        Assert.Equal("Wolves", cub.GuildName);
        // A cub of claimed parents starts at 20 obedience with PlayerA as tamer and Wolves as
        // guild.
        Assert.Equal(20f, cub.Obedience);
        Assert.Equal(GameWorld.Local.GetPlayerID(), cub.TamerID);
        Assert.Equal("PlayerA", cub.TamerName);

        // SkipDecay keeps the values fixed while the loop ticks until the cub object is destroyed
        // on growing up.
        cub.SkipDecay = true;
        while (cub != null)
        {
            GameWorld.Tick(0.5f);
        }

        TamedGuildMob adult = Newest("Wolf");
        Assert.Equal(("Wolves", 20f, "PlayerA"), (adult.GuildName, adult.Obedience, adult.TamerName));
        Assert.Equal(GameWorld.Local.GetPlayerID(), adult.TamerID);
        Assert.True(adult.Character.IsTamed());
    }

    [Fact]
    public void AYoungCreatureWithoutATamerLooksAgainUntilAGuildmateIsNear()
    {
        FeedPair("Wolf");
        // With the local player 100 m away, no guildmate is near at birth and the cub has tamer ID
        // 0. Back at the origin it finds PlayerA within 10 s.
        GameWorld.Local.transform.position = new Vector3(100f, 0f, 0f);
        GameWorld.Tick(10.5f);
        TamedGuildMob cub = Newest("Wolf_cub");
        Assert.Equal(0L, cub.TamerID);
        GameWorld.Local.transform.position = Vector3.zero;
        GameWorld.Tick(10f);
        Assert.Equal("PlayerA", cub.TamerName);

        // A creature that wakes already tamed has no tamer after 2.5 s but finds one within the
        // next second.
        TamedGuildMob woken = WakeTamed("Wolf_cub", new Vector3(5f, 0f, 0f)).GetComponent<TamedGuildMob>();
        GameWorld.Tick(2.5f);
        Assert.Equal(0L, woken.TamerID);
        GameWorld.Tick(1f);
        Assert.Equal("PlayerA", woken.TamerName);
    }

    [Fact]
    public void AnEggLaidTamedHatchesATamedChickThatStartsAtTwentyAndFindsATamer()
    {
        FeedPair("Hen");
        GameWorld.Tick(10.5f);
        // The egg from a tamed Hen pair is itself marked tamed, and the loop waits for it to
        // hatch.
        EggGrow egg = Object.FindObjectsOfType<EggGrow>().Single();
        Assert.True(egg.m_tamed);
        while (egg != null)
        {
            GameWorld.Tick(0.5f);
        }

        TamedGuildMob chick = Newest("Chicken");
        Assert.True(chick.Character.IsTamed());
        Assert.Equal(20f, chick.Obedience);
        Assert.Equal("PlayerA", chick.TamerName);
        Assert.Equal("Wolves", chick.GuildName);
    }

    [Fact]
    public void AGuildCreaturesHudGetsItsGuildIconOnceAndUpdatedAfter()
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(new Vector3(3f, 0f, 0f));
        GameWorld.Tick(0.1f);
        // The icon is added once per HUD, sized 32×32 at −85 on x with the configured y offset,
        // and has both a shadow and an outline.
        GuildIconUiRefs refs = Object.FindObjectsOfType<GuildIconUiRefs>().Single();
        Assert.Equal("TGW_GuildIcon", refs.RectTransform.name);
        Assert.Same(Guilds.API.GetGuildIcon(Guilds.API.GetGuild("Wolves")), refs.Image.sprite);
        Assert.Equal(new Vector2(32f, 32f), refs.RectTransform.sizeDelta);
        Assert.Equal(new Vector2(-85f, 0f), refs.RectTransform.anchoredPosition);
        Assert.NotNull(refs.RectTransform.GetComponent<Shadow>());
        Assert.NotNull(refs.RectTransform.GetComponent<Outline>());

        TameGuildWarsPlugin.ConfigGuildIconOffsetY.Value = 12f;
        GameWorld.Tick(0.1f);
        // A changed offset moves the existing icon rather than adding another.
        Assert.Same(refs, Object.FindObjectsOfType<GuildIconUiRefs>().Single());
        Assert.Equal(new Vector2(-85f, 12f), refs.RectTransform.anchoredPosition);
        TameGuildWarsPlugin.ConfigGuildIconOffsetY.Value = 0f;

        GameWorld.Clear();
        // With icons off while the wolf is spawned and ticked, no icon exists. The setting is
        // turned back on with no tick in between, so the check still sees none.
        TameGuildWarsPlugin.ConfigShowGuildIcon.Value = TameGuildWarsPlugin.Toggle.Off;
        GameWorld.SpawnTamedWolf(new Vector3(3f, 0f, 0f));
        GameWorld.Tick(0.1f);
        TameGuildWarsPlugin.ConfigShowGuildIcon.Value = TameGuildWarsPlugin.Toggle.On;
        Assert.Empty(Object.FindObjectsOfType<GuildIconUiRefs>());

        GameWorld.Type("spawn Skeleton_Friendly");
        GameWorld.Tick(0.1f);
        Assert.Single(Object.FindObjectsOfType<GuildIconUiRefs>());
        // Restoring data that names another guild keeps a single icon, with no duplicate.
        Character.GetAllCharacters().Last().GetComponent<TamedGuildMob>().RestoreMobdata("100:Nomads:PlayerA:1:0");
        GameWorld.Tick(0.1f);
        Assert.Single(Object.FindObjectsOfType<GuildIconUiRefs>());
    }

    [Fact]
    public void PortablePalsCarriesTheGuildDataInThePalStoneAndRefusesOtherGuilds()
    {
        // The plugin's Harmony ID is checked among the owners of patches on
        // PortablePals.API.CanCapture.
        Assert.Contains("IxteTro.TameGuildWars", Harmony.GetPatchInfo(AccessTools.Method(typeof(PortablePals.API), "CanCapture")).Owners);
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(new Vector3(3f, 0f, 0f));
        wolf.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_ObedienceDrop");
        wolf.Confusion = 30f;

        Player bear = GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero);
        Dictionary<string, string> refused = null;
        // A player of another guild is refused with a center message and gets no stone data.
        Assert.Contains("[Center] Cannot capture another guilds creatures.", GameWorld.As(bear, () => refused = PortablePals.API.Capture(wolf.Character, bear)));
        Assert.Null(refused);

        Dictionary<string, string> stone = PortablePals.API.Capture(wolf.Character, GameWorld.Local);
        // The stone stores obedience 90, guild, tamer name, tamer ID and confusion 30, and
        // releasing 50 m away restores every value.
        Assert.Equal($"90:Wolves:PlayerA:{GameWorld.Local.GetPlayerID()}:30", stone["TGW_TamedGuildMob"]);
        TamedGuildMob released = PortablePals.API.Release(stone, new Vector3(50f, 0f, 0f)).GetComponent<TamedGuildMob>();
        Assert.Equal(("Wolves", 90f, "PlayerA", 30f), (released.GuildName, released.Obedience, released.TamerName, released.Confusion));
        Assert.Equal(GameWorld.Local.GetPlayerID(), released.TamerID);
    }

    [Fact]
    public void ThePublicCallsRestoreGuildDataAndReadKeyboardShortcuts()
    {
        TamedGuildMob wolf = GameWorld.SpawnTamedWolf(Vector3.zero);
        // A full five-part string sets all five values.
        Assert.True(GuildUtils.API_SetTamedGuildMobData("55:Bears:PlayerB:77:12", wolf.Character));
        Assert.Equal(("Bears", 55f, "PlayerB", 77L, 12f), (wolf.GuildName, wolf.Obedience, wolf.TamerName, wolf.TamerID, wolf.Confusion));
        Assert.False(GuildUtils.API_CanCaptureCreature(GameWorld.Local, wolf.Character));
        Assert.True(GuildUtils.API_CanCaptureCreature(GameWorld.AddPlayer("PlayerB", "Bears", Vector3.zero), wolf.Character));
        // A string with only obedience and guild, where "x" does not parse, sets obedience 0 and
        // the guild Owls, and leaves the tamer fields as they were.
        GuildUtils.API_SetTamedGuildMobData("x:Owls", wolf.Character);
        Assert.Equal(("Owls", 0f, "PlayerB", 77L), (wolf.GuildName, wolf.Obedience, wolf.TamerName, wolf.TamerID));
        GameWorld.Type("spawn Wolf");
        // A wolf that was only spawned, not tamed, takes no data and returns false.
        Assert.False(GuildUtils.API_SetTamedGuildMobData("55:Bears", Character.GetAllCharacters().Last()));

        KeyboardShortcut shortcut = new(KeyCode.G, KeyCode.LeftAlt);
        // A shortcut is down only while every key is held, and only in the tick the last one was
        // pressed. After one tick it counts as held, no longer down. KeyCode.None is never held.
        Input.Hold(KeyCode.G);
        Assert.False(shortcut.IsKeyDown());
        Input.Hold(KeyCode.LeftAlt);
        Assert.True(shortcut.IsKeyDown());
        GameWorld.Tick(0.05f);
        Assert.False(shortcut.IsKeyDown());
        Assert.True(shortcut.IsKeyHeld());
        Assert.False(new KeyboardShortcut(KeyCode.None).IsKeyHeld());
    }
}
