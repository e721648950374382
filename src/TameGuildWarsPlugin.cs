/*
 * Sets up the plugin and runs its alliance handshake between guilds over routed RPCs. On load it
 * binds server-synced config entries, defines the crafted bombs and horn through ItemManager,
 * applies Harmony patches and starts file watchers that reload the config and push the allies file
 * into a synced value. An ally request reaches the server as TGW_RequestAlly, which checks the
 * sender's guild and broadcasts TGW_NotifyAllyRequest. The matching client shows an IMGUI popup
 * whose answer returns as TGW_RespondAllyRequest, and the server then updates both sides and
 * broadcasts TGW_NotifyAllyResponse. The popup state lives in static fields. The RPC handlers have
 * to be registered on each new ZRoutedRpc before any of these calls can be handled.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using ItemManager;
using System.Reflection;
using System.Linq;
using TameGuildWars.Compatibility;

namespace TameGuildWars;

[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency("org.bepinex.plugins.guilds", BepInDependency.DependencyFlags.HardDependency)]
public class TameGuildWarsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Requester guild of the one request the popup shows. A newer request arriving through
    /// ShowAllyRequestPopup overwrites it, so only the latest prompt is kept.
    /// </summary>
    private static string _pendingAllyRequesterGuild = string.Empty;
    /// <summary>
    /// Guild or player name the request was addressed to. It is sent back unchanged in the response
    /// so the server can find the matching pending request.
    /// </summary>
    private static string _pendingAllyRequestedTarget = string.Empty;
    /// <summary>
    /// Set by ShowAllyRequestPopup only when both names are non-empty. Cleared by
    /// RespondToPendingAllyRequest after a response is sent or when the names are empty.
    /// </summary>
    private static bool _showAllyRequestPopup;
    /// <summary>
    /// Created lazily by EnsureAllyPopupStyles from GUI.skin, which Unity only allows to be read
    /// during OnGUI, so it cannot be built in Awake.
    /// </summary>
    private static GUIStyle? _allyPopupTitleStyle;
    private static GUIStyle? _allyPopupLabelStyle;

    /// <summary>
    /// Unity calls this for every GUI event. It draws nothing unless a complete request is pending
    /// and a local player exists, so a request that arrives before spawn stays hidden until then.
    /// </summary>
    private void OnGUI()
    {
        if (!_showAllyRequestPopup || string.IsNullOrEmpty(_pendingAllyRequesterGuild) ||
            string.IsNullOrEmpty(_pendingAllyRequestedTarget))
        {
            return;
        }

        if (Player.m_localPlayer == null)
        {
            return;
        }

        EnsureAllyPopupStyles();
        // Centres a 520x200 window on every call. For example, on a 1920x1080 screen the corner is
        // at ((1920-520)*0.5, (1080-200)*0.5) = (700, 440).
        Rect popupRect = new((Screen.width - 520f) * 0.5f, (Screen.height - 200f) * 0.5f, 520f, 200f);
        // A modal window blocks clicks on other IMGUI windows until the player presses Accept or
        // Deny.
        GUI.ModalWindow(938412, popupRect, DrawAllyRequestPopupWindow, "Guild Ally Request");
    }

    /// <summary>
    /// Builds each style once and keeps it in its static field. Both copy the current label skin
    /// and centre and wrap the text, and the title is larger and bold.
    /// </summary>
    private static void EnsureAllyPopupStyles()
    {
        if (_allyPopupTitleStyle == null)
        {
            _allyPopupTitleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
        }

        if (_allyPopupLabelStyle == null)
        {
            _allyPopupLabelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                wordWrap = true
            };
        }
    }

    /// <summary>
    /// Window callback for GUI.ModalWindow. The windowId argument is not used, because the text
    /// comes straight from the static pending fields.
    /// </summary>
    private static void DrawAllyRequestPopupWindow(int windowId)
    {
        GUILayout.BeginVertical();
        GUILayout.Space(12f);
        GUILayout.Label(
            $"Guild '{_pendingAllyRequesterGuild}' is requesting an alliance with '{_pendingAllyRequestedTarget}'.",
            _allyPopupTitleStyle, GUILayout.Height(54f));
        GUILayout.Space(10f);
        GUILayout.Label("Accepting will make both sides allied. Denying will reject the request.",
            _allyPopupLabelStyle, GUILayout.Height(36f));
        GUILayout.Space(14f);

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // Greys out both buttons while there is no routed RPC instance, so a click cannot try to
        // send to a server that does not exist yet.
        GUI.enabled = ZRoutedRpc.instance != null;
        if (GUILayout.Button("Accept", GUILayout.Width(170f), GUILayout.Height(40f)))
        {
            RespondToPendingAllyRequest(true);
        }

        GUILayout.Space(16f);
        if (GUILayout.Button("Deny", GUILayout.Width(170f), GUILayout.Height(40f)))
        {
            RespondToPendingAllyRequest(false);
        }

        // GUI.enabled is global IMGUI state, so it is set back before the rest of the layout and
        // any later GUI code is drawn.
        GUI.enabled = true;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);
        GUILayout.EndVertical();

        // Called last so that the buttons drawn above get their mouse events before the drag
        // handler takes any.
        GUI.DragWindow();
    }

    /// <summary>
    /// Sends the player's choice to the server and then clears the popup. The server decides the
    /// result, and this client only learns it through TGW_NotifyAllyResponse.
    /// </summary>
    private static void RespondToPendingAllyRequest(bool accept)
    {
        // A half-filled request cannot be answered, so the popup is just hidden.
        if (string.IsNullOrEmpty(_pendingAllyRequesterGuild) || string.IsNullOrEmpty(_pendingAllyRequestedTarget))
        {
            _showAllyRequestPopup = false;
            return;
        }

        // The pending request is kept here, so the popup stays open and the player can press the
        // button again once the network is up.
        if (ZRoutedRpc.instance == null)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Unable to respond right now (network not ready).");
            return;
        }

        // Copies the names into locals before the static fields are cleared below, so the log line
        // and the RPC carry the values the player saw.
        string requesterGuild = _pendingAllyRequesterGuild;
        string requestedTarget = _pendingAllyRequestedTarget;
        TameGuildWarsLogger.LogInfo($"Popup ally response: action='{(accept ? "accept" : "deny")}', requester='{requesterGuild}', target='{requestedTarget}'.");
        // The argument order (requester, target, bool) must match the <string, string, bool>
        // registration of TGW_RespondAllyRequest in TryRegisterAllyRpc.
        ZRoutedRpc.instance.InvokeRoutedRPC(
            ZRoutedRpc.instance.GetServerPeerID(),
            "TGW_RespondAllyRequest",
            requesterGuild,
            requestedTarget,
            accept);

        _showAllyRequestPopup = false;
        _pendingAllyRequesterGuild = string.Empty;
        _pendingAllyRequestedTarget = string.Empty;
    }

    /// <summary>
    /// Stores a request for the popup, turning null names into empty strings. The popup is only
    /// shown when both names are non-empty, so a call with a missing name hides any prompt already
    /// showing.
    /// </summary>
    private static void ShowAllyRequestPopup(string requesterGuild, string requestedTarget)
    {
        _pendingAllyRequesterGuild = requesterGuild ?? string.Empty;
        _pendingAllyRequestedTarget = requestedTarget ?? string.Empty;
        _showAllyRequestPopup = !string.IsNullOrEmpty(_pendingAllyRequesterGuild) &&
                                !string.IsNullOrEmpty(_pendingAllyRequestedTarget);
    }

    /// <summary>
    /// Whether the current ZRoutedRpc has the handlers. ZNetAwakePatch resets it to false for each
    /// new session.
    /// </summary>
    private bool _allyRpcRegistered;
    /// <summary>
    /// Stops SetupWatcher from starting a second repeating registration poll.
    /// </summary>
    private bool _allyRpcRegistrationStarted;

    // Held here: a watcher that nothing references is collected and stops raising events.
    private FileSystemWatcher? _configWatcher;
    private FileSystemWatcher? _alliesWatcher;

    /// <summary>
    /// Set in Awake. The static Harmony postfix reaches the plugin's instance state through it.
    /// </summary>
    internal static TameGuildWarsPlugin? Instance;

    private readonly Harmony _harmony = new(ModGUID);
    internal const string ModName = "TameGuildWars";
    internal const string ModVersion = "1.0.0";
    internal const string Author = "IxteTro";
    private const string ModGUID = Author + "." + ModName;
    /// <summary>
    /// Built from the same parts as ModGUID, so it names the file that BepInEx creates for this
    /// plugin's Config.
    /// </summary>
    private static string ConfigFileName = Author + "." + ModName + ".cfg";
    private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
    internal static string? ConnectionError = "";

    public static readonly ManualLogSource TameGuildWarsLogger =
        BepInEx.Logging.Logger.CreateLogSource(ModName);

    /// <summary>
    /// ServerSync object that every config() entry and SyncedAllies are attached to. Its minimum
    /// required version is tied to the current ModVersion.
    /// </summary>
    private static readonly ConfigSync ConfigSync = new(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

    public static ConfigEntry<float> ConfigObedienceDecayRate = null!;
    public static ConfigEntry<float> ConfigNonGuildMemberDecayMultiplier = null!;
    public static ConfigEntry<float> ConfigNoGuildDecayMultiplier = null!;
    public static ConfigEntry<Toggle> ConfigHostileToNeutrals = null!;


    public static ConfigEntry<float> ConfigConfusionDurationSeconds = null!;
    public static ConfigEntry<float> ConfigCommandHornRadius = null!;
    public static ConfigEntry<string> ConfigCommandHornSound = null!;
    public static ConfigEntry<float> ConfigConfusionResistanceMinHealth = null!;
    public static ConfigEntry<float> ConfigConfusionResistanceMaxHealth = null!;
    public static ConfigEntry<float> ConfigConfusionResistanceMaxValue = null!;
    public static ConfigEntry<float> ConfigConfusionResistanceLowHealthMultiplier = null!;
    public static ConfigEntry<float> ConfigConfusionBomb1Min = null!;
    public static ConfigEntry<float> ConfigConfusionBomb1Max = null!;
    public static ConfigEntry<float> ConfigConfusionBomb2Min = null!;
    public static ConfigEntry<float> ConfigConfusionBomb2Max = null!;
    public static ConfigEntry<float> ConfigConfusionBomb3Min = null!;
    public static ConfigEntry<float> ConfigConfusionBomb3Max = null!;
    public static ConfigEntry<Toggle> ConfigAllowBossConfusion = null!;

    public static ConfigEntry<Toggle> ConfigDeathNotifications = null!;
    public static ConfigEntry<Toggle> ConfigShowGuildIcon = null!;
    public static ConfigEntry<float> ConfigGuildIconOffsetX = null!;
    public static ConfigEntry<float> ConfigGuildIconOffsetY = null!;
    public static ConfigEntry<float> ConfigAlarmDurationSeconds = null!;
    public static ConfigEntry<float> ConfigAlarmLeashDistance = null!;
    public static ConfigEntry<float> ConfigAllyAddCooldownSeconds = null!;
    public static ConfigEntry<float> ConfigGuardLeashDistance = null!;
    public static ConfigEntry<float> ConfigSwarmRadius = null!;
    public static ConfigEntry<float> ConfigSwarmCheckInterval = null!;
    public static ConfigEntry<Toggle> ConfigMobActionLogging = null!;

    /// <summary>
    /// Holds the whole text of TameGuildWarsAllies.txt as ReadAlliesValues last read it, and is
    /// shared through ConfigSync. Its empty default is what clients hold before the first sync.
    /// </summary>
    public static readonly CustomSyncedValue<string> SyncedAllies = new(ConfigSync,
        "TameGuildWarsAllies", "");

    private static ConfigEntry<Toggle> _serverConfigLocked = null!;

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class ZNetAwakePatch
    {
        /// <summary>
        /// Runs after ZNet.Awake. If ZRoutedRpc.instance is still null at that moment,
        /// TryRegisterAllyRpc returns without registering anything.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Each session's ZNet brings a new ZRoutedRpc, which needs the calls registered again.
            if (Instance != null)
            {
                Instance._allyRpcRegistered = false;
            }

            Instance?.TryRegisterAllyRpc();
        }
    }

    /// <summary>
    /// The order is: bind the config, define the items, patch, then start the watchers. The entries
    /// are bound before PatchAll, so the patched code runs after every Config field has been
    /// assigned.
    /// </summary>
    public void Awake()
    {
        Instance = this;

        // Every entry except Mob Action Logging uses config()'s default of synchronizedSetting =
        // true. That means a server's values are sent to connecting clients.
        ConfigObedienceDecayRate = config("1 - General", "Obedience Decay Rate", 0.1f,
            "Base Obedience Loss per update tick");
        ConfigNonGuildMemberDecayMultiplier = config("1 - General", "Non-Guild Member Decay Multiplier", 3f,
            "Multiplier applied to obedience decay when near non-guild members");
        ConfigNoGuildDecayMultiplier = config("1 - General", "No Guild Decay Multiplier", 5f,
            "Multiplier applied to obedience decay when the owner has no guild");
        ConfigConfusionDurationSeconds = config("1 - General", "Confusion Duration", 120f,
            "Duration in seconds for maximum (100) confusion to wear off.");
        ConfigCommandHornRadius = config("1 - General", "Command Horn Radius", 30f,
            "Radius in meters for tamed guild mobs affected by the command horn.");
        ConfigCommandHornSound = config("1 - General", "Command Horn Sound", "sfx_viking-horn",
            "Sound effect played when using the command horn.");
        ConfigDeathNotifications = config("1 - General", "Death Notifications", Toggle.On,
            "If On, global notifications will be sent when high-value guild mobs (2+ stars) are killed by a player from another guild.");
        ConfigShowGuildIcon = config("1 - General", "Show Guild Icon", Toggle.On,
            "If On, shows the guild's icon image next to the mob's name plate.");
        ConfigGuildIconOffsetX = config("1 - General", "Guild Icon Offset X", -85f,
            "Horizontal offset for the guild icon relative to the mob nameplate.");
        ConfigGuildIconOffsetY = config("1 - General", "Guild Icon Offset Y", 0f,
            "Vertical offset for the guild icon relative to the mob nameplate.");

        ConfigHostileToNeutrals = config("3 - Combat", "Hostile To Neutral Players", Toggle.On,
            "If On, guild mobs will attack players who are not in any guild.");
        ConfigAlarmDurationSeconds = config("3 - Combat", "Alarm Duration", 30f,
            "How long a mob remembers the last hostile player before calming down.");
        ConfigAlarmLeashDistance = config("3 - Combat", "Alarm Leash Distance", 75f,
            "How far the alarmed player can get from the mob before the alarm is cleared.");
        ConfigAllyAddCooldownSeconds = config("3 - Combat", "Ally Add Cooldown Seconds", 10f,
            "Cooldown before adding the same ally target again with guild_ally add.");
        ConfigGuardLeashDistance = config("3 - Combat", "Guard Leash Distance", 125f,
            "Maximum distance a mob in Guard stance can move from its stance anchor before returning.");
        ConfigSwarmRadius = config("3 - Combat", "Swarm Radius", 50f,
            "Radius in meters for nearby same-guild mobs to join a swarm response.");
        ConfigSwarmCheckInterval = config("3 - Combat", "Swarm Check Interval", 2f,
            "How often idle guild mobs scan nearby same-guild mobs for a swarm target. Lower is more responsive; higher is cheaper.");

        // The trailing false keeps this debug switch local to each machine, and its description
        // gets the " [Not Synced with Server]" suffix.
        ConfigMobActionLogging = config("4 - Debug", "Mob Action Logging", Toggle.Off,
            "If On, logs major guild mob actions such as stance changes, alarms, and target swaps.", false);

        ConfigConfusionResistanceMinHealth = config("2 - Confusion", "Resistance Min Health", 25f,
            "Max health value where confusion resistance starts scaling.");
        ConfigConfusionResistanceMaxHealth = config("2 - Confusion", "Resistance Max Health", 1600f,
            "Max health value where confusion resistance reaches full configured strength (before multiplayer scaling).");
        ConfigConfusionResistanceMaxValue = config("2 - Confusion", "Resistance Max Value", 0.9f,
            "Maximum confusion resistance at or above Resistance Max Health. 0 = none, 1 = full immunity.");
        ConfigConfusionResistanceLowHealthMultiplier = config("2 - Confusion", "Resistance At 0% Health Multiplier", 0.7f,
            "How much of baseline resistance remains when the mob is near 0 health. 0 = no resistance when low, 1 = full baseline.");
        ConfigConfusionBomb1Min = config("2 - Confusion", "Bomb Tier 1 Min", 12f,
            "Minimum confusion added by tgw_confusionbomb1 before resistance.");
        ConfigConfusionBomb1Max = config("2 - Confusion", "Bomb Tier 1 Max", 32f,
            "Maximum confusion added by tgw_confusionbomb1 before resistance.");
        ConfigConfusionBomb2Min = config("2 - Confusion", "Bomb Tier 2 Min", 24f,
            "Minimum confusion added by tgw_confusionbomb2 before resistance.");
        ConfigConfusionBomb2Max = config("2 - Confusion", "Bomb Tier 2 Max", 55f,
            "Maximum confusion added by tgw_confusionbomb2 before resistance.");
        ConfigConfusionBomb3Min = config("2 - Confusion", "Bomb Tier 3 Min", 40f,
            "Minimum confusion added by tgw_confusionbomb3 before resistance.");
        ConfigConfusionBomb3Max = config("2 - Confusion", "Bomb Tier 3 Max", 85f,
            "Maximum confusion added by tgw_confusionbomb3 before resistance.");
        ConfigAllowBossConfusion = config("2 - Confusion", "Allow Boss Confusion", Toggle.Off,
            "If On, boss-class enemies can be affected by Confusion Bombs. Default: Off (bosses immune). [Synced with Server]");

        // Each Item is loaded by prefab name from the "tamebundle" asset bundle in the "assets"
        // folder. The prefab names must match those inside the bundle.
        var confusionBomb1 = new Item("tamebundle", "tgw_confusionbomb1", "assets");
        confusionBomb1.Name.English("Confusion Bomb I");
        confusionBomb1.Description.English("Applies a low confusion amount to tamed mobs in an area.");
        confusionBomb1.RequiredItems.Add("Resin", 8);
        confusionBomb1.RequiredItems.Add("Coal", 4);
        confusionBomb1.RequiredItems.Add("LeatherScraps", 3);
        confusionBomb1.RequiredItems.Add("Ooze", 2);
        confusionBomb1.Crafting.Add(CraftingTable.Workbench, 2);
        // These flags let the recipe, drop and trader settings of each item be changed through
        // ItemManager's generated config.
        confusionBomb1.Configurable = Configurability.Recipe | Configurability.Drop | Configurability.Trader;

        var confusionBomb2 = new Item("tamebundle", "tgw_confusionbomb2", "assets");
        confusionBomb2.Name.English("Confusion Bomb II");
        confusionBomb2.Description.English("Applies a medium confusion amount to tamed mobs in an area.");
        confusionBomb2.RequiredItems.Add("Resin", 10);
        confusionBomb2.RequiredItems.Add("Ooze", 4);
        confusionBomb2.RequiredItems.Add("Obsidian", 3);
        confusionBomb2.RequiredItems.Add("Crystal", 6);
        confusionBomb2.Crafting.Add(CraftingTable.Workbench, 5);
        confusionBomb2.Configurable = Configurability.Recipe | Configurability.Drop | Configurability.Trader;

        var confusionBomb3 = new Item("tamebundle", "tgw_confusionbomb3", "assets");
        confusionBomb3.Name.English("Confusion Bomb III");
        confusionBomb3.Description.English("Applies a high confusion amount to tamed mobs in an area.");
        confusionBomb3.RequiredItems.Add("Resin", 12);
        confusionBomb3.RequiredItems.Add("Ooze", 6);
        confusionBomb3.RequiredItems.Add("Bilebag", 2);
        confusionBomb3.RequiredItems.Add("BlackCore", 1);
        confusionBomb3.Crafting.Add(CraftingTable.MageTable, 1);
        confusionBomb3.Configurable = Configurability.Recipe | Configurability.Drop | Configurability.Trader;

        var commandHorn = new Item("tamebundle", "tgw_command", "assets");
        commandHorn.Name.English("Command Horn");
        commandHorn.Description.English("Blow to cycle nearby guild tamed mob orders.");
        commandHorn.RequiredItems.Add("FineWood", 10);
        commandHorn.RequiredItems.Add("LeatherScraps", 4);
        commandHorn.RequiredItems.Add("Bronze", 2);
        commandHorn.Crafting.Add(CraftingTable.Workbench, 3);
        // Registers the horn's sound prefab from the same bundle, which is the default value of
        // ConfigCommandHornSound.
        PrefabManager.RegisterPrefab("tamebundle", "sfx_viking-horn", "assets");
        commandHorn.Configurable = Configurability.Recipe | Configurability.Drop | Configurability.Trader;

        Assembly assembly = Assembly.GetExecutingAssembly();
        // Applies every [HarmonyPatch] class in this assembly, including the nested
        // ZNetAwakePatch.
        _harmony.PatchAll(assembly);

        // Compatibility patches live in their own class and are applied separately from PatchAll,
        // using the same Harmony instance.
        PortablePalsPatches.TryPatch(_harmony);

        SetupWatcher();
    }

    /// <summary>
    /// Writes the current config values to disk when the plugin object is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        Config.Save();
    }

    /// <summary>
    /// Despite its name, it also starts the RPC registration, because ZRoutedRpc.instance usually
    /// does not exist yet while Awake runs.
    /// </summary>
    private void SetupWatcher()
    {
        TryRegisterAllyRpc();
        if (!_allyRpcRegistered && !_allyRpcRegistrationStarted)
        {
            // Retries once a second, starting one second from now. TryRegisterAllyRpc cancels this
            // repeat itself when it succeeds.
            InvokeRepeating(nameof(TryRegisterAllyRpc), 1f, 1f);
            _allyRpcRegistrationStarted = true;
        }

        // The watcher is kept in a field so it stays alive and keeps raising events.
        FileSystemWatcher watcher = _configWatcher =
            new(BepInEx.Paths.ConfigPath, ConfigFileName);
        watcher.Changed += ReadConfigValues;
        watcher.Created += ReadConfigValues;
        watcher.Renamed += ReadConfigValues;
        watcher.IncludeSubdirectories = true;
        // Handlers are passed through BepInEx's synchronizing object instead of running on the
        // watcher's background thread, so they can touch Unity and config state.
        watcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
        watcher.EnableRaisingEvents = true;

        FileSystemWatcher watcher2 = _alliesWatcher = new(BepInEx.Paths.ConfigPath,
            "TameGuildWarsAllies.txt");
        watcher2.Changed += ReadAlliesValues;
        watcher2.Created += ReadAlliesValues;
        watcher2.Renamed += ReadAlliesValues;
        watcher2.IncludeSubdirectories = true;
        watcher2.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
        watcher2.EnableRaisingEvents = true;
        // Loads the allies file once at startup, since the watcher only fires on later changes.
        // The handler does not use its arguments, so null is passed.
        ReadAlliesValues(null!, null);
    }

    /// <summary>
    /// Makes sure the allies file exists, then publishes its whole text, unparsed, to SyncedAllies.
    /// How the entries are interpreted is left to the code that reads SyncedAllies.
    /// </summary>
    private void ReadAlliesValues(object sender, FileSystemEventArgs? e)
    {
        var file = Path.Combine(BepInEx.Paths.ConfigPath, "TameGuildWarsAllies.txt");
        if (!File.Exists(file))
        {
            // A missing file is created empty, so SyncedAllies becomes an empty string rather than
            // keeping an older value.
            File.WriteAllText(file, "");
        }

        try
        {
            TameGuildWarsLogger.LogDebug("ReadAlliesValues called");

            var allies = File.ReadAllText(file);
            SyncedAllies.Value = allies;
        }
        catch (Exception ex)
        {
            TameGuildWarsLogger.LogError($"There was an issue loading your TameGuildWarsAllies.txt\n{ex}");
        }
    }

    /// <summary>
    /// Reloads every bound entry from the .cfg file when it changes. If the file has been deleted,
    /// the current values are kept.
    /// </summary>
    private void ReadConfigValues(object sender, FileSystemEventArgs? e)
    {
        if (!File.Exists(ConfigFileFullPath))
        {
            return;
        }

        try
        {
            TameGuildWarsLogger.LogDebug("ReadConfigValues called");
            // Reload reads the values back into the existing ConfigEntry objects, so every static
            // Config field sees the new values without being bound again.
            Config.Reload();
        }
        catch
        {
            // The exception is dropped here, so only the file name appears in the log.
            TameGuildWarsLogger.LogError($"There was an issue loading your {ConfigFileName}");
            TameGuildWarsLogger.LogError("Please check your config entries for spelling and format!");
        }
    }

    #region ConfigOptions

    /// <summary>
    /// Binds an entry and adds it to ConfigSync. The description gets a suffix showing whether it
    /// is synced, so "Base Obedience Loss per update tick" becomes "Base Obedience Loss per update
    /// tick [Synced with Server]". Acceptable values and tags are carried over unchanged.
    /// </summary>
    private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description,
        bool synchronizedSetting = true)
    {
        ConfigDescription extendedDescription =
            new(
                description.Description +
                (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                description.AcceptableValues, description.Tags);
        ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

        SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
        // When this is false, ServerSync leaves the entry under local control even though it is
        // registered.
        syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

        return configEntry;
    }

    /// <summary>
    /// String overload that wraps the text in a ConfigDescription with no acceptable values or
    /// tags.
    /// </summary>
    private ConfigEntry<T> config<T>(string group, string name, T value, string description,
        bool synchronizedSetting = true) =>
        config(group, name, value, new ConfigDescription(description), synchronizedSetting);


    /// <summary>
    /// Optional attributes for a configuration manager UI, which reads these fields by name. That
    /// is why they carry [UsedImplicitly] and are never assigned in this code.
    /// </summary>
    private class ConfigurationManagerAttributes
    {
        [UsedImplicitly] public int? Order;
        [UsedImplicitly] public bool? Browsable;
        [UsedImplicitly] public string? Category;
        [UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer;
    }

    /// <summary>
    /// Accepts any KeyboardShortcut as it is, since IsValid is always true and Clamp returns its
    /// input. Its description lists the key codes the current input system supports.
    /// </summary>
    private class AcceptableShortcuts : AcceptableValueBase
    {
        public AcceptableShortcuts() : base(typeof(KeyboardShortcut))
        {
        }

        public override object Clamp(object value) => value;
        public override bool IsValid(object value) => true;

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", BepInEx.UnityInput.Current.SupportedKeyCodes);
    }

    #endregion

    /// <summary>
    /// On is 1 and Off is 0, so a toggle can be compared or cast as an int.
    /// </summary>
    public enum Toggle
    {
        On = 1,
        Off = 0
    }

    /// <summary>
    /// Types the message into this client's chat as a guild command. For example, "hi" becomes "/g
    /// hi".
    /// </summary>
    internal static void SendGuildChatInput(string message)
    {
        SendChatInput("/g", message);
    }

    /// <summary>
    /// Same as the guild version but with the shout prefix, so a message of "a\nb" is sent as "/s a
    /// b".
    /// </summary>
    internal static void SendShoutChatInput(string message)
    {
        SendChatInput("/s", message);
    }

    /// <summary>
    /// Makes the chat line appear as if typed by the client with targetPeerId. If that peer is the
    /// server and the server has its own local player (a host), the text is entered directly.
    /// Otherwise it goes through TGW_SendSharedChatInput.
    /// </summary>
    private static void SendSharedChatInput(long targetPeerId, string inputText)
    {
        if (string.IsNullOrWhiteSpace(inputText))
        {
            return;
        }

        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        long serverPeerId = ZRoutedRpc.instance.GetServerPeerID();
        if (targetPeerId == serverPeerId && Player.m_localPlayer != null)
        {
            SendRawChatInput(inputText);
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(targetPeerId, SharedChatInputRpc, inputText);
    }

    /// <summary>
    /// Only accepts text coming from the server's peer id, so a client cannot make another client
    /// type chat. It ignores the call if no routed RPC instance exists.
    /// </summary>
    private static void RPC_TGW_SendSharedChatInput(long sender, string inputText)
    {
        if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
        {
            return;
        }

        SendRawChatInput(inputText);
    }

    /// <summary>
    /// Empty or whitespace commands and messages are dropped. The message is flattened to one line
    /// before the command prefix is added.
    /// </summary>
    private static void SendChatInput(string command, string message)
    {
        if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        SendRawChatInput($"{command} {NormalizeChatMessage(message)}");
    }

    /// <summary>
    /// Writes the text into Chat's private input field through reflection and submits it with
    /// InputText. This sends it exactly as if the player had typed it, so slash commands work.
    /// </summary>
    private static void SendRawChatInput(string inputText)
    {
        if (Chat.instance == null || string.IsNullOrWhiteSpace(inputText))
        {
            return;
        }

        object? chatInput = ChatInputField?.GetValue(Chat.instance);
        PropertyInfo? textProperty = chatInput?.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Remembers anything the player had half-typed, so it can be put back after the injected
        // line is sent.
        string previousText = textProperty?.GetValue(chatInput) as string ?? string.Empty;

        try
        {
            if (chatInput == null || textProperty == null || !textProperty.CanWrite)
            {
                TameGuildWarsLogger.LogWarning("Failed to send shared chat input: Chat.m_input.text was not available.");
                return;
            }

            textProperty.SetValue(chatInput, NormalizeChatMessage(inputText));
            Chat.instance.InputText();
        }
        catch (Exception ex)
        {
            TameGuildWarsLogger.LogWarning($"Failed to send shared chat input '{inputText}': {ex.Message}");
        }
        finally
        {
            // Runs after both success and failure. An empty previous text is not written back, so
            // whatever InputText left in the field stays there.
            if (chatInput != null && textProperty != null && textProperty.CanWrite && !string.IsNullOrEmpty(previousText))
            {
                textProperty.SetValue(chatInput, previousText);
            }
        }
    }

    /// <summary>
    /// Turns CR and LF into spaces and trims the ends. For example, "  a\r\nb " becomes "a  b",
    /// with the two line-break characters leaving a double space.
    /// </summary>
    private static string NormalizeChatMessage(string message) => message.Replace('\r', ' ').Replace('\n', ' ').Trim();

    private const string SharedChatInputRpc = "TGW_SendSharedChatInput";
    /// <summary>
    /// Looked up once by reflection. If the field is not found, this stays null and each
    /// SendRawChatInput call logs a warning and sends nothing.
    /// </summary>
    private static readonly FieldInfo? ChatInputField = typeof(Chat).GetField("m_input", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Server-side add or remove of an ally for the caller's own guild. Any other peer returns at
    /// once, because the handler is registered everywhere.
    /// </summary>
    private static void RPC_TGW_SetAlly(long sender, string myGuild, string targetNameOrGuild, bool ally)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        TameGuildWarsLogger.LogInfo($"Received TGW_SetAlly RPC from sender {sender}: guild='{myGuild}', target='{targetNameOrGuild}', action='{(ally ? "add" : "remove")}'.");

        // The claimed guild is accepted only if it exactly equals the guild the server resolves
        // for the sender, compared case-sensitively.
        if (!GuildUtils.TryGetSenderGuild(sender, out string actualGuild) || string.IsNullOrEmpty(actualGuild))
        {
            TameGuildWarsLogger.LogWarning($"Rejected ally update from sender {sender}: unable to resolve guild for claimed guild '{myGuild}'.");
            return;
        }
        else if (!string.Equals(actualGuild, myGuild, StringComparison.Ordinal))
        {
            TameGuildWarsLogger.LogWarning($"Rejected ally update from sender {sender}: claimed guild '{myGuild}' but actual guild was '{actualGuild}'.");
            return;
        }

        // Perform the ally list update authoritatively on the server.
        bool success = GuildUtils.SetAlly(myGuild, targetNameOrGuild, ally);
        // SetAlly returns false when the change is not applied. Only the log records this, and the
        // sender gets no reply.
        if (success)
        {
            TameGuildWarsLogger.LogInfo($"Guild '{myGuild}' {(ally ? "added" : "removed")} ally '{targetNameOrGuild}'.");
        }
        else
        {
            TameGuildWarsLogger.LogWarning($"Guild '{myGuild}' failed to {(ally ? "add" : "remove")} ally '{targetNameOrGuild}' (cooldown or invalid state).");
        }
    }

    /// <summary>
    /// Server-side entry point of the handshake. It checks the input, records a pending request
    /// keyed by requester and target, and announces it to all peers.
    /// </summary>
    private static void RPC_TGW_RequestAlly(long sender, string requesterGuild, string requestedTarget)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        TameGuildWarsLogger.LogInfo($"Received TGW_RequestAlly RPC from sender {sender}: requester='{requesterGuild}', target='{requestedTarget}'.");

        if (string.IsNullOrWhiteSpace(requesterGuild) || string.IsNullOrWhiteSpace(requestedTarget))
        {
            TameGuildWarsLogger.LogWarning("Rejected TGW_RequestAlly because requester guild or target was blank.");
            return;
        }

        // As in RPC_TGW_SetAlly, a sender can only make requests for the guild the server actually
        // places it in.
        if (!GuildUtils.TryGetSenderGuild(sender, out string actualGuild) || string.IsNullOrEmpty(actualGuild))
        {
            TameGuildWarsLogger.LogWarning($"Rejected TGW_RequestAlly from sender {sender}: unable to resolve guild for claimed guild '{requesterGuild}'.");
            return;
        }

        if (!string.Equals(actualGuild, requesterGuild, StringComparison.Ordinal))
        {
            TameGuildWarsLogger.LogWarning($"Rejected TGW_RequestAlly from sender {sender}: claimed guild '{requesterGuild}' but actual guild was '{actualGuild}'.");
            return;
        }

        // The pending request has to exist before the broadcast goes out, because
        // RPC_TGW_RespondAllyRequest rejects answers that have no pending entry.
        GuildUtils.CreatePendingAllyRequest(requesterGuild, requestedTarget, sender);
        // Notify everybody; clients matching the requested target get the prompt.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TGW_NotifyAllyRequest", requesterGuild, requestedTarget);
    }

    /// <summary>
    /// Runs on every peer for each broadcast. A peer only reacts when one of its local request
    /// targets matches requestedTarget, ignoring case.
    /// </summary>
    private static void RPC_TGW_NotifyAllyRequest(long sender, string requesterGuild, string requestedTarget)
    {
        Player? player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        IEnumerable<string> localTargets = GuildUtils.GetLocalPlayerAllyRequestTargets(player);
        foreach (string localTarget in localTargets)
        {
            if (string.Equals(localTarget, requestedTarget, StringComparison.OrdinalIgnoreCase))
            {
                // Keeps a local copy of the request, with sender being the server that broadcast
                // it, alongside the popup.
                GuildUtils.CreatePendingAllyRequest(requesterGuild, requestedTarget, sender);
                TameGuildWarsLogger.LogInfo($"Received ally request prompt for local target '{requestedTarget}' from guild '{requesterGuild}'.");
                player.Message(MessageHud.MessageType.Center, $"Ally request from {requesterGuild}. Use guild_ally accept {requesterGuild} {requestedTarget} or guild_ally deny {requesterGuild} {requestedTarget}");
                ShowAllyRequestPopup(requesterGuild, requestedTarget);
                // Returns after the first match, so a player matching through several targets gets
                // a single prompt.
                return;
            }
        }
    }

    /// <summary>
    /// Server side of the answer. It checks that the sender is the one addressed, uses up the
    /// pending request and applies the alliance in both directions when it is accepted.
    /// </summary>
    private static void RPC_TGW_RespondAllyRequest(long sender, string requesterGuild, string requestedTarget, bool accepted)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        TameGuildWarsLogger.LogInfo($"Received TGW_RespondAllyRequest RPC from sender {sender}: requester='{requesterGuild}', target='{requestedTarget}', accepted={accepted}.");

        // Only a peer that counts as the requested target may answer, so the requester cannot
        // accept its own request.
        if (!GuildUtils.IsSenderAllyRequestTarget(sender, requestedTarget))
        {
            TameGuildWarsLogger.LogWarning($"Rejected TGW_RespondAllyRequest from sender {sender}: sender is not the requested target '{requestedTarget}'.");
            return;
        }

        if (!GuildUtils.TryGetPendingAllyRequest(requesterGuild, requestedTarget, out _))
        {
            TameGuildWarsLogger.LogWarning($"No pending ally request found for requester='{requesterGuild}', target='{requestedTarget}'.");
            // A late or repeated answer, or one for a request that was never made, gets a false
            // result sent back to the sender alone.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TGW_NotifyAllyResponse", requesterGuild, requestedTarget, false);
            return;
        }

        // Removed before anything is applied, so a second answer to the same request hits the
        // not-found branch above.
        GuildUtils.RemovePendingAllyRequest(requesterGuild, requestedTarget);

        if (accepted)
        {
            // An alliance is stored from each side, so both calls must succeed for the result to
            // count as formed. If the first succeeds and the second fails, the first change is not
            // undone here.
            bool first = GuildUtils.SetAlly(requesterGuild, requestedTarget, true);
            bool second = GuildUtils.SetAlly(requestedTarget, requesterGuild, true);
            var message = BuildAllianceFormedMessage(requesterGuild, requestedTarget);
            TameGuildWarsLogger.LogInfo(first && second
                ? message
                : $"Alliance acceptance partially failed between {requesterGuild} and {requestedTarget}.");
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody,
                "TGW_NotifyAllyResponse",
                requesterGuild,
                requestedTarget,
                first && second);

            // The public shout is only made on full success, typed through the client that
            // accepted the request.
            if (first && second)
            {
                SendSharedChatInput(sender, $"/s {message}");
            }
        }
        else
        {
            // Broadcast denial so the requester knows immediately.
            var message = $"Alliance request from {requesterGuild} to {requestedTarget} was denied.";
            TameGuildWarsLogger.LogInfo(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody,
                "TGW_NotifyAllyResponse",
                requesterGuild,
                requestedTarget,
                false);
        }
    }

    /// <summary>
    /// Runs on every peer. The message is shown only to players tied to the request, either through
    /// a local target matching either name or through their own guild being the requester.
    /// </summary>
    private static void RPC_TGW_NotifyAllyResponse(long sender, string requesterGuild, string requestedTarget, bool accepted)
    {
        Player? player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        IEnumerable<string> localTargets = GuildUtils.GetLocalPlayerAllyRequestTargets(player);
        bool isTargetPlayer = localTargets.Any(target => string.Equals(target, requestedTarget, StringComparison.OrdinalIgnoreCase) ||
                                                    string.Equals(target, requesterGuild, StringComparison.OrdinalIgnoreCase));

        string playerGuild = GuildUtils.GetPlayerGuildName(player);
        if (!isTargetPlayer && !string.Equals(playerGuild, requesterGuild, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string message = accepted
            ? $"Alliance formed between {requesterGuild} and {requestedTarget}."
            : $"Alliance request between {requesterGuild} and {requestedTarget} was denied or failed.";

        TameGuildWarsLogger.LogInfo($"Ally response notification: requester='{requesterGuild}', target='{requestedTarget}', accepted={accepted}. Message='{message}'");

        // Success appears in the top-left, while denial or failure is shown in the centre of the
        // screen.
        player.Message(accepted ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center, message);
    }

    /// <summary>
    /// Server side of an ally removal. It checks the remover's guild the same way as the other
    /// handlers, then tells all peers and shouts the removal through the sender's client.
    /// </summary>
    private static void RPC_TGW_BroadcastAllyRemoved(long sender, string removerGuild, string removedTarget)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(removerGuild) || string.IsNullOrWhiteSpace(removedTarget))
        {
            return;
        }

        if (!GuildUtils.TryGetSenderGuild(sender, out string actualGuild) || string.IsNullOrEmpty(actualGuild))
        {
            TameGuildWarsLogger.LogWarning($"Rejected TGW_BroadcastAllyRemoved from sender {sender}: unable to resolve guild for claimed guild '{removerGuild}'.");
            return;
        }

        if (!string.Equals(actualGuild, removerGuild, StringComparison.Ordinal))
        {
            TameGuildWarsLogger.LogWarning($"Rejected TGW_BroadcastAllyRemoved from sender {sender}: claimed guild '{removerGuild}' but actual guild was '{actualGuild}'.");
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(
            ZRoutedRpc.Everybody,
            "TGW_NotifyAllyRemoved",
            removerGuild,
            removedTarget);

        SendSharedChatInput(sender, $"/s {BuildAllianceRemovedMessage(removerGuild, removedTarget)}");
    }

    /// <summary>
    /// Shows the removal to a player whose guild is on either side, or whose player name equals
    /// removedTarget, because a target can be a single player rather than a guild.
    /// </summary>
    private static void RPC_TGW_NotifyAllyRemoved(long sender, string removerGuild, string removedTarget)
    {
        Player? player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        string localGuild = GuildUtils.GetPlayerGuildName(player);
        bool participantMatch =
            string.Equals(localGuild, removerGuild, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(localGuild, removedTarget, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(player.GetPlayerName(), removedTarget, StringComparison.OrdinalIgnoreCase);

        if (!participantMatch)
        {
            return;
        }

        string message = BuildAllianceRemovedMessage(removerGuild, removedTarget);
        player.Message(MessageHud.MessageType.Center, message);
        TameGuildWarsLogger.LogInfo($"Ally removal notification: remover='{removerGuild}', target='{removedTarget}'.");
    }

    private static string BuildAllianceFormedMessage(string requesterGuild, string requestedTarget)
    {
        return $"Alliance formed between {requesterGuild} and {requestedTarget}.";
    }

    private static string BuildAllianceRemovedMessage(string removerGuild, string removedTarget)
    {
        return $"Alliance between {removerGuild} and {removedTarget} has been removed.";
    }

    /// <summary>
    /// Registers all eight routed handlers on the current ZRoutedRpc. The names and argument types
    /// must match every InvokeRoutedRPC call in this file, and each handler checks the server or
    /// client role itself.
    /// </summary>
    private void TryRegisterAllyRpc()
    {
        // Returns early when the handlers are already in place or there is no RPC instance yet.
        // That way the repeating poll can call this safely every second.
        if (_allyRpcRegistered || ZRoutedRpc.instance == null)
        {
            return;
        }

        ZRoutedRpc.instance.Register<string, string, bool>("TGW_SetAlly", RPC_TGW_SetAlly);
        ZRoutedRpc.instance.Register<string, string>("TGW_RequestAlly", RPC_TGW_RequestAlly);
        ZRoutedRpc.instance.Register<string, string>("TGW_NotifyAllyRequest", RPC_TGW_NotifyAllyRequest);
        ZRoutedRpc.instance.Register<string, string, bool>("TGW_RespondAllyRequest", RPC_TGW_RespondAllyRequest);
        ZRoutedRpc.instance.Register<string, string, bool>("TGW_NotifyAllyResponse", RPC_TGW_NotifyAllyResponse);
        ZRoutedRpc.instance.Register<string, string>("TGW_BroadcastAllyRemoved", RPC_TGW_BroadcastAllyRemoved);
        ZRoutedRpc.instance.Register<string, string>("TGW_NotifyAllyRemoved", RPC_TGW_NotifyAllyRemoved);
        ZRoutedRpc.instance.Register<string>(SharedChatInputRpc, RPC_TGW_SendSharedChatInput);

        _allyRpcRegistered = true;
        // Stops the once-a-second retry that SetupWatcher may have started. Cancelling does
        // nothing if no retry was scheduled.
        CancelInvoke(nameof(TryRegisterAllyRpc));
    }
}
