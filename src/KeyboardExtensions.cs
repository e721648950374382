/*
 * Checks a BepInEx KeyboardShortcut against Unity's Input: the main key pressed this frame, or
 * held, with every modifier held. A main key of None never matches.
 */
#region

using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

#endregion

namespace TameGuildWars;

public static class KeyboardExtensions
{
    public static bool IsKeyDown(this KeyboardShortcut shortcut)
    {
        return shortcut.MainKey is not KeyCode.None && Input.GetKeyDown(shortcut.MainKey) &&
               shortcut.Modifiers.All(Input.GetKey);
    }

    public static bool IsKeyHeld(this KeyboardShortcut shortcut)
    {
        return shortcut.MainKey is not KeyCode.None && Input.GetKey(shortcut.MainKey) &&
               shortcut.Modifiers.All(Input.GetKey);
    }
}
