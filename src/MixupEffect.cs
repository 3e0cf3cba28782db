/*
 * Makes the radar map screen show the wrong name for other players. TryPrepare builds a fixed
 * mapping from each eligible player's transform to another player's name, and Activate stores it
 * with the current round. LateUpdate then rewrites the map's name label every frame while a mapped
 * player is the radar's current target. Deactivate puts the real name back and clears the mapping,
 * which leaves the label to the game.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SchizoLC;

internal sealed class MixupEffect : EffectModule, IEffect<Dictionary<Transform, string>>
{
    private readonly System.Random _random = new();
    private StartOfRound? _round;
    private Dictionary<Transform, string>? _names;
    private string? _displayedName;
    private string? _originalName;

    public override void Register(EffectRegistry registry)
    {
        registry.Register<Dictionary<Transform, string>>(
            "Mixup",
            EffectTrigger.StartedLanding,
            EffectRegistry.EffectImpact.Low,
            defaultChancePercent: 5f,
            TryPrepare,
            this);
    }

    /// <summary>
    /// Eligible targets are player radar entries, other than the triggering player, that have a
    /// non-empty name and whose controller is either controlled or dead. Fewer than two leaves
    /// nobody to swap with, so the effect is declined.
    /// </summary>
    private bool TryPrepare(EffectContext triggerContext, out Dictionary<Transform, string>? names)
    {
        names = null;

        StartOfRound? round = StartOfRound.Instance;
        if (round == null || round.mapScreen == null || round.mapScreenPlayerName == null)
        {
            return false;
        }

        List<TransformAndName> targets = new();
        foreach (TransformAndName target in round.mapScreen.radarTargets)
        {
            if (target == null
                || target.isNonPlayer
                || target.transform == null
                || target.transform == triggerContext.Player.transform
                || string.IsNullOrEmpty(target.name))
            {
                continue;
            }

            if (target.transform.GetComponent<PlayerControllerB>()
                is { isPlayerControlled: true } or { isPlayerDead: true })
            {
                targets.Add(target);
            }
        }

        if (targets.Count < 2)
        {
            return false;
        }

        TransformAndName[] shuffledTargets = targets.ToArray();
        // Next(remaining) excludes remaining itself, so an element never swaps with itself and the
        // result is one cycle through all targets. Every transform therefore gets another target's
        // name. With two targets, remaining is 1, Next(1) is 0, and A and B simply trade names.
        for (int remaining = shuffledTargets.Length - 1; remaining > 0; remaining--)
        {
            int swapIndex = _random.Next(remaining);
            (shuffledTargets[remaining], shuffledTargets[swapIndex]) =
                (shuffledTargets[swapIndex], shuffledTargets[remaining]);
        }

        names = new Dictionary<Transform, string>();
        for (int i = 0; i < targets.Count; i++)
        {
            names.Add(targets[i].transform!, shuffledTargets[i].name!);
        }

        return true;
    }

    public void Activate(Dictionary<Transform, string> names)
    {
        // Restores any label left by an earlier mapping before the new one replaces it.
        Deactivate();

        _round = StartOfRound.Instance;
        _names = names;
        // Applies the label at once instead of waiting for the next frame.
        LateUpdate();
    }

    public override void LateUpdate()
    {
        StartOfRound? round = _round;
        if (round == null || _names == null || round.mapScreenPlayerName == null)
        {
            return;
        }

        TransformAndName? currentTarget = GetCurrentTarget();
        if (currentTarget?.isNonPlayer == false
            && currentTarget.transform != null
            && _names.TryGetValue(currentTarget.transform, out string? displayedName))
        {
            // Recorded every frame so RestoreLabel has a fallback when the current target can no
            // longer be read.
            _originalName = currentTarget.name ?? "";
            _displayedName = displayedName;
            TextMeshProUGUI label = round.mapScreenPlayerName;
            if (label.text != displayedName)
            {
                label.text = displayedName;
            }
            return;
        }

        RestoreLabel();
    }

    public void Deactivate()
    {
        RestoreLabel();
        _round = null;
        _names = null;
    }

    private void RestoreLabel()
    {
        // If the game has already written something else into the label, it is left alone.
        if (_displayedName != null
            && _round != null
            && _round.mapScreenPlayerName != null
            && _round.mapScreenPlayerName.text == _displayedName)
        {
            _round.mapScreenPlayerName.text = GetCurrentTarget()?.name
                ?? _originalName;
        }

        _displayedName = null;
        _originalName = null;
    }

    private TransformAndName? GetCurrentTarget()
    {
        ManualCameraRenderer? map = _round != null ? _round.mapScreen : null;
        if (map == null)
        {
            return null;
        }

        int index = map.targetTransformIndex;
        // An out-of-range index, including a negative one, yields null, which callers treat as no
        // mapped target.
        return index >= 0 && index < map.radarTargets.Count
            ? map.radarTargets[index]
            : null;
    }
}
