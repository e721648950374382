/*
 * Manages guild alliances and ally requests on top of the Guilds API. Each alliance is a lowercase
 * "tgw_ally_<guild>_<target>" line in a text file under the BepInEx config folder. Only
 * InternalSetAlly writes that file, and it copies the list into SyncedAllies, which IsAlly and
 * GetAlliesForGuild read. On a connected client, SetAlly sends the "TGW_SetAlly" RPC to the server
 * instead of writing locally. Static dictionaries hold per-process timers: a grace period after an
 * add, an add cooldown, pending requests that lapse after 60 seconds, and a one-second cache of
 * each player's guild name. Expired grace, cooldown and request entries are removed only when they
 * are next looked up.
 */
#region

using Guilds;

#endregion

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using System.Reflection;

namespace TameGuildWars;

public static class GuildUtils
{
    /// <summary>
    /// Cache entry holding the guild name resolved for a player and the UTC tick at which it was
    /// resolved.
    /// </summary>
    private struct CachedGuildName
    {
        public string? GuildName;
        public long CachedAtTicks;
    }

    /// <summary>
    /// A stored ally request; ExpiresAtTicks is a UTC tick count that TryGetPendingAllyRequest
    /// compares against the current time.
    /// </summary>
    public struct PendingAllyRequest
    {
        public string RequesterGuild;
        public string RequestedTarget;
        public long SenderPeerId;
        public long ExpiresAtTicks;
    }

    /// <summary>
    /// A cached guild name is reused for up to one second, so a guild change can go unseen for that
    /// long unless InvalidatePlayerGuildCache is called.
    /// </summary>
    private const double PlayerGuildCacheSeconds = 1.0;
    private const double AllianceBreakGraceSeconds = 10.0;
    private const double AllyRequestLifetimeSeconds = 60.0;
    /// <summary>
    /// Keyed by BuildAllyKey output; each value is the UTC tick until which
    /// IsAllianceBreakGraceActive reports true.
    /// </summary>
    private static readonly Dictionary<string, long> AllianceGraceUntilTicks = new();
    /// <summary>
    /// Same keys as the grace map; each value is the UTC tick until which another add of that pair
    /// is refused.
    /// </summary>
    private static readonly Dictionary<string, long> AllyAddCooldownUntilTicks = new();
    /// <summary>
    /// Keyed by BuildPendingAllyRequestKey, so a new request for the same pair overwrites the
    /// earlier one.
    /// </summary>
    private static readonly Dictionary<string, PendingAllyRequest> PendingIncomingAllyRequests = new();
    /// <summary>
    /// Keyed by player ID; an ID of 0 is never stored.
    /// </summary>
    private static readonly Dictionary<long, CachedGuildName> PlayerGuildCache = new();

    /// <summary>
    /// Returns empty for a null player, when Guilds is not loaded, or when the player has no guild;
    /// otherwise it returns the guild's name, from the cache when the entry is fresh.
    /// </summary>
    public static string GetPlayerGuildName(Player player)
    {
        if (player == null)
        {
            return string.Empty;
        }

        var playerId = player.GetPlayerID();
        var now = DateTime.UtcNow.Ticks;

        // A player ID of 0 skips the cache for both reads and writes, so that player queries the
        // Guilds API on every call.
        if (playerId != 0 && PlayerGuildCache.TryGetValue(playerId, out var cachedGuild))
        {
            // Example: an entry cached at T and read at T+0.8 s has age 0.8 ≤ 1.0 and is reused;
            // read at T+1.5 s, it is fetched again.
            var cacheAge = new TimeSpan(now - cachedGuild.CachedAtTicks).TotalSeconds;
            if (cacheAge <= PlayerGuildCacheSeconds)
            {
                return cachedGuild.GuildName ?? string.Empty;
            }
        }

        var guildName = string.Empty;
        if (Guilds.API.IsLoaded())
        {
            var guild = Guilds.API.GetPlayerGuild(player);
            if (guild != null)
            {
                guildName = guild.Name;
            }
        }

        if (playerId != 0)
        {
            // Empty results are cached as well, so a player without a guild is not looked up again
            // within the second.
            PlayerGuildCache[playerId] = new CachedGuildName
            {
                GuildName = guildName,
                CachedAtTicks = now
            };
        }

        return guildName ?? string.Empty;
    }

    /// <summary>
    /// The default of 0 clears every entry; any other ID removes only that player.
    /// </summary>
    public static void InvalidatePlayerGuildCache(long playerId = 0)
    {
        if (playerId == 0)
        {
            PlayerGuildCache.Clear();
            return;
        }

        PlayerGuildCache.Remove(playerId);
    }

    /// <summary>
    /// The check is one-way: only the key built from myGuild then target is looked for, compared
    /// case-insensitively against each trimmed line. It returns false when either name is empty or
    /// SyncedAllies has no value.
    /// </summary>
    public static bool IsAlly(string myGuild, string targetNameOrGuild)
    {
        if (string.IsNullOrEmpty(myGuild) || string.IsNullOrEmpty(targetNameOrGuild))
        {
            return false;
        }

        var key = BuildAllyKey(myGuild, targetNameOrGuild);
        if (TameGuildWarsPlugin.SyncedAllies.Value == null) return false;

        // Splitting on both '\n' and '\r' and dropping empty entries handles both "\n" and "\r\n"
        // line endings.
        return TameGuildWarsPlugin.SyncedAllies.Value
            .Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Any(ally => string.Equals(ally.Trim(), key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Grace entries are written only by InternalSetAlly, so this is true for up to 10 seconds
    /// after an add made on this same process.
    /// </summary>
    public static bool IsAllianceBreakGraceActive(string myGuild, string targetNameOrGuild)
    {
        if (string.IsNullOrEmpty(myGuild) || string.IsNullOrEmpty(targetNameOrGuild))
        {
            return false;
        }

        var key = BuildAllyKey(myGuild, targetNameOrGuild);
        if (!AllianceGraceUntilTicks.TryGetValue(key, out var graceUntilTicks))
        {
            return false;
        }

        if (DateTime.UtcNow.Ticks <= graceUntilTicks)
        {
            return true;
        }

        // An expired entry is dropped here so that it is not checked again.
        AllianceGraceUntilTicks.Remove(key);
        return false;
    }

    /// <summary>
    /// Example: "  Guild A " and "Bob" give "guild a::bob", so lookups ignore case and surrounding
    /// spaces.
    /// </summary>
    public static string BuildPendingAllyRequestKey(string requesterGuild, string requestedTarget)
    {
        return requesterGuild.Trim().ToLowerInvariant() + "::" + requestedTarget.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Stores a request that expires 60 seconds from now, replacing any request for the same
    /// requester and target, and returns it.
    /// </summary>
    public static PendingAllyRequest CreatePendingAllyRequest(
        string requesterGuild,
        string requestedTarget,
        long senderPeerId)
    {
        var request = new PendingAllyRequest
        {
            RequesterGuild = requesterGuild.Trim(),
            RequestedTarget = requestedTarget.Trim(),
            SenderPeerId = senderPeerId,
            ExpiresAtTicks = DateTime.UtcNow.AddSeconds(AllyRequestLifetimeSeconds).Ticks
        };

        PendingIncomingAllyRequests[BuildPendingAllyRequestKey(request.RequesterGuild, request.RequestedTarget)] = request;
        TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo(
            $"Stored pending ally request: requester='{request.RequesterGuild}', target='{request.RequestedTarget}', sender={request.SenderPeerId}.");

        return request;
    }

    /// <summary>
    /// An expired request is removed and reported as absent, with request reset to default.
    /// </summary>
    public static bool TryGetPendingAllyRequest(string requesterGuild, string requestedTarget, out PendingAllyRequest request)
    {
        var key = BuildPendingAllyRequestKey(requesterGuild, requestedTarget);
        if (!PendingIncomingAllyRequests.TryGetValue(key, out request))
        {
            return false;
        }

        if (DateTime.UtcNow.Ticks <= request.ExpiresAtTicks)
        {
            return true;
        }

        PendingIncomingAllyRequests.Remove(key);
        request = default;
        return false;
    }

    /// <summary>
    /// Returns whether a request was stored under that pair; it logs only when one was removed.
    /// </summary>
    public static bool RemovePendingAllyRequest(string requesterGuild, string requestedTarget)
    {
        var key = BuildPendingAllyRequestKey(requesterGuild, requestedTarget);
        var removed = PendingIncomingAllyRequests.Remove(key);
        if (removed)
        {
            TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo(
                $"Removed pending ally request: requester='{requesterGuild}', target='{requestedTarget}'.");
        }

        return removed;
    }

    /// <summary>
    /// Example: ("Wolves ", "Bears") gives "tgw_ally_wolves_bears". GetAlliesForGuild relies on
    /// this prefix format.
    /// </summary>
    public static string BuildAllyKey(string myGuild, string targetNameOrGuild)
    {
        return $"TGW_Ally_{myGuild.Trim()}_{targetNameOrGuild.Trim()}".ToLowerInvariant();
    }

    /// <summary>
    /// Example: a cooldown ending at T+30 s and checked at T+12 s returns true with 18 seconds.
    /// Once it has passed, the entry is removed and the method reports 0 and false.
    /// </summary>
    public static bool TryGetAllyAddCooldownRemaining(string myGuild, string targetNameOrGuild, out double remainingSeconds)
    {
        remainingSeconds = 0;
        if (string.IsNullOrEmpty(myGuild) || string.IsNullOrEmpty(targetNameOrGuild))
        {
            return false;
        }

        var key = BuildAllyKey(myGuild, targetNameOrGuild);
        if (!AllyAddCooldownUntilTicks.TryGetValue(key, out var cooldownUntilTicks))
        {
            return false;
        }

        remainingSeconds = new TimeSpan(cooldownUntilTicks - DateTime.UtcNow.Ticks).TotalSeconds;
        if (remainingSeconds > 0)
        {
            return true;
        }

        AllyAddCooldownUntilTicks.Remove(key);
        remainingSeconds = 0;
        return false;
    }

    public static bool SetAlly(string myGuild, string targetNameOrGuild, bool ally)
    {
        if (string.IsNullOrEmpty(myGuild) || string.IsNullOrEmpty(targetNameOrGuild))
        {
            return false;
        }

        var key = BuildAllyKey(myGuild, targetNameOrGuild);
        // The cooldown applies only to adds; removals always go ahead.
        if (ally && TryGetAllyAddCooldownRemaining(myGuild, targetNameOrGuild, out var cooldownRemainingSeconds))
        {
            TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo(
                $"Rejected ally add for '{key}' due to cooldown ({cooldownRemainingSeconds:0.0}s remaining).");
            return false;
        }

        // Only a connected client sends the RPC; a server, or a process where ZNet.instance is
        // null, falls through and applies the change locally.
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            if (ZRoutedRpc.instance == null)
            {
                TameGuildWarsPlugin.TameGuildWarsLogger.LogWarning(
                    $"Unable to {(ally ? "add" : "remove")} ally '{targetNameOrGuild}' for guild '{myGuild}': ZRoutedRpc is not ready.");
                return false;
            }

            TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo(
                $"Dispatching ally {(ally ? "add" : "remove")} RPC: guild='{myGuild}', target='{targetNameOrGuild}', key='{key}'.");
            // The client returns true as soon as the RPC is sent, without the server's result, and
            // starts its own local cooldown.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TGW_SetAlly", myGuild, targetNameOrGuild, ally);
            if (ally)
            {
                // A negative config value is clamped to 0, and a cooldown of 0 records nothing.
                var cooldownSeconds = TameGuildWarsPlugin.ConfigAllyAddCooldownSeconds != null
                    ? Mathf.Max(0f, TameGuildWarsPlugin.ConfigAllyAddCooldownSeconds.Value)
                    : 0f;
                if (cooldownSeconds > 0)
                {
                    AllyAddCooldownUntilTicks[key] = DateTime.UtcNow.AddSeconds(cooldownSeconds).Ticks;
                }
            }
            return true;
        }

        TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo(
            $"Applying ally {(ally ? "add" : "remove")} locally on server: key='{key}'.");
        InternalSetAlly(key, ally);
        return true;
    }

    /// <summary>
    /// Returns the trimmed input first. If it matches an online player's name, ignoring case, that
    /// player's guild name is added unless it equals the input. Example: "bob" for a player Bob in
    /// "Wolves" gives ["bob", "Wolves"]; blank input gives an empty list.
    /// </summary>
    public static List<string> ResolveAllyTargets(string targetNameOrGuild)
    {
        var targets = new List<string>();
        if (string.IsNullOrWhiteSpace(targetNameOrGuild))
        {
            return targets;
        }

        var trimmedTarget = targetNameOrGuild.Trim();
        targets.Add(trimmedTarget);

        // Only the first player whose name matches is used.
        var player = Player.GetAllPlayers().Find(candidate =>
            candidate != null && string.Equals(candidate.GetPlayerName(), trimmedTarget, StringComparison.OrdinalIgnoreCase));
        if (player == null)
        {
            return targets;
        }

        var matchedGuild = GetPlayerGuildName(player);
        if (!string.IsNullOrWhiteSpace(matchedGuild)
            && !targets.Any(target => string.Equals(target, matchedGuild, StringComparison.OrdinalIgnoreCase)))
        {
            targets.Add(matchedGuild);
        }

        return targets;
    }

    /// <summary>
    /// Lists the player's guild name and then the player's name, skipping blank values and skipping
    /// the name when it equals the guild name, ignoring case.
    /// </summary>
    public static List<string> GetLocalPlayerAllyRequestTargets(Player player)
    {
        var targets = new List<string>();
        if (player == null)
        {
            return targets;
        }

        var guildName = GetPlayerGuildName(player);
        if (!string.IsNullOrWhiteSpace(guildName))
        {
            targets.Add(guildName.Trim());
        }

        var playerName = player.GetPlayerName();
        if (!string.IsNullOrWhiteSpace(playerName)
            && !targets.Any(target => string.Equals(target, playerName, StringComparison.OrdinalIgnoreCase)))
        {
            targets.Add(playerName.Trim());
        }

        return targets;
    }

    /// <summary>
    /// Scans ZNet's player list for the entry whose peer ID equals sender. It returns true with
    /// that player's guild name, or empty if the player has none, and false when ZNet is absent or
    /// nothing matches.
    /// </summary>
    public static bool TryGetSenderGuild(long sender, out string guildName)
    {
        guildName = string.Empty;
        if (ZNet.instance == null)
        {
            return false;
        }

        foreach (var playerInfo in ZNet.instance.m_players)
        {
            if (TryGetPlayerInfoPeerId(playerInfo, out var peerId) && peerId == sender)
            {
                // Unlike GetPlayerGuildName, this neither checks Guilds.API.IsLoaded nor uses the
                // cache.
                guildName = Guilds.API.GetPlayerGuild(PlayerReference.fromPlayerInfo(playerInfo))?.Name ?? string.Empty;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the requested target of an ally request is the sender's guild or player name,
    /// compared without case or padding.
    /// </summary>
    public static bool IsSenderAllyRequestTarget(long sender, string requestedTarget)
    {
        if (ZNet.instance == null)
        {
            return false;
        }

        // Only the first entry matching sender is compared; later entries are not considered.
        foreach (var playerInfo in ZNet.instance.m_players)
        {
            if (TryGetPlayerInfoPeerId(playerInfo, out var peerId) && peerId == sender)
            {
                var guildName = Guilds.API.GetPlayerGuild(PlayerReference.fromPlayerInfo(playerInfo))?.Name ?? string.Empty;
                return string.Equals(guildName.Trim(), requestedTarget.Trim(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(playerInfo.m_name?.Trim(), requestedTarget.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the peer ID by reflection. Each candidate name is tried in order, field before
    /// property, and the first value that converts to a long is returned; a value of 0 still counts
    /// as found.
    /// </summary>
    private static bool TryGetPlayerInfoPeerId(ZNet.PlayerInfo playerInfo, out long peerId)
    {
        peerId = 0;
        var candidateNames = new[] { "m_host", "m_hostID", "m_peerID", "m_sender", "m_userID", "m_characterID" };
        var type = playerInfo.GetType();

        foreach (var candidateName in candidateNames)
        {
            var field = type.GetField(
                candidateName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && TryConvertToLong(field.GetValue(playerInfo), out peerId))
            {
                return true;
            }

            var property = type.GetProperty(
                candidateName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.CanRead && TryConvertToLong(property.GetValue(playerInfo, null), out peerId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts long, int, uint, and ulong values up to long.MaxValue; anything else is parsed from
    /// its ToString text. A ulong above long.MaxValue also reaches TryParse, which fails on
    /// overflow.
    /// </summary>
    private static bool TryConvertToLong(object? value, out long result)
    {
        result = 0;
        if (value == null)
        {
            return false;
        }

        if (value is long l)
        {
            result = l;
            return true;
        }

        if (value is int i)
        {
            result = i;
            return true;
        }

        if (value is uint ui)
        {
            result = ui;
            return true;
        }

        if (value is ulong ul && ul <= long.MaxValue)
        {
            result = (long)ul;
            return true;
        }

        return long.TryParse(value.ToString(), out result);
    }

    /// <summary>
    /// Creates the ally file empty if it is missing, normalises its lines, adds or removes the key,
    /// writes the file back and publishes it to SyncedAllies. Adding a key that already exists adds
    /// no duplicate, but it still restarts the grace period and the cooldown.
    /// </summary>
    public static void InternalSetAlly(string key, bool ally)
    {
        var path = Path.Combine(Paths.ConfigPath, "TameGuildWarsAllies.txt");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, "");
        }

        // Trimming and dropping blank lines rewrites the whole file in normalised form on every
        // call.
        var lines = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        var beforeCount = lines.Count;
        if (ally)
        {
            if (!lines.Any(line => string.Equals(line, key, StringComparison.OrdinalIgnoreCase)))
            {
                lines.Add(key);
            }

            AllianceGraceUntilTicks[key] = DateTime.UtcNow.AddSeconds(AllianceBreakGraceSeconds).Ticks;
            var cooldownSeconds = TameGuildWarsPlugin.ConfigAllyAddCooldownSeconds != null
                ? Mathf.Max(0f, TameGuildWarsPlugin.ConfigAllyAddCooldownSeconds.Value)
                : 0f;
            if (cooldownSeconds > 0)
            {
                AllyAddCooldownUntilTicks[key] = DateTime.UtcNow.AddSeconds(cooldownSeconds).Ticks;
            }
            else
            {
                // With a cooldown of 0, any leftover cooldown for the key is cleared so it cannot
                // block the next add.
                AllyAddCooldownUntilTicks.Remove(key);
            }
        }
        else
        {
            // remove it (case-insensitive)
            lines.RemoveAll(line => string.Equals(line, key, StringComparison.OrdinalIgnoreCase));
            // A removal also ends the pair's grace period and cooldown at once, so the pair can be
            // re-added immediately.
            AllianceGraceUntilTicks.Remove(key);
            AllyAddCooldownUntilTicks.Remove(key);
        }

        File.WriteAllLines(path, lines);
        // The lines are joined with '\n', which IsAlly and GetAlliesForGuild split on.
        TameGuildWarsPlugin.SyncedAllies.Value = string.Join("\n", lines);
        TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo(
            $"InternalSetAlly {(ally ? "add" : "remove")}: key='{key}', before={beforeCount}, after={lines.Count}.");
    }

    /// <summary>
    /// Returns the target part of each line that starts with this guild's key prefix, in lowercase
    /// as stored. Example: "Wolves" with the line "tgw_ally_wolves_bears" yields "bears".
    /// </summary>
    public static List<string> GetAlliesForGuild(string myGuild)
    {
        var alliesList = new List<string>();
        if (string.IsNullOrEmpty(myGuild)) return alliesList;

        if (TameGuildWarsPlugin.SyncedAllies.Value == null) return alliesList;

        var prefix = $"tgw_ally_{myGuild.Trim().ToLowerInvariant()}_";
        var allLines = TameGuildWarsPlugin.SyncedAllies.Value.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in allLines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                alliesList.Add(trimmed.Substring(prefix.Length));
            }
        }

        return alliesList;
    }

    /// <summary>
    /// Returns null when the name is empty, Guilds is not loaded, or no guild has that name.
    /// </summary>
    public static Sprite? GetGuildIcon(string guildName)
    {
        if (string.IsNullOrEmpty(guildName)) return null;

        if (Guilds.API.IsLoaded())
        {
            var guild = Guilds.API.GetGuild(guildName);
            if (guild != null)
            {
                return Guilds.API.GetGuildIcon(guild);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false when the character has no TamedGuildMob component; otherwise it passes the
    /// payload to RestoreMobdata and returns true.
    /// </summary>
    public static bool API_SetTamedGuildMobData(string payload, Character character)
    {
        if (!character.TryGetComponent<TamedGuildMob>(out var mob)) return false;
        mob.RestoreMobdata(payload);
        return true;
    }

    /// <summary>
    /// Capture is allowed for a creature without TamedGuildMob, or when that component's
    /// IsSameGuild accepts the player's guild name.
    /// </summary>
    public static bool API_CanCaptureCreature(Player player, Character character)
    {
        return !character.TryGetComponent<TamedGuildMob>(out var mob) || mob.IsSameGuild(GetPlayerGuildName(player));
    }
}
