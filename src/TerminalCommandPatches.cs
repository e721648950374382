/*
 * Registers two console commands each time Terminal.InitTerminal runs. guild_order sets one stance
 * on the local player's guild mobs within a radius. guild_ally lists allies and handles ally
 * requests, responses and removals: requests and responses go to the server through routed RPCs,
 * while removals are cleared locally and then broadcast. Both commands need a local player who
 * belongs to a guild, and guild_ally also shows its results as centre-screen messages.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TameGuildWars
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    public static class TerminalCommandPatches
    {
        [HarmonyPostfix]
        public static void TerminalInitPostfix()
        {
            // Args[0] is the command word, so a length of 2 means one parameter was given.
            new Terminal.ConsoleCommand("guild_order", "Order nearby tamed guild mobs. [guard/stay/ward/follow/attack/static] [radius=20]", (Terminal.ConsoleEventArgs args) =>
            {
                if (args.Length < 2)
                {
                    args.Context.AddString("Usage: guild_order [guard/stay/ward/follow/attack/static] [radius]");
                    return;
                }
                // Orders are matched in lower case, so "Guard" and "GUARD" both work.
                string arg = args.Args[1].ToLower();
                float radius = 20f;

                // float.TryParse without a culture argument uses the current culture's number
                // format.
                if (args.Length >= 3)
                {
                    // A radius that does not parse keeps the default of 20.
                    if (!float.TryParse(args.Args[2], out radius))
                    {
                        // TryParse writes 0 into radius when it fails, so the default has to be
                        // set again here.
                        radius = 20f;
                    }
                }

                Player player = Player.m_localPlayer;
                if (player == null) return;

                // This initial value is replaced by every case that does not return.
                GuildMobStance stanceToSet = GuildMobStance.Guard;
                switch (arg)
                {
                    case "stay":
                        stanceToSet = GuildMobStance.Stay;
                        break;
                    case "guard":
                        stanceToSet = GuildMobStance.Guard;
                        break;
                    case "ward":
                        stanceToSet = GuildMobStance.GuardWard;
                        break;
                    case "follow":
                        stanceToSet = GuildMobStance.Follow;
                        break;
                    case "attack":
                        stanceToSet = GuildMobStance.FollowAttack;
                        break;
                    // Static can only be set through this command, because the horn cycle does not
                    // include it.
                    case "static":
                        stanceToSet = GuildMobStance.Static;
                        break;
                    default:
                        args.Context.AddString($"Unknown order: {arg}. Valid orders: guard, stay, ward, follow, attack, static");
                        return;
                }

                string guildName = GuildUtils.GetPlayerGuildName(player);
                if (string.IsNullOrEmpty(guildName))
                {
                    args.Context.AddString("You are not in a guild.");
                    return;
                }

                int updated = 0;
                var allCharacters = Character.GetAllCharacters();
                // Unlike the horn, this loop has no IsTamed check: any character with a same-guild
                // TamedGuildMob is considered. A negative radius matches nothing, since a distance
                // is never below zero.
                foreach (var character in allCharacters)
                {
                    var mod = character.GetComponent<TamedGuildMob>();
                    if (mod != null && mod.IsSameGuild(guildName))
                    {
                        if (Vector3.Distance(player.transform.position, character.transform.position) <= radius)
                        {
                            // Only calls where SetStance returns true are counted.
                            if (mod.SetStance(stanceToSet, player, false))
                                updated++;
                        }
                    }
                }

                args.Context.AddString($"Ordered {updated} guild mobs to '{stanceToSet}' within {radius}m.");
            });

            new Terminal.ConsoleCommand("guild_ally", "Request, remove, or list allies so guild mobs do not attack them. Usage: guild_ally [add/remove/list/accept/deny] [PlayerOrGuildName]", (Terminal.ConsoleEventArgs args) =>
            {
                if (args.Length < 2)
                {
                    args.Context.AddString("Usage: guild_ally [add/remove/list/accept/deny] [PlayerOrGuildName]");
                    return;
                }

                Player player = Player.m_localPlayer;
                if (player == null) return;

                string guildName = GuildUtils.GetPlayerGuildName(player);
                if (string.IsNullOrEmpty(guildName))
                {
                    args.Context.AddString("You are not in a guild. You cannot set or view allies.");
                    return;
                }

                // Actions are matched in lower case. list, accept and deny are handled before the
                // general argument-count check.
                string action = args.Args[1].ToLower();
                if (action == "list")
                {
                    List<string> allies = GuildUtils.GetAlliesForGuild(guildName);
                    if (allies.Count == 0)
                    {
                        args.Context.AddString($"Guild '{guildName}' currently has no allies.");
                        player.Message(MessageHud.MessageType.Center, $"Guild '{guildName}' has no allies.");
                        return;
                    }

                    args.Context.AddString($"Allies for guild '{guildName}' ({allies.Count}):\n- " + string.Join("\n- ", allies));
                    player.Message(MessageHud.MessageType.Center, $"Listed {allies.Count} allies for '{guildName}'.");
                    return;
                }

                if (action == "accept" || action == "deny")
                {
                    // accept and deny need a requester guild and a target, so at least four
                    // arguments including the command word.
                    if (args.Length < 4)
                    {
                        args.Context.AddString("Usage: guild_ally [accept/deny] [RequesterGuild] [TargetNameOrGuild]");
                        return;
                    }

                    string requesterGuild = args.Args[2].Trim();
                    // Everything after the requester guild is joined with spaces, so a target may
                    // contain spaces, but the requester guild must be a single word.
                    string target = string.Join(" ", args.Args.Skip(3).ToArray()).Trim();

                    // The pending request is checked locally before the response goes to the
                    // server peer through the TGW_RespondAllyRequest RPC.
                    if (!GuildUtils.TryGetPendingAllyRequest(requesterGuild, target, out _))
                    {
                        args.Context.AddString($"No pending ally request found for '{requesterGuild}' -> '{target}'.");
                        player.Message(MessageHud.MessageType.Center, "No pending ally request found.");
                        return;
                    }

                    TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo($"guild_ally command: action='{action}', requester='{requesterGuild}', target='{target}'.");
                    ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TGW_RespondAllyRequest", requesterGuild, target, action == "accept");
                    args.Context.AddString($"Sent ally request response '{action}' for '{requesterGuild}' -> '{target}'.");
                    player.Message(MessageHud.MessageType.Center, $"Sent ally {action}.");
                    return;
                }

                if (args.Length < 3)
                {
                    args.Context.AddString("Usage: guild_ally [add/remove] [PlayerOrGuildName]");
                    args.Context.AddString("Usage: guild_ally [accept/deny] [RequesterGuild] [TargetNameOrGuild]");
                    return;
                }

                // add and remove take the rest of the line as the name, and ResolveAllyTargets may
                // expand it into several targets.
                string arg = string.Join(" ", args.Args.Skip(2).ToArray()).Trim();
                List<string> resolvedTargets = GuildUtils.ResolveAllyTargets(arg);
                TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo($"guild_ally command: action='{action}', guild='{guildName}', target='{arg}', resolved='{string.Join(",", resolvedTargets)}'.");

                bool result = true;

                if (action == "add")
                {
                    // Here result only becomes false when no routed RPC instance exists. Each
                    // target gets its own TGW_RequestAlly call to the server, and the success text
                    // means the requests were sent, not accepted.
                    result = true;
                    foreach (var resolved in resolvedTargets)
                    {
                        if (ZRoutedRpc.instance == null)
                        {
                            result = false;
                            break;
                        }

                        TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo($"Sending ally request from guild '{guildName}' to target '{resolved}'.");
                        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TGW_RequestAlly", guildName, resolved);
                    }

                    if (result)
                    {
                        string resolvedNote = resolvedTargets.Count > 1 ? " (resolved: " + string.Join(", ", resolvedTargets) + ")" : string.Empty;
                        args.Context.AddString($"Sent ally request for '{arg}' from guild '{guildName}'" + resolvedNote + ".");
                        player.Message(MessageHud.MessageType.Center, $"Ally request sent: {arg}");
                    }
                    else
                    {
                        // On failure, the longest remaining add cooldown among the targets is
                        // reported. If there is none, the message points to the logs.
                        double maxCooldown = 0;
                        foreach (var resolved in resolvedTargets)
                        {
                            if (GuildUtils.TryGetAllyAddCooldownRemaining(guildName, resolved, out double remaining))
                            {
                                maxCooldown = System.Math.Max(maxCooldown, remaining);
                            }
                        }

                        if (maxCooldown > 0)
                        {
                            args.Context.AddString($"Failed to add '{arg}' as an ally for guild '{guildName}'. Cooldown active: {maxCooldown:0.0}s remaining.");
                            player.Message(MessageHud.MessageType.Center, $"Ally add cooldown: {maxCooldown:0.0}s");
                        }
                        else
                        {
                            args.Context.AddString($"Failed to add '{arg}' as an ally for guild '{guildName}'. Check logs for details.");
                            player.Message(MessageHud.MessageType.Center, $"Failed to add ally: {arg}");
                        }
                    }
                }
                else if (action == "remove")
                {
                    result = true;
                    foreach (var resolved in resolvedTargets)
                    {
                        // Both directions are cleared locally for every target. A single false
                        // marks the whole removal as failed, but the loop still handles the
                        // remaining targets, and the removal broadcast is sent for each target
                        // whatever the result.
                        result &= GuildUtils.SetAlly(guildName, resolved, false);
                        result &= GuildUtils.SetAlly(resolved, guildName, false);
                        if (ZRoutedRpc.instance != null)
                        {
                            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TGW_BroadcastAllyRemoved", guildName, resolved);
                        }
                    }

                    if (result)
                    {
                        // The resolved list is only shown when the name expanded to more than one
                        // target.
                        string resolvedNote = resolvedTargets.Count > 1 ? " (resolved: " + string.Join(", ", resolvedTargets) + ")" : string.Empty;
                        args.Context.AddString($"Removed '{arg}' from allies for guild '{guildName}'" + resolvedNote + ".");
                        player.Message(MessageHud.MessageType.Center, $"Removed ally: {arg}");
                    }
                    else
                    {
                        args.Context.AddString($"Failed to remove '{arg}' from allies for guild '{guildName}'. Check logs for details.");
                        player.Message(MessageHud.MessageType.Center, $"Failed to remove ally: {arg}");
                    }
                }
                else
                {
                    // Any other action falls through to the usage line.
                    args.Context.AddString("Usage: guild_ally [add/remove/list/accept/deny] [PlayerOrGuildName]");
                }
            });
        }
    }
}
