/*
 * Keeps the facility's powered lights switched off while the effect runs, then puts them back.
 * Activate records the current round and facility and calls LateUpdate at once. Every frame after
 * that, LateUpdate clears each light animator's "on" flag and remembers the state it first saw for
 * that animator. A static active instance lets the Harmony postfix on TurnOnAllLights note the
 * power state the game asked for. Deactivate applies that request if one arrived, or else each
 * light's remembered state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

internal sealed class LightsOffEffect : EffectModule, IEffect<EffectContext>
{
    private static readonly int On = Animator.StringToHash("on");
    private readonly Dictionary<Animator, bool> _originalStates = new();
    private static LightsOffEffect? _active;
    private StartOfRound? _round;
    private RoundManager? _facility;
    private bool? _requestedPower;

    public override void Register(EffectRegistry registry)
        => registry.Register(
            "LightsOff",
            EffectTrigger.FacilityMinuteElapsed,
            EffectRegistry.EffectImpact.Medium,
            defaultChancePercent: 0.5f,
            this,
            context => context.Location == EffectLocation.Facility,
            CanPrepare);

    public override void InstallPatches(Harmony harmony)
        => harmony.CreateClassProcessor(typeof(FacilityPowerPatch)).Patch();

    /// <summary>
    /// Needs a facility with at least one powered light animator; a null list fails the pattern and
    /// returns false.
    /// </summary>
    private static bool CanPrepare(EffectContext context)
    {
        RoundManager? facility = RoundManager.Instance;
        return facility != null && facility.allPoweredLightsAnimators is { Count: > 0 };
    }

    public void Activate(EffectContext context)
    {
        _round = StartOfRound.Instance;
        _facility = RoundManager.Instance;
        _active = this;
        LateUpdate();
    }

    public override void LateUpdate()
    {
        if (_active != this)
            return;

        // The effect ends by itself once the ship is no longer landed or the round or facility
        // object has been replaced.
        if (_round == null || _round != StartOfRound.Instance || !_round.shipHasLanded ||
            _facility == null || _facility != RoundManager.Instance)
        {
            Deactivate();
            return;
        }

        if (_facility.allPoweredLightsAnimators is not { } lights)
            return;

        foreach (Animator? animator in lights)
        {
            if (animator == null)
                continue;

            bool state = animator.GetBool(On);
            // TryAdd keeps the first state seen, so later frames, which find the light already
            // off, never overwrite it.
            _originalStates.TryAdd(animator, state);
            if (state)
                animator.SetBool(On, false);
        }
    }

    public void Deactivate()
    {
        if (_active != this)
            return;
        _active = null;

        foreach ((Animator? animator, bool state) in _originalStates)
            if (animator != null)
                animator.SetBool(On, _requestedPower ?? state);

        _originalStates.Clear();
        _requestedPower = null;
        _round = null;
        _facility = null;
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.TurnOnAllLights))]
    private static class FacilityPowerPatch
    {
        private static void Postfix(RoundManager __instance, bool on)
        {
            LightsOffEffect? effect = _active;
            if (effect != null && effect._facility == __instance)
                effect._requestedPower = on;
        }
    }
}
