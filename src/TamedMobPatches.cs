/*
 * Attaches guild ownership to tamed creatures and drives their hover text, interaction, death
 * announcements, confusion and feeding reactions through Harmony patches. Taming, hovering or
 * interacting lazily adds a TamedGuildMob component. That component holds the tamer, guild,
 * obedience, confusion and stance state that the other patches read. One shared method builds the
 * hover text for creatures with a Tameable and for tamed characters without one. Interact reads
 * the held modifier keys to claim, change guild, cycle stance, lock orders or toggle decay.
 * DropItem tags an item with the dropper's guild and id, and OnConsumedItem reads that tag to
 * reassign or unsettle a creature.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace TameGuildWars
{
    [HarmonyPatch(typeof(Tameable))]
    public static class TamedMobPatches
    {
        /// <summary>
        /// Item custom-data key holding "guild:playerId" while an item is being dropped.
        /// </summary>
        private const string ZdoItemDropGuild = "TGW_Guild";

        /// <summary>
        /// This is the maximum distance, in world units, between the feeder and the creature for a
        /// tagged item to have any effect. It is compared against Vector3.Distance.
        /// </summary>
        private const int MaxConsumeGuildDist = 30;

        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise it removes every tag and
        /// trims the rest, so guild and player names are compared and shown without embedded
        /// markup. For example, '&lt;b&gt;Wolves&lt;/b&gt; ' becomes 'Wolves'.
        /// </summary>
        internal static string SanitizeGuildText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return RichTextTagRegex.Replace(value, string.Empty).Trim();
        }

        /// <summary>
        /// Returns null for a null or untamed character. Otherwise it returns the existing
        /// TamedGuildMob, or a newly added one, so callers can use the component straight away for
        /// any tamed character.
        /// </summary>
        private static TamedGuildMob EnsureGuildMobComponent(Character character)
        {
            if (character == null || !character.IsTamed())
            {
                return null;
            }

            TamedGuildMob component = character.GetComponent<TamedGuildMob>();
            if (component == null)
            {
                component = character.gameObject.AddComponent<TamedGuildMob>();
            }

            return component;
        }

        [HarmonyPatch("Tame")]
        [HarmonyPostfix]
        public static void TamePostfix(Tameable __instance)
        {
            // Claiming happens only when no tamer is recorded yet. The closest player within 20
            // units is taken as the tamer, and a player without a guild is recorded under the
            // literal 'No Guild'.
            if (__instance.m_character.IsTamed())
            {
                TamedGuildMob tamedGuildMob = EnsureGuildMobComponent(__instance.m_character);
                if (tamedGuildMob.TamerID == 0)
                {
                    Player closestPlayer = Player.GetClosestPlayer(__instance.transform.position, 20f);
                    if (closestPlayer != null)
                    {
                        string guildName = GuildUtils.GetPlayerGuildName(closestPlayer);
                        if (string.IsNullOrEmpty(guildName))
                        {
                            guildName = "No Guild";
                        }

                        tamedGuildMob.TryClaim(closestPlayer, guildName);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites only the first line of the hover text, the title, and appends status and
        /// key-prompt lines after the untouched remainder. When hasTameable is false (the Character
        /// patch), the command prompts, the decay toggle, the sync prompt and the debug text are
        /// all left out.
        /// </summary>
        private static void GetGuildHoverText(TamedGuildMob guildMob, bool hasTameable, ref string __result)
        {
            string sanitizedGuild = SanitizeGuildText(guildMob.GuildName);

            // With no newline the whole text is the title and the rest is empty. For example,
            // 'Wolf\n[E] Pet' splits into 'Wolf' and '\n[E] Pet'.
            int lineBreak = __result.IndexOf('\n');
            if (lineBreak == -1)
            {
                lineBreak = __result.Length;
            }

            string title = SanitizeGuildText(__result.Substring(0, lineBreak));
            string rest = __result.Substring(lineBreak);

            if (!string.IsNullOrEmpty(sanitizedGuild))
            {
                // This uses the same coloring rule for the guild tag as the hover-name patch: same
                // guild, then allied in either direction, then orange.
                string localGuild = (Player.m_localPlayer ? SanitizeGuildText(GuildUtils.GetPlayerGuildName(Player.m_localPlayer)) : "");
                string color = "orange";
                if (sanitizedGuild == localGuild)
                {
                    color = "#00BFFF";
                }
                else if (GuildUtils.IsAlly(localGuild, sanitizedGuild) || GuildUtils.IsAlly(sanitizedGuild, localGuild))
                {
                    color = "#FFC0CB";
                }

                title = "<color=" + color + ">" + sanitizedGuild + "</color> " + title;
            }

            // Confusion above 0 and up to 50 shows 'Dazed'. Above 50 it shows 'Confused' in its
            // own color. CeilToInt rounds up, so 12.3 is shown as 13%.
            if (guildMob.Confusion > 0f)
            {
                if (guildMob.Confusion > 50f)
                {
                    title = $"<color=#ff00ff>{title} (Confused {Mathf.CeilToInt(guildMob.Confusion)}%)</color>";
                }
                else
                {
                    title = $"{title} (Dazed {Mathf.CeilToInt(guildMob.Confusion)}%)";
                }
            }

            // The result is assigned here so that the text is complete even when the unclaimed
            // branch below does not rewrap the title.
            __result = title + rest;

            long localPlayerId = (Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L);
            long tamerID = guildMob.TamerID;
            float obedience = guildMob.Obedience;
            string guildName = guildMob.GuildName;

            // For an unclaimed creature, the whole title is wrapped once more in the unclaimed
            // color, guild tag and confusion suffix included.
            if (tamerID == 0)
            {
                title = "<color=#ADFF2F>" + title + "</color>";
                __result = title + rest;
            }

            // This is the claimable state: either no tamer is recorded or obedience has broken.
            // Obedience is printed only when it is still above zero, which inside this branch
            // means an unclaimed creature.
            if (tamerID == 0 || obedience <= 0f)
            {
                if (obedience > 0f)
                {
                    __result += $"\n<color=yellow>Obedience: {Mathf.CeilToInt(obedience)}%</color>";
                }

                // The claim prompt appears only for an unclaimed creature or for the former tamer
                // of a broken one. Any other player sees the tamer's name instead.
                bool canClaim = tamerID == 0 || tamerID == localPlayerId;
                if (canClaim)
                {
                    // The raw guild name decides between the two lines, so a player without a
                    // guild is told to join one. This matches InteractPrefix, which refuses to
                    // claim under 'No Guild'.
                    if (!string.IsNullOrEmpty(GuildUtils.GetPlayerGuildName(Player.m_localPlayer)))
                    {
                        __result += "\n[<color=yellow><b>Alt + E</b></color>] Claim for Guild";
                    }
                    else
                    {
                        __result += "\nJoin a Guild to Claim";
                    }
                }
                else if (!string.IsNullOrEmpty(guildMob.TamerName))
                {
                    __result += "\nTamer: " + guildMob.TamerName + " (Obedience Broken)";
                }
            }
            else
            {
                string playerGuild = GuildUtils.GetPlayerGuildName(Player.m_localPlayer);
                // IsSameGuild is only asked about a non-empty guild name.
                bool sameGuild = !string.IsNullOrEmpty(playerGuild) && guildMob.IsSameGuild(playerGuild);
                if (!string.IsNullOrEmpty(guildMob.TamerName))
                {
                    __result += "\nTamer: " + guildMob.TamerName;
                }

                __result += $"\nObedience: {Mathf.CeilToInt(obedience)}%";

                if (!hasTameable)
                {
                    return;
                }

                // Stance and order prompts appear for guildmates and for the tamer. The lock
                // prompt appears for the tamer only, mirroring the keys handled in InteractPrefix.
                bool canCommand = sameGuild || tamerID == localPlayerId;
                if (canCommand)
                {
                    // The '(Locked)' suffix shows only while obedience remains. The tamer's lock
                    // prompt reflects the lock flag regardless of obedience.
                    string lockedSuffix = ((guildMob.CommandLocked && obedience > 0f) ? " <color=red>(Locked)</color>" : "");
                    __result += $"\nStance: <color=yellow>{guildMob.Stance}</color>{lockedSuffix}";
                    __result += "\n[<color=yellow><b>Alt + E</b></color>] Cycle Orders";
                    if (tamerID == localPlayerId)
                    {
                        __result = __result + "\n[<color=yellow><b>Ctrl + E</b></color>] " + (guildMob.CommandLocked ? "Unlock" : "Lock") + " Orders";
                    }
                }

                // The decay toggle line appears whenever the local player has the no-cost cheat
                // active, independent of the ownership checks above.
                if (Player.m_localPlayer && Player.m_localPlayer.NoCostCheat())
                {
                    __result = __result + "\n[<color=yellow><b>O + E</b></color>] " + (guildMob.SkipDecay ? "Enable" : "Disable") + " Obedience Decay";
                }

                // This prompt appears when the local player is the tamer, has a guild, and that
                // guild's raw name differs from the creature's. A plain E press in InteractPrefix
                // then performs the change.
                if (tamerID == localPlayerId && !string.IsNullOrEmpty(playerGuild) && playerGuild != guildName)
                {
                    __result += "\n[<color=yellow><b>E</b></color>] Sync to Current Guild";
                }

                string debugHoverText = guildMob.GetDebugHoverText();
                if (!string.IsNullOrEmpty(debugHoverText))
                {
                    __result += debugHoverText;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static void CharacterHoverTextPostfix(Character __instance, ref string __result)
        {
            // Only tamed characters without a Tameable are handled here. Creatures that have one
            // are handled by GetHoverTextPostfix, so the text is not rewritten twice.
            if (!__instance.IsTamed() || (bool)__instance.GetComponent<Tameable>())
            {
                return;
            }

            TamedGuildMob tamedGuildMob = EnsureGuildMobComponent(__instance);
            if (tamedGuildMob != null)
            {
                GetGuildHoverText(tamedGuildMob, false, ref __result);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("GetHoverText")]
        public static void GetHoverTextPostfix(Tameable __instance, ref string __result)
        {
            if (!__instance.m_character.IsTamed())
            {
                return;
            }

            TamedGuildMob tamedGuildMob = EnsureGuildMobComponent(__instance.m_character);
            if (tamedGuildMob != null)
            {
                GetGuildHoverText(tamedGuildMob, true, ref __result);
            }
        }

        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        public static bool InteractPrefix(Tameable __instance, Humanoid user, bool hold, bool alt)
        {
            // A false return skips the game's Interact, and a true return lets it run. Held
            // interactions go straight to the game's handler.
            if (hold)
            {
                return true;
            }

            Player player = user as Player;
            if (player == null || !__instance.m_character.IsTamed())
            {
                return true;
            }

            TamedGuildMob tamedGuildMob = EnsureGuildMobComponent(__instance.m_character);
            if (tamedGuildMob != null)
            {
                long playerID = player.GetPlayerID();
                long tamerID = tamedGuildMob.TamerID;
                float obedience = tamedGuildMob.Obedience;
                string guildName = GuildUtils.GetPlayerGuildName(player);
                if (string.IsNullOrEmpty(guildName))
                {
                    guildName = "No Guild";
                }

                // A broken creature owned by someone else refuses any interaction. Otherwise,
                // Alt+E with a real guild claims it. If Alt is not held or TryClaim fails, control
                // falls through to the end and the game's Interact runs.
                if (tamerID == 0L || obedience <= 0f)
                {
                    if (tamerID != 0L && tamerID != playerID)
                    {
                        if (!hold)
                        {
                            player.Message(MessageHud.MessageType.Center, "This beast is wild, but belongs to another.");
                        }

                        return false;
                    }

                    if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && guildName != "No Guild" && tamedGuildMob.TryClaim(player, guildName))
                    {
                        player.Message(MessageHud.MessageType.Center, "Mob claimed for guild: " + guildName);
                        return false;
                    }
                }
                else if (tamerID == playerID && guildName != tamedGuildMob.GuildName && guildName != "No Guild")
                {
                    // When the game reports an alternate interaction, the original Interact runs
                    // instead. Otherwise a plain E press moves the creature to the tamer's current
                    // guild.
                    if (alt)
                    {
                        return true;
                    }

                    if (tamedGuildMob.TryChangeGuild(player, guildName))
                    {
                        player.Message(MessageHud.MessageType.Center, "Mob updated to guild: " + guildName);
                        return false;
                    }
                }
                else if (tamerID == playerID || tamedGuildMob.IsSameGuild(guildName))
                {
                    // In this branch the alt parameter defers to the game. The physical Alt, Ctrl
                    // and O keys are read directly from Input below, and each handled action
                    // blocks the original Interact.
                    if (alt)
                    {
                        return true;
                    }

                    if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && !hold)
                    {
                        tamedGuildMob.CycleStance(player);
                        return false;
                    }

                    if (tamerID == playerID && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && !hold)
                    {
                        tamedGuildMob.ToggleCommandLock(player);
                        return false;
                    }

                    // Toggling decay needs the O key together with the no-cost cheat.
                    if (Input.GetKey(KeyCode.O) && player.NoCostCheat() && !hold)
                    {
                        tamedGuildMob.ToggleSkipDecay(player);
                        return false;
                    }

                    // A plain press with no modifier only plays the pet effect, if one is set. It
                    // never reaches the game's Interact.
                    if (!hold)
                    {
                        if (__instance.m_petEffect != null)
                        {
                            __instance.m_petEffect.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1);
                        }

                        return false;
                    }

                    return true;
                }
                else if (tamerID != 0L && obedience > 0f)
                {
                    // Anyone else facing an owned creature that still obeys is refused with a
                    // message.
                    if (!hold)
                    {
                        player.Message(MessageHud.MessageType.Center, "This beast belongs to another.");
                    }

                    return false;
                }
            }

            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        public static void OnDeathPostfix(Character __instance)
        {
            // Announces the death of a guild creature to the guild chat. Config can switch this
            // off.
            if (TameGuildWarsPlugin.ConfigDeathNotifications.Value == TameGuildWarsPlugin.Toggle.Off)
            {
                return;
            }

            TamedGuildMob component = __instance.GetComponent<TamedGuildMob>();
            if (component == null || string.IsNullOrEmpty(component.GuildName))
            {
                return;
            }

            // Only creatures of level 3 or higher are announced. Stars are computed as level minus
            // one, so level 3 reads as '2 Star'.
            if (__instance.GetLevel() < 3)
            {
                return;
            }

            // The last hit is read from the TamedGuildMob. Without it the killer is unknown and
            // nothing is posted.
            HitData lastHit = component.m_lastHit;
            if (lastHit == null)
            {
                return;
            }

            Character attacker = lastHit.GetAttacker();
            if (attacker == null || !attacker.IsPlayer())
            {
                return;
            }

            Player player = attacker as Player;
            string killerGuild = GuildUtils.GetPlayerGuildName(player);
            // Kills by a member of the owning guild are not announced. This comparison uses the
            // raw names before any sanitizing.
            if (!string.IsNullOrEmpty(killerGuild) && killerGuild == component.GuildName)
            {
                return;
            }

            string victimGuild = SanitizeGuildText(component.GuildName);
            string mobName = Localization.instance.Localize(__instance.m_name);
            string playerName = SanitizeGuildText(player.GetPlayerName());
            // A killer with no guild, or recorded as 'No Guild', is named only as 'a lone
            // warrior'. Any other killer is shown as '<Guild> Name'.
            string killerLabel = ((string.IsNullOrEmpty(killerGuild) || killerGuild == "No Guild") ? "a lone warrior" : ("<" + SanitizeGuildText(killerGuild) + "> " + playerName));
            int stars = __instance.GetLevel() - 1;
            string[] messages = new string[5]
            {
            $"<color=red>GUILD WAR:</color> Our vanguard {mobName} ({stars} Star) has been slain by {killerLabel}!",
            $"<color=red>GUILD WAR:</color> High-value target {mobName} ({stars} Star) was taken down by {killerLabel}!",
            $"<color=red>GUILD WAR:</color> A dark day for {victimGuild}! Our {stars} Star {mobName} fell to {killerLabel}!",
            $"<color=red>GUILD WAR:</color> {killerLabel} has eliminated a {stars} Star {mobName} belonging to {victimGuild}!",
            $"<color=red>GUILD WAR:</color> {victimGuild}'s {stars} Star {mobName} was crushed by {killerLabel}!"
            };

            // One of the five templates is picked uniformly. Random.Range with int arguments
            // excludes the upper bound.
            string message = messages[Random.Range(0, messages.Length)];

            // Among the guild members returned by Player.GetAllPlayers, only the elected client
            // posts, so the message goes out once per guild.
            if (IsLocalGuildDeathAnnouncer(component.GuildName))
            {
                TameGuildWarsPlugin.SendGuildChatInput(message);
            }
        }

        /// <summary>
        /// Elects the guild member with the lowest non-zero player id, matching guild names
        /// case-insensitively, and returns true only on that member's client. For example, if the
        /// local id is 500 and guildmates have ids 300 and 0, the lowest becomes 300, so the local
        /// client stays silent.
        /// </summary>
        private static bool IsLocalGuildDeathAnnouncer(string guildName)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(guildName))
            {
                return false;
            }

            if (!string.Equals(GuildUtils.GetPlayerGuildName(player), guildName, global::System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            long playerID = player.GetPlayerID();
            long lowestId = playerID;
            foreach (Player otherPlayer in Player.GetAllPlayers())
            {
                if (otherPlayer != null && string.Equals(GuildUtils.GetPlayerGuildName(otherPlayer), guildName, global::System.StringComparison.OrdinalIgnoreCase))
                {
                    long otherId = otherPlayer.GetPlayerID();
                    if (otherId != 0L && otherId < lowestId)
                    {
                        lowestId = otherId;
                    }
                }
            }

            return playerID == lowestId;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static void AoeConfusionPatch(Aoe __instance, Collider collider)
        {
            // Only AoE objects whose name contains one of the confusion-bomb tags take part.
            if (!TryGetConfusionRange(__instance.gameObject.name, out float minConfusion, out float maxConfusion))
            {
                return;
            }

            ZNetView aoeView = __instance.GetComponent<ZNetView>();
            // Clients that hold a valid view but do not own the AoE return early, so they do not
            // add confusion as well.
            if (aoeView != null && aoeView.IsValid() && !aoeView.IsOwner())
            {
                return;
            }

            Character target = collider.GetComponentInParent<Character>();
            // The target must be tamed and have a TamedGuildMob. Bosses qualify only when boss
            // confusion is switched on in config.
            if (target != null && target.IsTamed() && (TameGuildWarsPlugin.ConfigAllowBossConfusion.Value == TameGuildWarsPlugin.Toggle.On || !target.IsBoss()) && target.GetComponent<TamedGuildMob>() != null)
            {
                // The amount is rolled within the bomb's range and reduced by the health-based
                // resistance, then sent to every peer. For example, a roll of 40 against a
                // resistance of 0.25 sends 30.
                float confusion = Random.Range(minConfusion, maxConfusion);
                float healthBasedConfusionResistance = GetHealthBasedConfusionResistance(target);
                float appliedConfusion = confusion * (1f - healthBasedConfusionResistance);
                ZNetView targetView = target.GetComponent<ZNetView>();
                if (targetView != null && targetView.IsValid())
                {
                    targetView.InvokeRPC(ZNetView.Everybody, "RPC_TGW_AddConfusion", appliedConfusion);
                }
            }
        }

        /// <summary>
        /// Resistance rises with max health, from 0 at the min threshold to the configured maximum
        /// at the max threshold. It then shrinks as current health falls, down to the low-health
        /// multiplier at zero health. Example: thresholds 100 and 1100, max 0.8, multiplier 0.5,
        /// and a 600-health creature at half health. The base is 0.5 × 0.8 = 0.4, the factor is
        /// Lerp(0.5, 1, 0.5) = 0.75, and the result is 0.3.
        /// </summary>
        private static float GetHealthBasedConfusionResistance(Character character)
        {
            float maxHealth = character.GetMaxHealth();
            if (maxHealth <= 0f)
            {
                return 0f;
            }

            float minHealthThreshold = TameGuildWarsPlugin.ConfigConfusionResistanceMinHealth.Value;
            float maxHealthThreshold = TameGuildWarsPlugin.ConfigConfusionResistanceMaxHealth.Value;
            // This keeps the InverseLerp range non-empty when the configured thresholds are equal
            // or reversed.
            if (maxHealthThreshold <= minHealthThreshold)
            {
                maxHealthThreshold = minHealthThreshold + 1f;
            }

            float maxResistance = Mathf.Clamp01(TameGuildWarsPlugin.ConfigConfusionResistanceMaxValue.Value);
            float lowHealthMultiplier = Mathf.Clamp01(TameGuildWarsPlugin.ConfigConfusionResistanceLowHealthMultiplier.Value);
            float baseResistance = Mathf.InverseLerp(minHealthThreshold, maxHealthThreshold, maxHealth) * maxResistance;
            float t = Mathf.Clamp01(character.GetHealth() / maxHealth);
            float healthFactor = Mathf.Lerp(lowHealthMultiplier, 1f, t);
            return Mathf.Clamp01(baseResistance * healthFactor);
        }

        private static bool TryGetConfusionRange(string aoeName, out float minConfusion, out float maxConfusion)
        {
            minConfusion = 0f;
            maxConfusion = 0f;
            if (string.IsNullOrEmpty(aoeName))
            {
                return false;
            }

            // The name is lowercased before matching. Tags are tested from bomb 3 down to bomb 1,
            // and the first tag found wins. A name with no tag returns false with both outputs
            // zeroed.
            string lowerName = aoeName.ToLowerInvariant();
            if (lowerName.Contains("tgw_confusionbomb3"))
            {
                return GetConfiguredConfusionRange(TameGuildWarsPlugin.ConfigConfusionBomb3Min.Value, TameGuildWarsPlugin.ConfigConfusionBomb3Max.Value, out minConfusion, out maxConfusion);
            }

            if (lowerName.Contains("tgw_confusionbomb2"))
            {
                return GetConfiguredConfusionRange(TameGuildWarsPlugin.ConfigConfusionBomb2Min.Value, TameGuildWarsPlugin.ConfigConfusionBomb2Max.Value, out minConfusion, out maxConfusion);
            }

            if (lowerName.Contains("tgw_confusionbomb1"))
            {
                return GetConfiguredConfusionRange(TameGuildWarsPlugin.ConfigConfusionBomb1Min.Value, TameGuildWarsPlugin.ConfigConfusionBomb1Max.Value, out minConfusion, out maxConfusion);
            }

            return false;
        }

        /// <summary>
        /// Both bounds are clamped to 0..100 and swapped if reversed, so min 60 and max 20 become
        /// 20..60. It returns false when the max is 0, so a bomb configured to zero is ignored.
        /// </summary>
        private static bool GetConfiguredConfusionRange(float configuredMin, float configuredMax, out float minConfusion, out float maxConfusion)
        {
            minConfusion = Mathf.Clamp(configuredMin, 0f, 100f);
            maxConfusion = Mathf.Clamp(configuredMax, 0f, 100f);
            if (maxConfusion < minConfusion)
            {
                float swap = minConfusion;
                minConfusion = maxConfusion;
                maxConfusion = swap;
            }

            return maxConfusion > 0f;
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyPrefix]
        private static void SetItemGuild(Humanoid __instance, ItemDrop.ItemData item, int amount)
        {
            // Only players dropping a non-zero amount are tagged, and only when they have a guild.
            // The tag value has the form 'guild:playerId'.
            if (amount == 0)
            {
                return;
            }

            Player player = __instance as Player;
            if (!player)
            {
                return;
            }

            string playerGuildName = GuildUtils.GetPlayerGuildName(player);
            if (!string.IsNullOrEmpty(playerGuildName))
            {
                // The old key is removed first so that Add never meets a tag left over from an
                // earlier drop.
                item.m_customData.Remove(ZdoItemDropGuild);
                item.m_customData.Add(ZdoItemDropGuild, playerGuildName + ":" + player.GetPlayerID());
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static void RemoveItemGuild(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The tag is removed from this ItemData only when DropItem reports success. After a
            // failed drop the tag set by the prefix remains.
            if (__result)
            {
                item.m_customData.Remove(ZdoItemDropGuild);
            }
        }

        [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
        [HarmonyPostfix]
        private static void AdjustGuildObedience(ItemDrop item, Tameable __instance)
        {
            // Acts only on creatures with a TamedGuildMob that consume a tagged item.
            TamedGuildMob component = __instance.GetComponent<TamedGuildMob>();
            if (component == null || !item.m_itemData.m_customData.TryGetValue(ZdoItemDropGuild, out var value))
            {
                return;
            }

            // The tag must split into exactly two parts. A guild name that itself contains ':'
            // yields more parts, and the item is then ignored.
            string[] parts = value.Split(':');
            if (parts.Length != 2)
            {
                return;
            }

            float obedience = component.Obedience;
            string guildName = component.GuildName;
            bool sameGuild = parts[0] == guildName;
            // Nothing happens when the creature still obeys and the feeder's guild matches. Every
            // other case needs a parseable feeder id.
            if (!(obedience > 0f && sameGuild))
            {
                Character character = __instance.m_character;
                if (!long.TryParse(parts[1], out var feederId))
                {
                    return;
                }

                Player feeder = Player.GetAllPlayers().Find(c => feederId == c.GetPlayerID());
                // The feeder must be among the players from GetAllPlayers and stand within
                // MaxConsumeGuildDist of the creature.
                if (feeder == null || !(Vector3.Distance(feeder.transform.position, character.transform.position) <= MaxConsumeGuildDist))
                {
                    return;
                }

                // A broken creature tries to switch its tamer to the feeder. A creature that still
                // obeys, fed by another guild, gets RPC_ObedienceDrop sent to everybody.
                if (obedience <= 0f)
                {
                    TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo($"plr {feederId} attempting change tamerID");
                    component.TryChangeTamer(feeder);
                }
                else if (!sameGuild)
                {
                    __instance.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_ObedienceDrop");
                }
            }
        }

        /// <summary>
        /// The non-greedy pattern removes each tag separately, so
        /// '&lt;color=red&gt;A&lt;/color&gt;' gives 'A'. A lone '&lt;' with no closing '&gt;' is
        /// kept.
        /// </summary>
        private static readonly Regex RichTextTagRegex = new Regex("<.*?>", RegexOptions.Compiled);
    }
}
