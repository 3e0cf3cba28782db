/*
 * Makes the local player's own character pick a shovel, turn toward the nearest visible teammate
 * in reach and swing at them over the network, in three timed phases. TryPrepare runs the checks
 * and sphere cast and returns a ShovelHit. Activate stores it, switches the broadcast slot, faces
 * the target and starts the reel-up. LateUpdate then advances windup, swing and recovery on real
 * time, re-checking every frame and ending early on any change. The static _active marks the one
 * running instance: TryPrepare refuses while it is set, and the three patches read it either to
 * rewrite rotation RPCs or to end the effect on inventory changes, grabs or item use.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

internal sealed class HitWhoEffect : EffectModule, IEffect<HitWhoEffect.ShovelHit>
{
    /// <summary>
    /// Windup lasts 0.35 s after Activate, Swing 0.13 s and Recovery 0.3 s. Each boundary is acted
    /// on in the first LateUpdate at or after it.
    /// </summary>
    private enum Phase
    {
        Windup,
        Swing,
        Recovery
    }

    /// <summary>
    /// Reads the shovel instance's own layer mask, so the sweep here tests the same layers that
    /// shovel holds.
    /// </summary>
    private static readonly AccessTools.FieldRef<Shovel, int> ShovelMask =
        AccessTools.FieldRefAccess<Shovel, int>("shovelMask");

    /// <summary>
    /// Read only in Deactivate, to send the camera pitch back when the effect ends.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, float> CameraUp =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("cameraUp");

    /// <summary>
    /// These delegates call the player's server RPC methods, so slot, rotation and animation
    /// changes go out through the game's own sync calls. FacingPatch hooks the rotation one.
    /// </summary>
    private static readonly Action<PlayerControllerB, int> SyncSlot =
        AccessTools.MethodDelegate<Action<PlayerControllerB, int>>(
            AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotServerRpc"));
    private static readonly Action<PlayerControllerB, short, short> SyncRotation =
        AccessTools.MethodDelegate<Action<PlayerControllerB, short, short>>(
            AccessTools.Method(typeof(PlayerControllerB), "UpdatePlayerRotationServerRpc"));
    private static readonly Action<PlayerControllerB, int, float> SyncAnimation =
        AccessTools.MethodDelegate<Action<PlayerControllerB, int, float>>(
            AccessTools.Method(typeof(PlayerControllerB), "UpdatePlayerAnimationServerRpc"));

    /// <summary>
    /// Animator state hashes sent through SyncAnimation: reel-up at Activate, swing when windup
    /// ends, and impact only when a hit lands.
    /// </summary>
    private static readonly int ReelUpAnimation = Animator.StringToHash("HoldingItemsBothHands.ShovelReelUp");
    private static readonly int SwingAnimation = Animator.StringToHash("HoldingItemsBothHands.HitShovel");
    private static readonly int ImpactAnimation = Animator.StringToHash("HoldingItemsBothHands.HitShovelCollide");

    /// <summary>
    /// The running instance, or null. It is set last in Activate and cleared first in Deactivate;
    /// TryPrepare, LateUpdate and all patches key on it.
    /// </summary>
    private static HitWhoEffect? _active;
    /// <summary>
    /// Captured once by TryPrepare; LateUpdate re-checks every part of it each frame. Slot is
    /// either an ItemSlots index or UtilitySlot.
    /// </summary>
    internal readonly struct ShovelHit(PlayerControllerB attacker, PlayerControllerB target, Shovel shovel, int slot)
    {
        public PlayerControllerB Attacker { get; } = attacker;
        public PlayerControllerB Target { get; } = target;
        public Shovel Shovel { get; } = shovel;
        public int Slot { get; } = slot;
    }

    private ShovelHit _hit;
    /// <summary>
    /// The attacker's current slot at activation. A different local slot later ends the effect, and
    /// Deactivate sends it back if Slot differed.
    /// </summary>
    private int _originalSlot;
    /// <summary>
    /// Last pitch and yaw sent by FaceTarget. While active, FacingPatch substitutes them into every
    /// rotation RPC from the attacker.
    /// </summary>
    private short _pitch;
    private short _yaw;
    private double _nextPhaseAt;
    private Phase _phase;

    /// <summary>
    /// The sweep origin sits 0.35 units to the camera's left (right times a negative offset), with
    /// radius 0.8 and length 1.5. It is used both to pick the target and for the actual hit.
    /// </summary>
    private const float CastOffset = -0.35f;
    private const float CastRadius = 0.8f;
    private const float CastDistance = 1.5f;

    private const int ShovelHitId = 1;
    /// <summary>
    /// Sentinel index meaning ItemOnlySlot. GetSlot and FindShovelSlot translate it, so it must not
    /// coincide with a real ItemSlots index.
    /// </summary>
    private const int UtilitySlot = 50;

    private const float WindupDuration = 0.35f;
    private const float SwingDuration = 0.13f;
    private const float RecoveryDuration = 0.3f;

    public override void Register(EffectRegistry registry)
    {
        registry.Register<ShovelHit>("HitWho", EffectTrigger.MoonHalfMinuteElapsed,
            EffectRegistry.EffectImpact.Medium, 3f, TryPrepare, this, null, true, false);
    }

    /// <summary>
    /// All three patches are installed together; they only act while _active is set.
    /// </summary>
    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(FacingPatch)).Patch();
        harmony.CreateClassProcessor(typeof(InventoryChangePatch)).Patch();
        harmony.CreateClassProcessor(typeof(ItemUsePatch)).Patch();
    }

    /// <summary>
    /// Succeeds only when no instance is running, a round is in progress and not leaving, the
    /// attacker can swing, the shovel is usable and owned, and a teammate is in reach.
    /// </summary>
    private static bool TryPrepare(EffectContext context, out ShovelHit hit)
    {
        hit = default;
        var player = context.Player;
        var round = StartOfRound.Instance;

        if (_active is not null || round is null || round.shipIsLeaving || !CanSwing(player))
            return false;

        // FindShovelSlot may return -1, which GetSlot maps to null, so the pattern check fails.
        var slot = FindShovelSlot(player);
        // The explicit == null test catches destroyed Unity objects that still pass the type
        // pattern. reelingUp rejects a shovel already mid-swing.
        if (GetSlot(player, slot) is not Shovel shovel
            || shovel == null
            || !shovel.IsSpawned
            || !shovel.IsOwner
            || shovel.reelingUp)
            return false;

        var camera = player.gameplayCamera.transform;
        PlayerControllerB? target = null;
        var nearest = float.PositiveInfinity;
        // Keeps the closest hit that is a valid, unobstructed teammate. Hits no nearer than the
        // current best are skipped before the costlier checks. Example: teammates at 1.2 and 0.7
        // give 0.7, whatever order they arrive in.
        foreach (var sweepHit in CastSwing(camera.position, camera.rotation, shovel))
        {
            if (sweepHit.distance >= nearest ||
                !sweepHit.transform.TryGetComponent(out PlayerControllerB teammate) ||
                !IsTarget(player, teammate) ||
                IsObstructed(camera.position, sweepHit, round))
                continue;

            target = teammate;
            nearest = sweepHit.distance;
        }
        if (target == null)
            return false;

        hit = new ShovelHit(player, target, shovel, slot);
        return true;
    }

    /// <summary>
    /// Owner-only check, used before activation and every frame. The attacker must be alive and
    /// controlled, not two-handed, in an animation, on a ladder, on a jetpack or throwing, and must
    /// have camera, body and animator set.
    /// </summary>
    private static bool CanSwing(PlayerControllerB player) =>
        player != null &&
        player.IsSpawned &&
        player.IsOwner &&
        player.isPlayerControlled &&
        !player.isPlayerDead &&
        !player.twoHanded &&
        !player.activatingItem &&
        !player.isGrabbingObjectAnimation &&
        !player.inSpecialInteractAnimation &&
        !player.inVehicleAnimation &&
        !player.isClimbingLadder &&
        !player.jetpackControls &&
        !player.disablingJetpackControls &&
        !player.disableSyncInAnimation &&
        !Inventory.IsThrowingOrWaitingToDrop(player) &&
        player.gameplayCamera != null &&
        player.thisPlayerBody != null &&
        player.playerBodyAnimator != null;

    /// <summary>
    /// Excludes self, dead or uncontrolled players, and players that SoloEffect or WhereEffect
    /// report as hidden.
    /// </summary>
    private static bool IsTarget(PlayerControllerB player, PlayerControllerB teammate) =>
        teammate != null &&
        teammate != player &&
        teammate.IsSpawned &&
        teammate.isPlayerControlled &&
        !teammate.isPlayerDead &&
        !SoloEffect.HidesPlayerLocally(teammate) &&
        !WhereEffect.HidesPlayer(teammate);

    /// <summary>
    /// Sweeps from the offset camera origin along the view direction.
    /// QueryTriggerInteraction.Collide lets trigger colliders count as hits too.
    /// </summary>
    private static RaycastHit[] CastSwing(Vector3 position, Quaternion rotation, Shovel shovel) =>
        Physics.SphereCastAll(
            position + rotation * Vector3.right * CastOffset,
            CastRadius,
            rotation * Vector3.forward,
            CastDistance,
            ShovelMask(shovel),
            QueryTriggerInteraction.Collide);

    /// <summary>
    /// Unity gives a zero point for colliders already overlapping the sphere at sweep start, and
    /// those count as unobstructed. Any other hit needs a clear line from the camera to the hit
    /// point through room and default geometry, ignoring triggers.
    /// </summary>
    private static bool IsObstructed(Vector3 origin, in RaycastHit hit, StartOfRound round) =>
        hit.point != Vector3.zero &&
        Physics.Linecast(origin, hit.point, round.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore);

    /// <summary>
    /// Preference order: the held slot if it holds a shovel, then the first shovel in ItemSlots,
    /// then the utility slot as UtilitySlot, else -1.
    /// </summary>
    private static int FindShovelSlot(PlayerControllerB player)
    {
        if (player.currentItemSlot >= 0 && GetSlot(player, player.currentItemSlot) is Shovel current &&
            current != null)
            return player.currentItemSlot;

        if (player.ItemSlots != null)
            for (var i = 0; i < player.ItemSlots.Length; i++)
                if (player.ItemSlots[i] is Shovel slotted && slotted != null)
                    return i;

        return player.ItemOnlySlot is Shovel utility && utility != null ? UtilitySlot : -1;
    }

    /// <summary>
    /// Maps a slot index to its item; -1 or any index outside ItemSlots yields null.
    /// </summary>
    private static GrabbableObject? GetSlot(PlayerControllerB player, int slot)
    {
        if (slot == UtilitySlot)
            return player.ItemOnlySlot;
        return player.ItemSlots != null && slot >= 0 && slot < player.ItemSlots.Length
            ? player.ItemSlots[slot]
            : null;
    }

    /// <summary>
    /// Must follow a successful TryPrepare. The slot RPC is sent only when the shovel is not
    /// already the held item. The reel-up sound goes through the shovel's own server RPC.
    /// </summary>
    public void Activate(ShovelHit hit)
    {
        _hit = hit;
        _originalSlot = hit.Attacker.currentItemSlot;
        _phase = Phase.Windup;
        // Real time is used, so phase timing ignores Time.timeScale. Example: activated at 10.00
        // s, the swing starts at 10.35, the cast runs at 10.48 and the effect ends at 10.78.
        _nextPhaseAt = Time.realtimeSinceStartupAsDouble + WindupDuration;
        _active = this;

        if (hit.Slot != _originalSlot)
            SyncSlot(hit.Attacker, hit.Slot);
        FaceTarget();
        PlayAnimation(ReelUpAnimation);
        hit.Shovel.ReelUpSFXServerRpc();
    }

    /// <summary>
    /// Runs for every instance but acts only for the active one. Invalidating changes are checked
    /// every frame, while phase work waits until _nextPhaseAt has passed.
    /// </summary>
    public override void LateUpdate()
    {
        if (_active != this)
            return;

        var round = StartOfRound.Instance;
        var attacker = _hit.Attacker;
        // Any change of the local slot away from _originalSlot ends the effect, as does GetSlot no
        // longer returning the same shovel at Slot.
        if (round == null ||
            !round.shipHasLanded ||
            round.shipIsLeaving ||
            !CanSwing(attacker) ||
            attacker.currentItemSlot != _originalSlot ||
            _hit.Shovel == null ||
            !_hit.Shovel.IsSpawned ||
            !_hit.Shovel.IsOwner ||
            _hit.Shovel.reelingUp ||
            GetSlot(attacker, _hit.Slot) != _hit.Shovel)
        {
            Deactivate();
            return;
        }

        var now = Time.realtimeSinceStartupAsDouble;
        if (now < _nextPhaseAt)
            return;

        // The target is re-validated only at phase boundaries. Reaching the end of Recovery also
        // ends the effect.
        if (_phase == Phase.Recovery || !IsTarget(attacker, _hit.Target))
        {
            Deactivate();
            return;
        }

        // Re-aims at every boundary so a moving target is tracked. The returned rotation drives
        // both the cast and the hit direction.
        var rotation = FaceTarget();

        if (_phase == Phase.Windup)
        {
            PlayAnimation(SwingAnimation);
            _phase = Phase.Swing;
            _nextPhaseAt = now + SwingDuration;
            return;
        }

        // At the end of Swing, casts again from the current camera and strikes only if the target
        // itself appears unobstructed. The loop stops at the first such hit, whether or not Hit
        // reports success.
        var position = attacker.gameplayCamera.transform.position;
        foreach (var hit in CastSwing(position, rotation, _hit.Shovel))
        {
            if (hit.transform.GetComponent<PlayerControllerB>() != _hit.Target ||
                IsObstructed(position, hit, round))
                continue;

            // Impact animation and the shovel hit RPC are sent only when Hit returns true.
            if (_hit.Target.Hit(_hit.Shovel.shovelHitForce, rotation * Vector3.forward,
                    attacker, false, ShovelHitId))
            {
                PlayAnimation(ImpactAnimation);
                _hit.Shovel.HitShovelServerRpc(-1);
            }
            break;
        }

        // Recovery follows whether or not anything was struck.
        _phase = Phase.Recovery;
        _nextPhaseAt = now + RecoveryDuration;
    }

    // Returns the world-space hit direction.
    private Quaternion FaceTarget()
    {
        // Aims at the target's camera, or at its transform when it has none.
        var attacker = _hit.Attacker;
        var camera = attacker.gameplayCamera.transform;
        var targetCamera = _hit.Target.gameplayCamera;
        var direction = (targetCamera != null ? targetCamera.transform.position : _hit.Target.transform.position)
                        - camera.position;
        // Under 0.01 units apart (squared 0.0001), LookRotation has no usable direction, so the
        // current camera rotation is kept.
        var aim = direction.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(direction)
            : camera.rotation;

        // The aim is expressed relative to the body's parent, the same frame as the local body yaw
        // that Deactivate sends back.
        var body = attacker.thisPlayerBody.parent;
        var local = body != null ? Quaternion.Inverse(body.rotation) * aim : aim;

        // DeltaAngle folds pitch into -180..180, so 350° becomes -10. Yaw stays in 0..360 and is
        // truncated to whole degrees by the cast to short.
        _pitch = (short)Mathf.DeltaAngle(0, local.eulerAngles.x);
        _yaw = (short)local.eulerAngles.y;
        SyncRotation(attacker, _pitch, _yaw);
        return aim;
    }

    /// <summary>
    /// Sends the animator's current animationSpeed along with the state.
    /// </summary>
    private void PlayAnimation(int state) =>
        SyncAnimation(_hit.Attacker, state, _hit.Attacker.playerBodyAnimator.GetFloat("animationSpeed"));

    /// <summary>
    /// Repeated calls return at once; only the active instance proceeds.
    /// </summary>
    public void Deactivate()
    {
        if (_active != this)
            return;

        // Cleared before the RPCs below so that FacingPatch no longer rewrites the restoring
        // rotation call.
        _active = null;

        var attacker = _hit.Attacker;
        if (attacker != null && attacker.IsSpawned && attacker.IsOwner)
        {
            // The slot is sent back only if it was switched and the local slot is still the
            // original.
            if (_hit.Slot != _originalSlot && attacker.currentItemSlot == _originalSlot)
                SyncSlot(attacker, _originalSlot);

            // Restores pitch from cameraUp and yaw from the body's local angle.
            if (attacker.thisPlayerBody != null)
                SyncRotation(attacker, (short)CameraUp(attacker), (short)attacker.thisPlayerBody.localEulerAngles.y);

            // Ending during windup sends the swing state, so the reel-up shown to others is
            // followed by a swing.
            if (_phase == Phase.Windup && attacker.playerBodyAnimator != null)
                PlayAnimation(SwingAnimation);
        }

        _hit = default;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerRotationServerRpc")]
    private static class FacingPatch
    {
        /// <summary>
        /// Only the owner's calls from the attacker are rewritten, and only while an instance is
        /// active; other players' RPCs pass unchanged.
        /// </summary>
        private static void Prefix(PlayerControllerB __instance, ref short newRot, ref short newYRot)
        {
            var active = _active;
            if (active == null || active._hit.Attacker != __instance || !__instance.IsOwner)
                return;

            newRot = active._pitch;
            newYRot = active._yaw;
        }
    }

    [HarmonyPatch]
    private static class InventoryChangePatch
    {
        /// <summary>
        /// Covers every inventory change method plus BeginGrabObject. A call from the attacker ends
        /// the effect before the change runs.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var method in Inventory.GetChangeMethods())
                yield return method;
            yield return AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
        }

        private static void Prefix(PlayerControllerB __instance)
        {
            if (_active != null && _active._hit.Attacker == __instance)
                _active.Deactivate();
        }
    }

    [HarmonyPatch]
    private static class ItemUsePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(GrabbableObject), nameof(GrabbableObject.UseItemOnClient));
            yield return AccessTools.Method(typeof(GrabbableObject), nameof(GrabbableObject.ItemInteractLeftRightOnClient));
        }

        /// <summary>
        /// Using or interacting with the attacker's held item ends the effect before the use itself
        /// runs.
        /// </summary>
        private static void Prefix(GrabbableObject __instance)
        {
            if (_active != null && _active._hit.Attacker.currentlyHeldObjectServer == __instance)
                _active.Deactivate();
        }
    }
}
