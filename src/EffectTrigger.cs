/*
 * A named occasion on which effects roll. The registry subscribes Dispatch to each trigger that
 * an effect registers for and fires the static timed and round triggers itself; effects may keep
 * their own triggers. PickedUpItem is fired by a patch when the local player finishes picking up
 * an item.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace SchizoLC;

public sealed class EffectTrigger
{
    public static readonly EffectTrigger StartedLanding = new();
    public static readonly EffectTrigger Jumped = new();
    public static readonly EffectTrigger BecameAlone = new();
    public static readonly EffectTrigger FacilityAloneIntervalElapsed = new();
    public static readonly EffectTrigger MoonHalfMinuteElapsed = new();
    public static readonly EffectTrigger FacilityHalfMinuteElapsed = new();
    public static readonly EffectTrigger FacilityMinuteElapsed = new();
    public static readonly EffectTrigger OutdoorsMinuteElapsed = new();
    public static readonly EffectTrigger OutdoorsWalkingHalfMinuteElapsed = new();
    public static readonly EffectTrigger FacilityWalkingHalfMinuteElapsed = new();
    public static readonly EffectTrigger PickedUpItem = new();

    public event Action<EffectTrigger, EffectContext> Fired;

    public void Fire(EffectContext context) => Fired?.Invoke(this, context);

    internal static void InstallPatches(Harmony harmony) =>
        harmony.CreateClassProcessor(typeof(PickUpPatch)).Patch();

    /// <summary>
    /// An item put into a slot by the local player completes a pick-up.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SwitchToItemSlot))]
    private static class PickUpPatch
    {
        private static void Postfix(PlayerControllerB __instance, GrabbableObject fillSlotWithItem)
        {
            if (fillSlotWithItem != null && __instance == GameNetworkManager.Instance?.localPlayerController)
                PickedUpItem.Fire(new EffectContext(__instance));
        }
    }
}
