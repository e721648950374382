// Stand-in for the PortablePals mod's API: the three calls that the plugin patches when the mod
// is present.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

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
            if (customData.TryGetValue("level", out string level))
            {
                character.SetLevel(int.Parse(level));
            }
        }
    }
}
