// Stand-in for the PortablePals mod: the three API calls that the plugin patches, and the mod's
// own capture (into a pal stone's data) and release (the creature made again from that data).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PortablePals
{
    public static class API
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanCapture(Character character, Player player) => character != null && character.IsTamed() && !character.IsDead();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveDataToPalStone(Character character, Dictionary<string, string> customData)
        {
            customData["level"] = character.GetLevel().ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReleaseCreature_PostAwake(Character character, Dictionary<string, string> customData)
        {
            character.SetLevel(int.Parse(customData["level"]));
        }

        /// <summary>Captures a creature into a pal stone's data; null when it may not be captured.</summary>
        public static Dictionary<string, string> Capture(Character character, Player player)
        {
            if (!CanCapture(character, player))
            {
                return null;
            }

            Dictionary<string, string> stone = new() { ["prefab"] = character.name.Replace("(Clone)", "") };
            SaveDataToPalStone(character, stone);
            Object.Destroy(character.gameObject);
            return stone;
        }

        /// <summary>Makes the creature again from a pal stone's data; it wakes tamed, as a loaded tame does.</summary>
        public static Character Release(Dictionary<string, string> stone, Vector3 position)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(stone["prefab"]);
            prefab.SetActive(false);
            GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
            prefab.SetActive(true);
            Character character = go.GetComponent<Character>();
            character.SetTamed(true);
            go.SetActive(true);
            ReleaseCreature_PostAwake(character, stone);
            return character;
        }
    }
}
