/*
 * Shows a guild icon on the floating enemy HUD of any character whose TamedGuildMob has a guild
 * name, as a postfix on EnemyHud.ShowHud. It reads the non-public m_huds dictionary by reflection
 * and looks up the entry for the character. The entry's m_gui GameObject becomes the icon's
 * parent. The icon object is built once per HUD root and remembered through a GuildIconUiRefs
 * component, so later calls only refresh its size, config offset, sprite and enabled state. Each
 * step returns quietly when icons are switched off in config, the guild has no sprite, or a
 * reflected field or dictionary entry is missing.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TameGuildWars
{
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    public static class EnemyHudGuildIconPatch
    {
        /// <summary>
        /// This field is resolved once when the type is initialized. If it comes back null, the
        /// postfix does nothing at all.
        /// </summary>
        private static readonly FieldInfo HudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");

        /// <summary>
        /// This field is filled lazily from the runtime type of the first HUD value seen, because
        /// that type is only reachable through the dictionary values.
        /// </summary>
        private static FieldInfo HudGuiField;

        private static readonly Vector2 GuildIconSize = new Vector2(32f, 32f);

        private static void Postfix(EnemyHud __instance, Character c)
        {
            if (TameGuildWarsPlugin.ConfigShowGuildIcon.Value == TameGuildWarsPlugin.Toggle.Off)
            {
                return;
            }

            if (c == null)
            {
                return;
            }

            TamedGuildMob guildMob = c.GetComponent<TamedGuildMob>();
            if (guildMob == null || string.IsNullOrEmpty(guildMob.GuildName))
            {
                return;
            }

            Sprite guildIcon = GuildUtils.GetGuildIcon(guildMob.GuildName);
            if (guildIcon == null)
            {
                return;
            }

            if (HudsField == null)
            {
                return;
            }

            IDictionary huds = HudsField.GetValue(__instance) as IDictionary;
            // The dictionary is keyed by the character. A character that has no HUD entry yet is
            // skipped, and it can get an icon on a later call.
            if (huds == null || !huds.Contains(c))
            {
                return;
            }

            object hud = huds[c];
            if (hud == null)
            {
                return;
            }

            if (HudGuiField == null)
            {
                HudGuiField = hud.GetType().GetField("m_gui", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (HudGuiField == null)
            {
                return;
            }

            GameObject hudRoot = HudGuiField.GetValue(hud) as GameObject;
            if (hudRoot == null)
            {
                return;
            }

            GuildIconUiRefs guildIconUiRefs = hudRoot.GetComponent<GuildIconUiRefs>();
            // This marker component on the HUD root stops a second icon from being built on
            // repeated ShowHud calls. It also holds the rect and image, so no lookup by name is
            // needed.
            if (guildIconUiRefs == null)
            {
                GameObject iconObject = new GameObject("TGW_GuildIcon", typeof(RectTransform));
                iconObject.transform.SetParent(hudRoot.transform, false);
                RectTransform iconRect = iconObject.GetComponent<RectTransform>();
                Image iconImage = iconObject.AddComponent<Image>();
                iconImage.preserveAspect = true;
                guildIconUiRefs = hudRoot.AddComponent<GuildIconUiRefs>();
                guildIconUiRefs.RectTransform = iconRect;
                guildIconUiRefs.Image = iconImage;
                Shadow shadow = iconObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.75f);
                shadow.effectDistance = new Vector2(1f, -1f);
                Outline outline = iconObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.5f);
                outline.effectDistance = new Vector2(0.5f, 0.5f);
            }

            RectTransform rectTransform = guildIconUiRefs.RectTransform;
            if (rectTransform != null)
            {
                Vector2 offset = new Vector2(TameGuildWarsPlugin.ConfigGuildIconOffsetX.Value, TameGuildWarsPlugin.ConfigGuildIconOffsetY.Value);
                // Each value is compared before it is assigned, so the layout is written only when
                // the fixed 32x32 size or the configured offset differs from the current one.
                if (rectTransform.sizeDelta != GuildIconSize)
                {
                    rectTransform.sizeDelta = GuildIconSize;
                }

                if (rectTransform.anchoredPosition != offset)
                {
                    rectTransform.anchoredPosition = offset;
                }
            }

            Image image = guildIconUiRefs.Image;
            if (image != null)
            {
                // The sprite is swapped when the guild's icon changes. The image is switched on
                // whenever an icon exists, and this method never switches it off.
                if (image.sprite != guildIcon)
                {
                    image.sprite = guildIcon;
                }

                if (!image.enabled)
                {
                    image.enabled = true;
                }
            }
        }
    }
}
