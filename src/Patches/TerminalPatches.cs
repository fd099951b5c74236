using System;
using HarmonyLib;
using Lc.Common;

namespace Lifeline.Patches;

/// <summary>
/// "defib" and "defib buy" at the terminal; every other line goes to the game as before.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
static class TerminalPatches
{
    static bool Prefix(Terminal __instance, ref TerminalNode __result)
    {
        // The typed line is the last textAdded characters of the screen, as the game reads it.
        var screen = __instance.screenText.text;
        var typed = screen.Substring(screen.Length - Math.Min(__instance.textAdded, screen.Length));
        var words = typed.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0] != "defib" || words.Length > 2 || (words.Length == 2 && words[1] != "buy"))
            return true;

        var text = ReflectionGuard.Run("Lifeline.Terminal", () => Session.DefibCommand(words.Length == 2), null);
        if (text == null)
            return true;
        __result = UnityEngine.ScriptableObject.CreateInstance<TerminalNode>();
        __result.displayText = text + "\n\n";
        __result.clearPreviousText = true;
        return false;
    }
}
