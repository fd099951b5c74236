using GameNetcodeStuff;
using HarmonyLib;
using Lc.Common;

namespace Lifeline.Patches;

/// <summary>
/// The game's own moments that a session follows, on every machine: a player's death, before and after
/// the game processes it, and the end of a round.
/// </summary>
[HarmonyPatch]
static class GamePatches
{
    // The owner's own machine runs KillPlayer; every other machine hears of the death through the RPC.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    [HarmonyPrefix]
    static void BeforeOwnDeath(PlayerControllerB __instance) => Before(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    [HarmonyPostfix]
    static void AfterOwnDeath(PlayerControllerB __instance) => After(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayerClientRpc))]
    [HarmonyPrefix]
    static void BeforeOtherDeath(PlayerControllerB __instance) => Before(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayerClientRpc))]
    [HarmonyPostfix]
    static void AfterOtherDeath(PlayerControllerB __instance) => After(__instance);

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
    [HarmonyPostfix]
    static void RoundOver() => ReflectionGuard.Run("Lifeline.RoundOver", Session.OnRoundOver);

    // A failure here must not break the game's own death handling.
    static void Before(PlayerControllerB p) =>
        ReflectionGuard.Run("Lifeline.Death", () => Session.BeforeDeath((int)p.playerClientId));

    static void After(PlayerControllerB p) =>
        ReflectionGuard.Run("Lifeline.Death", () => Session.OnDeath((int)p.playerClientId));
}
