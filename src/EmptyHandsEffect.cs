/*
 * Fakes the loss of the held item on the local client. Activate only records player, item and
 * slot, and schedules the hide one to two real seconds later. LateUpdate drives the rest: it hides
 * the renderers, the slot and two-handed icons and the control tips, and plays the drop sound.
 * After three seconds, or as soon as the player stops holding the same item in the same slot, it
 * puts everything back. While the item is hidden, Harmony prefixes drop scrolling, utility-slot,
 * discard, grab, inspect and item-use input, and any inventory change ends the effect at once. The
 * static _active names the single running instance, which those prefixes read.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SchizoLC;

/// <summary>
/// Client-local held-item presentation.  Nothing is destroyed, transferred or
/// dropped; the native inventory remains untouched.  While the item is hidden,
/// inventory inputs are locked.
/// </summary>
internal sealed class EmptyHandsEffect : EffectModule, IEffect<EffectContext>
{
    /// <summary>
    /// Slot number meaning the utility slot rather than an ItemSlots index; TryGetSlot and HideItem
    /// map it to ItemOnlySlot and the utility icon.
    /// </summary>
    private const int UtilitySlot = 50;
    private const float HiddenDuration = 3f;
    private static EmptyHandsEffect _active;
    /// <summary>
    /// The body animator's bool is forced true while hidden and restored afterwards.
    /// </summary>
    private static readonly int CancelHolding =
        Animator.StringToHash("cancelHolding");

    /// <summary>
    /// Holds only the renderers this effect switched off, so restoring leaves renderers that were
    /// already off alone.
    /// </summary>
    private readonly List<Renderer> _hiddenRenderers = new();

    private PlayerControllerB _player;
    private GrabbableObject _item;
    private int _slot;
    private double _nextChange;
    private HUDManager _hud;
    private Graphic _icon;
    private Graphic _twoHandedIcon;
    /// <summary>
    /// Alphas saved before hiding; 0 when the icon is missing.
    /// </summary>
    private float _iconAlpha;
    private float _twoHandedIconAlpha;
    private Animator _bodyAnimator;
    private bool _cancelHolding;
    /// <summary>
    /// True from HideItem until Deactivate; the input prefixes block only in this state.
    /// </summary>
    private bool _hidden;

    public override void Register(EffectRegistry registry)
    {
        registry.Register(
            "EmptyHands", EffectTrigger.PickedUpItem, EffectRegistry.EffectImpact.Low,
            3f, TryPrepare, this);
    }

    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(ScrollPatch)).Patch();
        harmony.CreateClassProcessor(typeof(UtilitySlotPatch)).Patch();
        harmony.CreateClassProcessor(typeof(DiscardInputPatch)).Patch();
        harmony.CreateClassProcessor(typeof(GrabPatch)).Patch();
        harmony.CreateClassProcessor(typeof(InventoryChangePatch)).Patch();
        harmony.CreateClassProcessor(typeof(InspectPatch)).Patch();
        harmony.CreateClassProcessor(typeof(ItemUsePatch)).Patch();
    }

    private bool TryPrepare(EffectContext context, out EffectContext prepared)
    {
        prepared = context;
        var player = context.Player;
        // Refuses while already hidden, and, unless forced, while this same item is already being
        // watched.
        if (_hidden ||
            (!context.IsForced && _active != null &&
             _item == player.currentlyHeldObjectServer) ||
            player.isPlayerDead || !player.isPlayerControlled ||
            HUDManager.Instance == null ||
            player.currentlyHeldObjectServer == null) return false;

        var heldItem = player.currentlyHeldObjectServer;
        // The held item must sit in the current slot, utility slot included, so the icon HideItem
        // picks belongs to it.
        return heldItem == TryGetSlot(player, player.currentItemSlot);
    }

    public void Activate(EffectContext context)
    {
        _player = context.Player;
        _item = _player.currentlyHeldObjectServer;
        _slot = _player.currentItemSlot;
        // Nothing visible changes until this moment, 1 to 2 real seconds after the trigger.
        _nextChange = Time.realtimeSinceStartupAsDouble + UnityEngine.Random.Range(1f, 2f);
        _active = this;
    }

    public override void LateUpdate()
    {
        if (!ReferenceEquals(_active, this)) return;
        var player = _player;
        var round = StartOfRound.Instance;
        // Death, losing the item, the round ending, or a HUD replaced while hidden all end the
        // effect and restore what was hidden.
        if (player == null || _item == null || player.isPlayerDead ||
            !player.isPlayerControlled || round == null ||
            !round.shipHasLanded || round.shipIsLeaving ||
            !StillHoldingItem(player) ||
            (_hidden && (_hud == null || _hud != HUDManager.Instance)))
        {
            Deactivate();
            return;
        }
        if (Time.realtimeSinceStartupAsDouble < _nextChange) return;
        // Reaching _nextChange while hidden means the hidden period is over.
        if (_hidden)
        {
            Deactivate();
            return;
        }
        // An item mid-grab, in use, inspected, being thrown, or jetpack controls cancel the effect
        // instead of hiding during the action.
        if (player.isGrabbingObjectAnimation || player.activatingItem ||
            player.IsInspectingItem || Inventory.IsThrowingOrWaitingToDrop(player) ||
            player.jetpackControls || player.disablingJetpackControls ||
            (_item.itemProperties.holdButtonUse && _item.isBeingUsed))
        {
            Deactivate();
            return;
        }
        HideItem(player, _item);
    }

    private void HideItem(PlayerControllerB player, GrabbableObject item)
    {
        var hud = HUDManager.Instance;
        if (hud == null) { Deactivate(); return; }
        _hud = hud;
        var icons = hud.itemSlotIcons;
        // Slot 50 uses the utility icon; other slots index itemSlotIcons, giving null when out of
        // range.
        _icon = _slot == UtilitySlot ? hud.itemOnlySlotIcon :
            icons != null && _slot >= 0 && _slot < icons.Length ? icons[_slot] : null;
        _twoHandedIcon = hud.holdingTwoHandedItem;
        _bodyAnimator = player.playerBodyAnimator;
        _hidden = true;
        // From here _nextChange marks when LateUpdate ends the hidden state.
        _nextChange = Time.realtimeSinceStartupAsDouble + HiddenDuration;

        if (_bodyAnimator != null)
        {
            // The prior value is saved so RestorePresentation can put it back.
            _cancelHolding = _bodyAnimator.GetBool(CancelHolding);
            _bodyAnimator.SetBool(CancelHolding, true);
        }
        _iconAlpha = HideIcon(_icon);
        _twoHandedIconAlpha = HideIcon(_twoHandedIcon);
        // Tips are cleared so the hidden item shows none; RefreshControlTips rebuilds them
        // afterwards.
        hud.ClearControlTips();
        // Unlike world.SetActive(false), this suppresses only the item's visual
        // and preserves its spatial audio.  Re-enable only this local view.
        foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers already forced off are skipped so restoring never turns them on.
            if (renderer.forceRenderingOff) continue;
            renderer.forceRenderingOff = true;
            _hiddenRenderers.Add(renderer);
        }
        // Plays locally through the player's item audio; skipped when either the source or the
        // clip is missing.
        if (player.itemAudio != null && item.itemProperties.dropSFX != null)
        {
            player.itemAudio.PlayOneShot(item.itemProperties.dropSFX);
        }
    }

    public void Deactivate()
    {
        if (!ReferenceEquals(_active, this)) return;
        // Player and HUD are copied before the fields are cleared, since RefreshControlTips still
        // needs them.
        var player = _player;
        var hud = _hud;
        var restoreControls = _hidden;
        // Cleared before restoring, so the input prefixes stop blocking from this point.
        _active = null;
        if (restoreControls) RestorePresentation();
        _player = null;
        _item = null;
        _hud = null;
        _bodyAnimator = null;
        _icon = null;
        _twoHandedIcon = null;
        _hidden = false;
        // Tips are rebuilt last, once _hidden is false, to match whatever the player holds now.
        if (restoreControls) RefreshControlTips(player, hud);
    }

    private void RestorePresentation()
    {
        foreach (var renderer in _hiddenRenderers)
        {
            if (renderer != null) renderer.forceRenderingOff = false;
        }
        _hiddenRenderers.Clear();
        RestoreIcon(_icon, _iconAlpha);
        RestoreIcon(_twoHandedIcon, _twoHandedIconAlpha);
        // Restores only while the flag is still true; a value other code already cleared is kept.
        if (_bodyAnimator != null && _bodyAnimator.GetBool(CancelHolding))
        {
            _bodyAnimator.SetBool(CancelHolding, _cancelHolding);
        }
    }

    private static void RefreshControlTips(
        PlayerControllerB player, HUDManager hud)
    {
        // Does nothing when the player died or the HUD was replaced.
        if (player == null || player.isPlayerDead || hud == null ||
            hud != HUDManager.Instance) return;
        var heldItem = player.currentlyHeldObjectServer;
        // Shows the held item's tips only if it still truly sits in the current slot; otherwise
        // clears them.
        if (heldItem != null && heldItem.isHeld &&
            heldItem.playerHeldBy == player &&
            heldItem == TryGetSlot(player, player.currentItemSlot))
        {
            heldItem.SetControlTipsForItem();
        }
        else hud.ClearControlTips();
    }

    private static float HideIcon(Graphic icon)
    {
        if (icon == null) return 0f;
        var color = icon.color;
        var alpha = color.a;
        color.a = 0f;
        icon.color = color;
        return alpha;
    }

    private static void RestoreIcon(Graphic icon, float alpha)
    {
        // Puts the alpha back only while it is still 0, so a change made by other code meanwhile
        // is kept.
        if (icon == null || icon.color.a != 0f) return;
        var color = icon.color;
        color.a = alpha;
        icon.color = color;
    }

    /// <summary>
    /// True only while this player holds the same item in the same slot and that slot still
    /// contains it.
    /// </summary>
    private bool StillHoldingItem(PlayerControllerB player) =>
        _item != null && _item.isHeld && _item.playerHeldBy == player &&
        player.currentItemSlot == _slot && player.currentlyHeldObjectServer == _item &&
        _item == TryGetSlot(player, _slot);

    private static GrabbableObject TryGetSlot(
        PlayerControllerB player, int slot)
    {
        if (slot == UtilitySlot) return player.ItemOnlySlot;
        // A missing slot array or out-of-range slot gives null.
        return player.ItemSlots != null && slot >= 0 && slot < player.ItemSlots.Length
            ? player.ItemSlots[slot]
            : null;
    }

    /// <summary>
    /// True only for the player whose item is hidden, while alive and still holding it, so input
    /// from other players passes.
    /// </summary>
    private static bool BlocksInventoryInput(PlayerControllerB player)
    {
        var active = _active;
        return active != null && active._hidden && active._player == player &&
               !player.isPlayerDead && active.StillHoldingItem(player);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
    private static class ScrollPatch
    {
        /// <summary>
        /// Returning false skips the native handler; scrolling in the terminal menu is always let
        /// through.
        /// </summary>
        private static bool Prefix(PlayerControllerB __instance) =>
            __instance.inTerminalMenu || !BlocksInventoryInput(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UseUtilitySlot_performed")]
    private static class UtilitySlotPatch
    {
        private static bool Prefix(PlayerControllerB __instance) =>
            !BlocksInventoryInput(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
    private static class DiscardInputPatch
    {
        // The native callback is shared by keyboard/mouse and the controller's
        // discard and UI-cancel bindings.  While hidden it is swallowed, except
        // for controller input in build mode.
        private static bool Prefix(PlayerControllerB __instance)
        {
            if (!BlocksInventoryInput(__instance)) return true;
            // A missing round or build-mode manager counts as not controller build mode, so the
            // input is swallowed.
            return StartOfRound.Instance?.localPlayerUsingController == true &&
                   ShipBuildModeManager.Instance?.InBuildMode == true;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    private static class GrabPatch
    {
        private static bool Prefix(PlayerControllerB __instance) =>
            !BlocksInventoryInput(__instance);
    }

    [HarmonyPatch]
    private static class InventoryChangePatch
    {
        /// <summary>
        /// Patches every method Inventory.GetChangeMethods returns.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            Inventory.GetChangeMethods();

        private static void Prefix(PlayerControllerB __instance)
        {
            var active = _active;
            // Ends the effect before the change runs, so the item and HUD are restored first.
            if (active != null && active._hidden && active._player == __instance)
                active.Deactivate();
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "InspectItem_performed")]
    private static class InspectPatch
    {
        private static bool Prefix(PlayerControllerB __instance) =>
            !BlocksInventoryInput(__instance);
    }

    [HarmonyPatch]
    private static class ItemUsePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(
                typeof(GrabbableObject), "UseItemOnClient");
            yield return AccessTools.Method(
                typeof(GrabbableObject), "ItemInteractLeftRightOnClient");
        }

        private static bool Prefix(GrabbableObject __instance)
        {
            var active = _active;
            // Blocks only use of the hidden item itself; other items pass.
            return active == null || active._item != __instance ||
                   active._player == null ||
                   !BlocksInventoryInput(active._player);
        }
    }
}
