/*
 * Input patches: the local player's jump input is refused while an AlmostHere or Height run
 * carries that player.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace SchizoLC;

[HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
internal static class Input
{
    private static bool Prefix(PlayerControllerB __instance) =>
        !AlmostHereEffect.BlocksJump(__instance) && !HeightEffect.BlocksJump(__instance);
}
