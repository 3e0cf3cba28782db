/*
 * Watches the local player inside the building. When they look and walk toward an exit door with
 * no living enemy nearby, it fires a trigger that the registry can turn into an activation.
 * TrackApproach caches that door; TryPrepare turns it, or the nearest usable door when the run is
 * forced, into an Approach; Activate starts a two-second run. During rendering the camera is
 * turned toward the door and widened, and a coroutine puts it back after the frame. Meanwhile the
 * movement transpiler slows walking and brakes it near the door. When time runs out, LateUpdate
 * teleports the player through that entrance, which EntranceUsePatch keeps them from using
 * earlier.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SchizoLC;

/// <summary>
/// Draws the local player's view toward an exit door they walk at, then takes them through it.
/// </summary>
internal sealed class AlmostHereEffect : EffectModule, IEffect<AlmostHereEffect.Approach>
{
    internal readonly struct Approach
    {
        public Approach(PlayerControllerB player, EntranceTeleport entrance, Collider? door)
        {
            Player = player;
            Entrance = entrance;
            Door = door;
        }

        public PlayerControllerB Player { get; }
        public EntranceTeleport Entrance { get; }
        public Collider? Door { get; }
    }

    /// <summary>
    /// Seconds the run takes; Progress goes from 0 to 1 over it.
    /// </summary>
    private const float Duration = 2f;
    /// <summary>
    /// Compared as a square against bounds.SqrDistance from the eye, so doors closer than 3 units
    /// are ignored.
    /// </summary>
    private const float MinimumActivationRange = 3f;
    /// <summary>
    /// Added to the player's grabDistance to give the farthest door considered.
    /// </summary>
    private const float ApproachRange = 4f;
    private const float FacingThreshold = .766f;
    private const float DoorSurfaceTolerance = .2f;
    private const float InteractionMargin = .25f;
    private const float BrakingDistance = 1.5f;
    private const float EnemyRadius = 7.7f;
    private const float AddedFieldOfView = 20f;
    private const float RollDegrees = 15f;

    /// <summary>
    /// One instance is reused by every restore coroutine.
    /// </summary>
    private static readonly WaitForEndOfFrame EndOfFrame = new();

    /// <summary>
    /// _instance is the module the patches call into. _active is set only while a run is going,
    /// which also makes runs exclusive.
    /// </summary>
    private static AlmostHereEffect? _instance;
    private static AlmostHereEffect? _active;
    private readonly EffectTrigger _approachedExit = new();
    /// <summary>
    /// Cached door list. It is cleared when the player is outside or a run ends, so the next search
    /// finds the doors again.
    /// </summary>
    private EntranceTeleport[]? _entrances;
    /// <summary>
    /// The last door TrackApproach accepted. TryPrepare uses it, and the trigger fires only when it
    /// changes.
    /// </summary>
    private EntranceTeleport? _facedExit;
    private Collider? _facedDoor;
    private Approach _approach;
    private StartOfRound? _round;
    private Camera? _camera;
    private AudioSource? _sound;
    private float _startedAt;
    /// <summary>
    /// Captured at Activate; this is where the view blend starts.
    /// </summary>
    private Quaternion _startingRotation;
    private float _startingFieldOfView;
    private Coroutine? _restoreView;
    /// <summary>
    /// The camera's own values, saved just before ApplyView overwrites them each frame so
    /// RestoreView can put them back.
    /// </summary>
    private Quaternion _cameraLocalRotation;
    private float _cameraFieldOfView;
    private Transform? _visor;
    private Vector3 _visorLocalPosition;
    private Quaternion _visorLocalRotation;

    /// <summary>
    /// Gets whether the local player is already carried toward an exit.
    /// </summary>
    internal static bool IsActive => _active != null;
    /// <summary>
    /// True only during the TeleportPlayer call that ends a run.
    /// </summary>
    internal static bool IsTeleporting { get; private set; }

    public override void Register(EffectRegistry registry)
    {
        registry.Register(
            "AlmostHere",
            _approachedExit,
            EffectRegistry.EffectImpact.Low,
            Duration,
            TryPrepare,
            this,
            null,
            true,
            false);
    }

    public override void InstallPatches(Harmony harmony)
    {
        _instance = this;
        harmony.CreateClassProcessor(typeof(ApproachInputPatch)).Patch();
        harmony.CreateClassProcessor(typeof(MovementPatch)).Patch();
        harmony.CreateClassProcessor(typeof(EntranceUsePatch)).Patch();
    }

    /// <summary>
    /// Shared gate for tracking, preparing and continuing a run. Needs a landed round that isn't
    /// leaving, a living, controlled player who is not in a special animation, on a ladder, in free
    /// camera, on a jetpack or held by an enemy, and a view from their own gameplay camera.
    /// </summary>
    private static bool CanControl(PlayerControllerB player, StartOfRound round)
    {
        return round.shipHasLanded && !round.shipIsLeaving && !player.isPlayerDead
            && player.isPlayerControlled && !player.inSpecialInteractAnimation && !player.isClimbingLadder
            && !player.isFreeCamera && !player.jetpackControls && player.inAnimationWithEnemy == null
            && player.gameplayCamera != null && player.gameplayCamera == round.activeCamera;
    }

    private void TrackApproach(PlayerControllerB player)
    {
        StartOfRound? round = StartOfRound.Instance;
        // Outside the building the cached door list is dropped, so it is searched afresh next time
        // inside.
        if (!player.isInsideFactory)
        {
            _entrances = null;
        }
        // Forward input below .2 also counts as not approaching. Clearing the faced door here
        // means that walking at the same door again later fires again.
        if (_active != null || HeightEffect.IsActive || DrowningEffect.IsActive || DerealizationEffect.IsActive
            || round == null || !CanControl(player, round) || !player.isInsideFactory
            || player.moveInputVector.y < DoorSurfaceTolerance)
        {
            _facedExit = null;
            _facedDoor = null;
            return;
        }
        Collider? approachedDoor = FindApproachedExit(player, round, out EntranceTeleport? approachedExit);
        // Same result as last time, including null twice, so a steady walk at one door fires only
        // once.
        if (approachedExit == _facedExit)
        {
            return;
        }
        _facedExit = null;
        _facedDoor = null;
        RoundManager? roundManager = RoundManager.Instance;
        if (approachedDoor == null || roundManager == null)
        {
            return;
        }
        // Any living enemy within 7.7 units blocks the trigger. _facedExit stays null, so the
        // check repeats on later calls.
        foreach (EnemyAI enemy in roundManager.SpawnedEnemies)
        {
            if (enemy != null && !enemy.isEnemyDead
                && (enemy.transform.position - player.transform.position).sqrMagnitude < EnemyRadius * EnemyRadius)
            {
                return;
            }
        }
        _facedExit = approachedExit;
        _facedDoor = approachedDoor;
        _approachedExit.Fire(new EffectContext(player));
    }

    /// <summary>
    /// Picks the nearest enabled exit door, never a building entrance or a door MainlessEffect
    /// hides. It must lie between 3 units and grabDistance + 4 from the eye, be faced with a dot of
    /// at least .766, and lie ahead of the walk input. Example: grabDistance 3 gives a range of 7,
    /// squared 49, so a door 5 units away (25) qualifies.
    /// </summary>
    private Collider? FindApproachedExit(PlayerControllerB player, StartOfRound round, out EntranceTeleport? exit)
    {
        exit = null;
        Collider? door = null;
        Transform head = player.gameplayCamera.transform;
        Vector3 eye = head.position;
        Vector3 walkDirection = player.transform.right * player.moveInputVector.x
            + player.transform.forward * player.moveInputVector.y;
        float range = player.grabDistance + ApproachRange;
        float nearestDistance = range * range;
        _entrances ??= Object.FindObjectsOfType<EntranceTeleport>();
        foreach (EntranceTeleport candidateExit in _entrances)
        {
            if (candidateExit == null || !candidateExit.isActiveAndEnabled || candidateExit.isEntranceToBuilding
                || MainlessEffect.HidesEntrance(candidateExit) || !candidateExit.TryGetComponent(out Collider candidateDoor)
                || !candidateDoor.enabled)
            {
                continue;
            }
            Bounds bounds = candidateDoor.bounds;
            float distance = bounds.SqrDistance(eye);
            Vector3 toDoor = bounds.center - eye;
            Vector3 toDoorDirection = toDoor.normalized;
            if (distance < MinimumActivationRange * MinimumActivationRange || distance >= nearestDistance
                || Vector3.Dot(head.forward, toDoorDirection) < FacingThreshold || Vector3.Dot(walkDirection, toDoor) <= 0)
            {
                continue;
            }
            // Line of sight: the door is taken if the bounds ray reports no hit beyond .2, or if
            // nothing on the round's collision mask blocks the path up to .2 short of the door
            // surface.
            if (!bounds.IntersectRay(new Ray(eye, toDoorDirection), out float hit) || hit <= DoorSurfaceTolerance
                || !Physics.Raycast(eye, toDoorDirection, hit - DoorSurfaceTolerance, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                exit = candidateExit;
                door = candidateDoor;
                // Later candidates must now be closer.
                nearestDistance = distance;
            }
        }
        return door;
    }

    private bool TryPrepare(EffectContext context, out Approach approach)
    {
        approach = default;
        PlayerControllerB player = context.Player;
        StartOfRound? round = StartOfRound.Instance;
        if (_active != null || HeightEffect.IsActive || DrowningEffect.IsActive || DerealizationEffect.IsActive
            || round == null || !CanControl(player, round))
        {
            return false;
        }
        // A forced run ignores facing and enemies and picks the nearest door that has a
        // destination on the player's side: exits while inside, entrances while outside.
        if (context.IsForced)
        {
            float nearest = float.PositiveInfinity;
            Vector3 eye = player.gameplayCamera.transform.position;
            foreach (EntranceTeleport exit in Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (exit.isEntranceToBuilding == player.isInsideFactory || MainlessEffect.HidesEntrance(exit)
                    || !exit.TryGetComponent(out Collider door) || !door.enabled)
                {
                    continue;
                }
                float distance = door.bounds.SqrDistance(eye);
                if (distance < nearest && HasDestination(exit))
                {
                    nearest = distance;
                    approach = new Approach(player, exit, door);
                }
            }
            return approach.Entrance != null;
        }
        // Otherwise only the door cached by TrackApproach qualifies.
        if (_facedDoor == null || _facedExit == null || !HasDestination(_facedExit))
        {
            return false;
        }
        approach = new Approach(player, _facedExit, _facedDoor);
        return true;
    }

    private static bool HasDestination(EntranceTeleport entrance)
    {
        // FindExitPoint is called first; after that, exitScript and its entrancePoint must both be
        // set.
        return entrance.FindExitPoint() && entrance.exitScript != null && entrance.exitScript.entrancePoint != null;
    }

    public void Activate(Approach approach)
    {
        _approach = approach;
        _round = StartOfRound.Instance;
        _camera = approach.Player.gameplayCamera;
        _startingRotation = _camera.transform.rotation;
        _startingFieldOfView = _camera.fieldOfView;
        _startedAt = Time.time;
        _active = this;
        // A teleport of this player by any means ends the run. ApplyView is hooked into every
        // render-pipeline context.
        _round.playerTeleportedEvent.AddListener(OnPlayerTeleported);
        RenderPipelineManager.beginContextRendering += ApplyView;
        PlaySound();
    }

    private void PlaySound()
    {
        SoundManager? sounds = SoundManager.Instance;
        AudioSource? source = sounds != null ? sounds.lowAction : null;
        // With no clip on the game's lowAction source, the run is silent.
        if (source == null || source.clip == null)
        {
            return;
        }
        HUDManager? hud = HUDManager.Instance;
        AudioSource? targetSource = hud != null ? hud.UIAudio : null;
        GameObject soundObject = new("SchizoLC Almost Here Sound");
        _sound = soundObject.AddComponent<AudioSource>();
        _sound.playOnAwake = false;
        _sound.spatialBlend = 0f;
        _sound.reverbZoneMix = 0f;
        // Plays as a non-spatial loop, routed through the HUD's UI mixer group when one exists and
        // otherwise through the source's own group.
        _sound.outputAudioMixerGroup = targetSource != null ? targetSource.outputAudioMixerGroup : source.outputAudioMixerGroup;
        _sound.volume = .9f;
        _sound.loop = true;
        _sound.clip = source.clip;
        _sound.Play();
    }

    /// <summary>
    /// Example: 0.5 s after the start, 0.5 / 2 = .25. The value is clamped, so it stays at 1 past
    /// the end.
    /// </summary>
    private float Progress => Mathf.Clamp01((Time.time - _startedAt) / Duration);

    public override void LateUpdate()
    {
        if (_active != this)
        {
            return;
        }
        PlayerControllerB player = _approach.Player;
        EntranceTeleport entrance = _approach.Entrance;
        // Ends without a teleport if any needed object is gone or disabled, the entrance is
        // hidden, the player loses control, or the player's inside state no longer fits the
        // entrance, for example after passing through it.
        if (_round == null || player == null || _camera == null || entrance == null || _approach.Door == null
            || !_approach.Door.enabled || !entrance.isActiveAndEnabled || MainlessEffect.HidesEntrance(entrance)
            || !CanControl(player, _round) || player.isInsideFactory == entrance.isEntranceToBuilding)
        {
            Deactivate();
            return;
        }
        if (Progress >= 1)
        {
            // Deactivate clears _active first; otherwise EntranceUsePatch would veto this
            // TeleportPlayer call.
            Deactivate();
            if (HasDestination(entrance))
            {
                IsTeleporting = true;
                try { entrance.TeleportPlayer(); }
                finally { IsTeleporting = false; }
            }
        }
        else if (_restoreView != null)
        {
            // ApplyView does nothing while a restore is pending. Restoring here, before the next
            // render, stops the view from stalling and lets ApplyView read the camera's real
            // values again.
            _round.StopCoroutine(_restoreView);
            RestoreView();
        }
    }

    /// <summary>
    /// Acts only on renders that include the gameplay camera, and only once per restore cycle
    /// because _restoreView blocks reentry.
    /// </summary>
    private void ApplyView(ScriptableRenderContext context, List<Camera> cameras)
    {
        Camera? camera = _camera;
        if (camera == null || !cameras.Contains(camera) || _round == null || _approach.Door == null
            || _approach.Player == null || _restoreView != null)
        {
            return;
        }
        float progress = Progress;
        Transform head = camera.transform;
        Quaternion naturalRotation = head.rotation;
        _cameraLocalRotation = head.localRotation;
        _cameraFieldOfView = camera.fieldOfView;
        Vector3 target = _approach.Door.bounds.center;
        // The target is flattened to eye height, so the blend ends on a level view aimed at the
        // door.
        target.y = head.position.y;
        Vector3 toDoor = target - head.position;
        // Skipped when the eye is almost straight above the door centre, where LookRotation has no
        // direction. The field of view still widens.
        if (toDoor.sqrMagnitude > .001f)
        {
            Quaternion lookRotation = Quaternion.LookRotation(toDoor);
            // Example at progress .5: halfway from the starting rotation to facing the door,
            // rolled 7.5 degrees about the view axis.
            Quaternion rotation = Quaternion.Lerp(_startingRotation, lookRotation, progress)
                * Quaternion.AngleAxis(progress * RollDegrees, Vector3.forward);
            _visor = _approach.Player.localVisor;
            // A visor that is not under the camera would not follow the new rotation, so it is
            // turned about the eye by the same change. A child visor follows the camera on its
            // own.
            if (_visor != null && !_visor.IsChildOf(head))
            {
                _visorLocalPosition = _visor.localPosition;
                _visorLocalRotation = _visor.localRotation;
                Quaternion visorRotation = rotation * Quaternion.Inverse(naturalRotation);
                _visor.SetPositionAndRotation(head.position + visorRotation * (_visor.position - head.position),
                    visorRotation * _visor.rotation);
            }
            else
            {
                _visor = null;
            }
            head.rotation = rotation;
        }
        // Measured from the field of view at Activate; at progress 1 it is 20 wider.
        camera.fieldOfView = _startingFieldOfView + progress * AddedFieldOfView;
        // Hosted on the round object, which is also where LateUpdate and Deactivate stop it.
        _restoreView = _round.StartCoroutine(RestoreViewAfterRendering());
    }

    private IEnumerator RestoreViewAfterRendering()
    {
        yield return EndOfFrame;
        RestoreView();
    }

    private void RestoreView()
    {
        if (_camera != null)
        {
            _camera.transform.localRotation = _cameraLocalRotation;
            _camera.fieldOfView = _cameraFieldOfView;
        }
        if (_visor != null)
        {
            _visor.localPosition = _visorLocalPosition;
            _visor.localRotation = _visorLocalRotation;
        }
        _visor = null;
        // Clearing this re-enables ApplyView for the next frame.
        _restoreView = null;
    }

    private void OnPlayerTeleported(PlayerControllerB player)
    {
        if (player == _approach.Player)
        {
            Deactivate();
        }
    }

    public void Deactivate()
    {
        // The cached door state is cleared even when this module is not active, so tracking starts
        // fresh. The rest runs only for the active run.
        _entrances = null;
        _facedExit = null;
        _facedDoor = null;
        if (_active != this)
        {
            return;
        }
        _active = null;
        RenderPipelineManager.beginContextRendering -= ApplyView;
        if (_sound != null)
        {
            _sound.Stop();
            Object.Destroy(_sound.gameObject);
        }
        _sound = null;
        if (_round != null)
        {
            _round.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);
        }
        if (_restoreView != null)
        {
            if (_round != null)
            {
                _round.StopCoroutine(_restoreView);
            }
            RestoreView();
        }
        _approach = default;
        _camera = null;
        _round = null;
    }

    public override void Dispose()
    {
        Deactivate();
        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>
    /// True while this player is being carried by a run.
    /// </summary>
    internal static bool BlocksJump(PlayerControllerB player)
    {
        return _active != null && _active._approach.Player == player;
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetFaceUnderwaterFilters))]
    private static class ApproachInputPatch
    {
        private static void Postfix(PlayerControllerB __instance)
        {
            // Only calls for the local player are tracked.
            if (__instance == GameNetworkManager.Instance?.localPlayerController)
            {
                _instance?.TrackApproach(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    private static class MovementPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo move = AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move));
            MethodInfo limit = AccessTools.Method(typeof(MovementPatch), nameof(Move));
            foreach (CodeInstruction instruction in instructions)
            {
                // Every CharacterController.Move call in PlayerControllerB.Update becomes a static
                // call to Move below. The controller and motion already on the stack become its
                // two arguments.
                if (instruction.Calls(move))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = limit;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Passes motion through unless a run is moving this controller. During a run, horizontal
        /// motion fades as progress grows. The part heading toward the door is braked within 1.5
        /// units of reach and capped at the gap left; vertical motion is kept. Example: distance
        /// .75 gives proximity .5, so a .2 advance is cut to min(.2 × .75, .75) = .15.
        /// </summary>
        private static CollisionFlags Move(CharacterController controller, Vector3 motion)
        {
            AlmostHereEffect? effect = _active;
            if (effect == null || effect._approach.Player == null || effect._approach.Player.thisController != controller
                || effect._camera == null || effect._approach.Door == null)
            {
                return controller.Move(motion);
            }
            Vector3 horizontal = new Vector3(motion.x, 0, motion.z) * (1 - effect.Progress);
            Vector3 eye = effect._camera.transform.position;
            Vector3 toDoor = effect._approach.Door.bounds.ClosestPoint(eye) - eye;
            // The gap until the door is within grabDistance + .25. At 0, all forward motion stops.
            float distance = Mathf.Max(0, toDoor.magnitude - effect._approach.Player.grabDistance - InteractionMargin);
            toDoor.y = 0;
            Vector3 doorDirection = toDoor.normalized;
            float advance = Vector3.Dot(horizontal, doorDirection);
            if (advance > 0)
            {
                float proximity = 1 - Mathf.Clamp01(distance / BrakingDistance);
                float allowed = Mathf.Min(advance * (1 - proximity * proximity), distance);
                horizontal -= doorDirection * (advance - allowed);
            }
            return controller.Move(new Vector3(horizontal.x, motion.y, horizontal.z));
        }
    }

    [HarmonyPatch(typeof(EntranceTeleport), nameof(EntranceTeleport.TeleportPlayer))]
    private static class EntranceUsePatch
    {
        private static bool Prefix(EntranceTeleport __instance)
        {
            // Skips the game's own teleport for the entrance a run is targeting; other entrances
            // work as normal.
            return _active == null || _active._approach.Entrance != __instance;
        }
    }
}
