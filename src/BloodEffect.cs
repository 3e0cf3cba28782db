/*
 * While active, places a decal from the round's player blood prefab on the walkable surface under
 * each player who plays a footstep sound. The footstep postfix calls LeaveBlood on the one active
 * instance. Activate sets that instance, and LateUpdate ends it once the ship leaves or is not
 * landed, which also destroys every decal. Decals are kept in a list of at most 200 and reused in
 * ring order.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

/// <summary>
/// Leaves blood under players' footsteps while active.
/// A capped pool of decals is reused once it is full.
/// </summary>
internal sealed class BloodEffect : EffectModule, IEffect<StartOfRound>
{
    private const int MaximumDecals = 200;

    private static BloodEffect? _active;
    private readonly List<GameObject> _decals = [];
    private StartOfRound? _round;
    /// <summary>
    /// Slot to reuse once the list is full. It advances with every decal, so when the list first
    /// fills it has wrapped to 0 and the oldest decal is reused first.
    /// </summary>
    private int _nextDecal;

    public override void Register(EffectRegistry registry)
    {
        registry.Register(
            "Blood",
            EffectTrigger.FacilityWalkingHalfMinuteElapsed,
            EffectRegistry.EffectImpact.Low,
            1f,
            TryPrepare,
            this,
            null,
            false,
            true);
    }

    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(FootstepPatch)).Patch();
    }

    private static bool TryPrepare(EffectContext context, out StartOfRound? round)
    {
        round = StartOfRound.Instance;
        // Needs a round with a blood prefab and, unless the run is forced, the facility as its
        // location.
        return round != null && round.playerBloodPrefab != null
            && (context.IsForced || context.Location == EffectLocation.Facility);
    }

    public void Activate(StartOfRound round)
    {
        _round = round;
        _active = this;
    }

    public override void LateUpdate()
    {
        if (_active == this && (_round == null || _round.shipIsLeaving || !_round.shipHasLanded))
        {
            Deactivate();
        }
    }

    private void LeaveBlood(PlayerControllerB player)
    {
        StartOfRound? round = _round;
        if (round == null || round.shipIsLeaving || !round.shipHasLanded || !player.isPlayerControlled
            || player.isPlayerDead || SoloEffect.HidesPlayerLocally(player) || WhereEffect.HidesPlayer(player))
        {
            return;
        }
        // Casts 1.5 units down from half a unit above the player. With no walkable surface there,
        // no decal is placed.
        if (!Physics.Raycast(player.transform.position + Vector3.up * .5f, Vector3.down, out RaycastHit surface,
                1.5f, round.walkableSurfacesMask, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        // Under the elevator transform while the player is inside it, so the decal moves with it.
        Transform parent = player.isInElevator ? round.elevatorTransform : round.bloodObjectsContainer;
        // Below the cap a new decal is always made. At the cap the slot at _nextDecal is reused,
        // or filled with a new decal if its object has been destroyed.
        GameObject decal = _decals.Count < MaximumDecals ? null : _decals[_nextDecal];
        if (decal == null)
        {
            decal = Object.Instantiate(round.playerBloodPrefab, parent);
            if (_decals.Count < MaximumDecals)
            {
                _decals.Add(decal);
            }
            else
            {
                _decals[_nextDecal] = decal;
            }
        }
        else
        {
            decal.transform.SetParent(parent, false);
        }
        _nextDecal = (_nextDecal + 1) % MaximumDecals;
        // Turns the decal to face the surface normal and gives it a random spin about that normal.
        Quaternion rotation = Quaternion.FromToRotation(Vector3.down, -surface.normal)
            * Quaternion.Euler(90, 0, Random.Range(-180f, 180f));
        // Raised .45 along the normal; then given a random scale between .23 and .62 across the
        // surface.
        decal.transform.SetPositionAndRotation(surface.point + surface.normal * .45f, rotation);
        float scale = Random.Range(.23f, .62f);
        decal.transform.localScale = new Vector3(scale, scale, .55f);
        decal.SetActive(true);
    }

    public void Deactivate()
    {
        if (_active == this)
        {
            _active = null;
        }
        // Every pooled decal is destroyed, so a later activation starts with an empty pool at slot
        // 0.
        foreach (GameObject decal in _decals)
        {
            if (decal != null)
            {
                decal.SetActive(false);
                Object.Destroy(decal);
            }
        }
        _decals.Clear();
        _nextDecal = 0;
        _round = null;
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.PlayFootstepSound))]
    private static class FootstepPatch
    {
        private static void Postfix(PlayerControllerB __instance)
        {
            _active?.LeaveBlood(__instance);
        }
    }
}
