/*
 * The player's inventory as the effects see it: whether a drop is under way, and the methods that
 * change the held item or the slots.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;

namespace SchizoLC;

internal static class Inventory
{
    internal static bool IsThrowingOrWaitingToDrop(PlayerControllerB player) => player.throwingObject;

    internal static IEnumerable<MethodBase> GetChangeMethods()
    {
        yield return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.SwitchToItemSlot));
        yield return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DiscardHeldObject));
    }
}
