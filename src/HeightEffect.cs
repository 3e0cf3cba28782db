/*
 * Plays a fake walk-off-and-fall for the local player while keeping their real body on the ledge.
 * TryPrepare traces ahead from a grounded jump and accepts only an edge with a deadly drop or a
 * kill trigger, unless the trigger is forced. Activate starts recording grounded positions. During
 * a short window, WalkInputPatch stops the body from stepping onto unsupported ground. LateUpdate
 * then runs a fixed-step capsule simulation of the fall, moves the camera to it (or to a death
 * view) each frame and puts the camera back after rendering, while WalkInputPatch walks the body
 * along the recorded path. The static _active means only one instance runs at once, and Deactivate
 * undoes everything.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

/// <summary>
/// One instance drives the effect, and the static _active links it to the Harmony patches, which
/// find it through ForPlayer.
/// </summary>
internal sealed class HeightEffect : EffectModule, IEffect<HeightEffect.Jump>
{
    /// <summary>
    /// Snapshot taken when the effect triggers: feet position, the lip where the fall starts and
    /// the horizontal approach velocity. For a forced trigger with no edge, Lip equals Feet and
    /// Velocity is zero.
    /// </summary>
    internal readonly struct Jump
    {
        public Jump(EffectContext context, Vector3 feet, Vector3 lip, Vector3 velocity)
        {
            Context = context;
            Feet = feet;
            Lip = lip;
            Velocity = velocity;
        }

        public EffectContext Context { get; }
        public Vector3 Feet { get; }
        public Vector3 Lip { get; }
        public Vector3 Velocity { get; }
    }

    /// <summary>
    /// Seconds after Activate during which the real body only records checkpoints; an earlier
    /// edge-guard capture in _velocityBeforeGuard skips the rest of this wait.
    /// </summary>
    private const float CheckpointWindow = 1f;
    /// <summary>
    /// Downward acceleration of the simulated fall, and also the lowest speed band that deals
    /// damage in IsLethalImpact.
    /// </summary>
    private const float Gravity = 38f;
    private const float InitialFallSpeed = 7f;
    /// <summary>
    /// Smallest drop height that TryFindFall treats as deadly.
    /// </summary>
    private const float LethalDrop = 30.305922f;
    /// <summary>
    /// In TryFindFall this is both the longest look-ahead in seconds along the velocity and the ray
    /// depth that still counts as ground.
    /// </summary>
    private const float WalkOffWindow = 0.55f;
    private const float DeathDisplayTime = 2.5f;
    /// <summary>
    /// The rendered ship rises by half this times t squared; after 2 s that is 12 m.
    /// </summary>
    private const float ShipLiftAcceleration = 6f;
    private const float LandingDisplayTime = 0.2f;
    private const float MaxSimulationTime = 5f;
    private const float MaxApproachTime = 2f;
    /// <summary>
    /// Fixed step of the fall simulation; frame time is accumulated and spent in these slices.
    /// </summary>
    private const float SimulationStep = 0.02f;
    /// <summary>
    /// Gap kept between the simulated capsule and surfaces. It is also the feet height above the
    /// controller's bottom.
    /// </summary>
    private const float CollisionSkin = 0.02f;
    /// <summary>
    /// Seconds of replay after which any unfinished walk back is stopped.
    /// </summary>
    private const float CheckpointWalkTimeout = 3f;
    private const float WaypointSpacing = 0.3f;
    /// <summary>
    /// Horizontal radius within which GetWalkInput treats a waypoint as reached.
    /// </summary>
    private const float WaypointTolerance = 0.2f;
    private static readonly int GameOver = Animator.StringToHash("gameOver");
    private static readonly int Revive = Animator.StringToHash("revive");
    private static readonly WaitForEndOfFrame EndOfFrame = new();
    /// <summary>
    /// FieldRefAccess builds the accessor once, so later reads and writes of these private fields
    /// cost no per-call reflection; the flag below is only set, in StopWalking.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool>
        ForcePositionUpdate = AccessTools.FieldRefAccess<PlayerControllerB, bool>(
            "updatePositionForNewlyJoinedClient");
    /// <summary>
    /// Read in ShowDeathView as the layer mask for pulling the death camera in front of walls.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, int>
        SpectateCollisionMask = AccessTools.FieldRefAccess<PlayerControllerB, int>(
            "walkableSurfacesNoPlayersMask");
    /// <summary>
    /// The running instance, or null. It gates TryPrepare, the patches and the early return in
    /// LateUpdate.
    /// </summary>
    private static HeightEffect? _active;

    /// <summary>
    /// Real feet positions recorded while grounded, each at least 0.3 m from the previous one. Any
    /// airborne, sinking or underwater frame clears it, so it always holds one unbroken stretch of
    /// ground. During replay it is walked from the newest entry back to _checkpointIndex.
    /// </summary>
    private readonly List<Vector3> _groundedPath = new();
    private Jump _jump;
    private StartOfRound? _round;
    private Camera? _camera;
    private Animator? _deathOverlay;
    private bool _showShipDeparture;
    /// <summary>
    /// Non-null while the camera, and possibly the ship, are displaced and a coroutine is waiting
    /// to put them back at end of frame.
    /// </summary>
    private Coroutine? _restoreView;
    private Transform? _renderedShip;
    private Vector3 _shipLocalPosition;
    private Vector3 _cameraLocalPosition;
    private Quaternion _cameraLocalRotation;
    private float _cameraFieldOfView;
    private float _startedAt;
    private float _replayStartedAt;
    private bool _replaying;
    private Vector3 _eyeOffset;
    private Vector3 _simulatedFeet;
    private Vector3 _previousSimulatedFeet;
    private Vector3 _approachTarget;
    /// <summary>
    /// Horizontal velocity captured the first time the edge guard zeroes walk force. Non-null ends
    /// the checkpoint wait early and seeds the simulated velocity.
    /// </summary>
    private Vector3? _velocityBeforeGuard;
    private float _approachSpeed;
    private float _takeoffSpeed;
    private Vector3 _airVelocity;
    private Vector2 _airInput;
    private float _fallSpeed;
    private float _airTime;
    private float _simulationTime;
    private float _simulationRemainder;
    /// <summary>
    /// Null while the simulation is running; set once by FinishFall to the time the fall ended.
    /// </summary>
    private float? _fallEndedAt;
    private float _walkEndedAt;
    /// <summary>
    /// Index of the next waypoint to walk toward in _groundedPath, or -1 when no walk is in
    /// progress.
    /// </summary>
    private int _nextWaypoint = -1;
    /// <summary>
    /// Entry of _groundedPath reached furthest along the jump direction, and that distance.
    /// </summary>
    private int _checkpointIndex;
    private float _checkpointDistance;

    internal static bool IsActive => _active != null;

    /// <summary>
    /// TryPrepare acts as the gate that decides whether a jump qualifies, and this instance is the
    /// handler that receives the resulting Jump.
    /// </summary>
    public override void Register(EffectRegistry registry)
    {
        registry.Register<Jump>("Height", EffectTrigger.Jumped,
            EffectRegistry.EffectImpact.Medium, 4f, TryPrepare, this);
    }

    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(WalkInputPatch)).Patch();
        harmony.CreateClassProcessor(typeof(JumpMotionPatch)).Patch();
    }

    /// <summary>
    /// Refuses while this or three other effects are running, and when the round, the HUD or its
    /// game-over animator is missing. A natural jump must show a deadly edge ahead; a forced one
    /// falls back to dropping on the spot.
    /// </summary>
    private bool TryPrepare(EffectContext context, out Jump jump)
    {
        jump = default;
        var player = context.Player;
        var round = StartOfRound.Instance;
        if (_active != null || AlmostHereEffect.IsActive || DrowningEffect.IsActive ||
            DerealizationEffect.IsActive ||
            round == null || !player.isPlayerControlled || player.isPlayerDead ||
            player.gameplayCamera == null || HUDManager.Instance == null ||
            HUDManager.Instance.gameOverAnimator == null)
            return false;

        var controller = player.thisController;
        var horizontal = Vector3.ProjectOnPlane(controller.velocity, Vector3.up);
        // Just after a jump press the controller can report almost no horizontal speed. Below 0.5
        // m/s, with stick input above about 0.44, the direction is rebuilt from input times
        // movementSpeed.
        if (horizontal.sqrMagnitude < 0.25f && player.moveInputVector.sqrMagnitude > 0.19f)
            horizontal = (player.transform.right * player.moveInputVector.x +
                player.transform.forward * player.moveInputVector.y).normalized *
                player.movementSpeed;

        var feet = controller.bounds.center;
        // Feet are probed 0.1 m above the capsule bottom so that the ground casts start just above
        // the floor instead of inside it.
        feet.y = controller.bounds.min.y + 0.1f;
        var mask = round.collidersAndRoomMaskAndDefault;
        // Only plain grounded footing qualifies; jetpack, water, sinking, sliding and slippery
        // floors are excluded.
        if (controller.isGrounded && !player.jetpackControls && !player.isUnderwater &&
            !player.isSinking && !player.isPlayerSliding && player.slipperyFloor <= 0f &&
            TryFindFall(feet, horizontal, mask, out var lip))
        {
            jump = new Jump(context, feet, lip, horizontal);
            return true;
        }

        if (!context.IsForced)
            return false;
        // A forced trigger without an edge uses feet as the lip and zero velocity, so the replay
        // starts with no approach and the body has nothing to walk toward.
        jump = new Jump(context, feet, feet, Vector3.zero);
        return true;
    }

    /// <summary>
    /// Steps along the velocity every 0.05 s up to WalkOffWindow. For example, at 4 m/s the samples
    /// lie 0.2 m apart out to 2.2 m. A wall between samples at knee height rejects the jump. Only
    /// the first sample with no ground below decides the result: its ballistic arc is traced for
    /// 1.2 s, then a vertical ray is cast.
    /// </summary>
    private static bool TryFindFall(Vector3 feet, Vector3 velocity, int mask, out Vector3 lip)
    {
        lip = feet;
        if (velocity.sqrMagnitude < 0.25f)
            return false;

        for (var seconds = 0.05f; seconds <= WalkOffWindow; seconds += 0.05f)
        {
            var sample = feet + velocity * seconds;
            if (Physics.Linecast(lip + Vector3.up * 0.5f, sample + Vector3.up * 0.5f,
                    mask, QueryTriggerInteraction.Ignore))
                return false;

            // The lip moves forward before the ground test, so it ends as the first unsupported
            // sample, not the last supported one.
            lip = sample;
            if (Physics.Raycast(sample, Vector3.down, WalkOffWindow, mask,
                    QueryTriggerInteraction.Ignore))
                continue;

            var previous = lip;
            const float delta = 0.05f;
            for (var time = delta; time <= 1.2f; time += delta)
            {
                var candidate = FallPosition(lip, velocity, time);
                var blocked = Physics.Linecast(previous, candidate, out var hit, mask,
                    QueryTriggerInteraction.Ignore);
                if (blocked)
                    candidate = hit.point;
                if (CrossesKillVolume(previous, candidate))
                    return true;
                // A blocked arc that is not yet deep enough stops the arc trace, and the vertical
                // ray below the lip makes the final call.
                if (blocked || lip.y - candidate.y >= LethalDrop)
                {
                    if (lip.y - candidate.y >= LethalDrop)
                        return true;
                    break;
                }
                previous = candidate;
            }

            var end = Physics.Raycast(lip, Vector3.down, out var landing, LethalDrop, mask,
                QueryTriggerInteraction.Ignore)
                ? landing.point
                : lip - Vector3.up * LethalDrop;
            // A missed ray sets end exactly LethalDrop below the lip; the 0.01 tolerance keeps
            // float rounding from rejecting that case.
            return lip.y - end.y >= LethalDrop - 0.01f || CrossesKillVolume(lip, end);
        }

        return false;
    }

    /// <summary>
    /// Uses all layers and includes triggers, because kill volumes are trigger colliders on any
    /// layer. A KillLocalPlayer on the hit collider or a parent counts, unless it only deals
    /// damage.
    /// </summary>
    private static bool CrossesKillVolume(Vector3 start, Vector3 end)
    {
        var displacement = end - start;
        foreach (var hit in Physics.RaycastAll(start, displacement, displacement.magnitude,
                     -1, QueryTriggerInteraction.Collide))
        {
            var kill = hit.collider.GetComponentInParent<KillLocalPlayer>();
            if (kill != null && !kill.justDamage)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Ballistic position after time seconds with an initial downward speed. At 4 m/s and 0.5 s: 2
    /// m out and 7·0.5 + 19·0.25 = 8.25 m down.
    /// </summary>
    private static Vector3 FallPosition(Vector3 lip, Vector3 velocity, float time)
    {
        return lip + velocity * time - Vector3.up * (InitialFallSpeed * time +
            Gravity / 2f * time * time);
    }

    /// <summary>
    /// The path is cleared before the first RecordCheckpoint call, so the checkpoint distance
    /// restarts from negative infinity. The teleport listener added here is removed only in
    /// Deactivate.
    /// </summary>
    public void Activate(Jump jump)
    {
        _jump = jump;
        _round = StartOfRound.Instance;
        var player = jump.Context.Player;
        _camera = player.gameplayCamera;
        _startedAt = Time.time;
        _velocityBeforeGuard = null;
        _airInput = player.moveInputVector;
        ClearGroundedPath();
        _active = this;
        _round!.playerTeleportedEvent.AddListener(OnPlayerTeleported);
        RecordCheckpoint(player);
    }

    /// <summary>
    /// Any loss of normal control, a ship state change, a location change or a missing camera
    /// cancels the effect. Before the replay, checkpoints are recorded until the window passes. The
    /// replay then starts only if the body is still on ground.
    /// </summary>
    public override void LateUpdate()
    {
        if (_active != this)
            return;
        var player = _jump.Context.Player;
        if (_round == null || !_round.shipHasLanded || _round.shipIsLeaving ||
            player == null || player.isPlayerDead || !player.isPlayerControlled ||
            player.inSpecialInteractAnimation || player.isClimbingLadder ||
            player.isFreeCamera || _camera == null || !_camera.isActiveAndEnabled ||
            EffectContext.GetLocation(player) != _jump.Context.Location)
        {
            Deactivate();
            return;
        }

        if (!_replaying)
        {
            RecordCheckpoint(player);
            if (_velocityBeforeGuard == null && Time.time - _startedAt < CheckpointWindow)
                return;
            if (!player.thisController.isGrounded || player.isSinking || player.isUnderwater)
            {
                Deactivate();
                return;
            }
            // The walk back begins at the newest recorded position.
            _nextWaypoint = _groundedPath.Count - 1;
            var controller = player.thisController;
            _simulatedFeet = controller.bounds.center;
            _simulatedFeet.y = controller.bounds.min.y + CollisionSkin;
            _previousSimulatedFeet = _simulatedFeet;
            _eyeOffset = _camera.transform.position - _simulatedFeet;
            // Steering target two radii past the lip, so that the simulated capsule fully clears
            // the edge. With zero velocity, normalized gives zero and the target is the lip
            // itself.
            _approachTarget = _jump.Lip + _jump.Velocity.normalized * (controller.radius * 2f);
            _airVelocity = _velocityBeforeGuard ?? Vector3.ProjectOnPlane(
                controller.velocity, Vector3.up);
            _approachSpeed = _airVelocity.magnitude;
            _takeoffSpeed = 0f;
            _fallSpeed = InitialFallSpeed;
            _airTime = 0f;
            _simulationTime = 0f;
            _simulationRemainder = 0f;
            _fallEndedAt = null;
            _replaying = true;
            _replayStartedAt = Time.time;
        }

        var elapsed = Time.time - _replayStartedAt;
        // Walking may stop here by timeout, or earlier in GetWalkInput when waypoints run out.
        if (_nextWaypoint >= 0 && elapsed >= CheckpointWalkTimeout)
            StopWalking(player);
        AdvanceFall(player);
        // The effect ends only after both the fall and the walk are done. A death view holds 2.5 s
        // from whichever of the two ended later; a plain landing holds 0.2 s from the fall's end.
        if (_fallEndedAt is float fallEndedAt && _nextWaypoint < 0)
        {
            var finalDisplayStartedAt = _deathOverlay != null
                ? Mathf.Max(fallEndedAt, _walkEndedAt) : fallEndedAt;
            var finalDisplayTime = _deathOverlay != null ? DeathDisplayTime : LandingDisplayTime;
            if (Time.time - finalDisplayStartedAt >= finalDisplayTime)
            {
                EffectRuntime.Current?.BlinkOnReturn();
                Deactivate();
                return;
            }
        }
        // Called every frame, because RestoreViewAfterRendering undoes the view after each frame
        // is rendered.
        ShowFallView();
    }

    /// <summary>
    /// Accumulates frame time, capped at 0.1 s so that a hitch adds at most five steps, and spends
    /// it in SimulationStep slices. Two 1/60 s frames give one step with 0.013 s left over.
    /// _airTime equal to 0 marks the approach phase, where the capsule still walks and the downward
    /// sweep snaps it to ground. After takeoff, gravity builds and the stick only nudges the
    /// velocity.
    /// </summary>
    private void AdvanceFall(PlayerControllerB player)
    {
        if (_fallEndedAt != null)
            return;
        _simulationRemainder += Mathf.Min(Time.deltaTime, 0.1f);
        var controller = player.thisController;
        var radius = Mathf.Max(0.05f, controller.radius - controller.skinWidth);
        var height = Mathf.Max(radius * 2f, controller.height - controller.skinWidth);
        var speed = player.movementSpeed / Mathf.Max(1f, player.carryWeight);
        // _airInput holds the real stick input captured before WalkInputPatch overrides it, so the
        // player steers the imagined fall.
        var input = Vector3.ClampMagnitude(player.transform.right * _airInput.x +
            player.transform.forward * _airInput.y, 1f);
        while (_simulationRemainder >= SimulationStep && _fallEndedAt == null)
        {
            _simulationRemainder -= SimulationStep;
            _simulationTime += SimulationStep;
            _previousSimulatedFeet = _simulatedFeet;
            var takingOff = _airTime == 0f;
            if (takingOff)
            {
                var targetSpeed = Mathf.Max(speed, _approachSpeed);
                var friction = targetSpeed * 10f;
                var desired = input * targetSpeed;
                // Without steering input, the approach heads straight for _approachTarget: it
                // would cover the remaining distance in one step, clamped to the target speed.
                if (_jump.Velocity != Vector3.zero && input.sqrMagnitude < 0.19f)
                    desired = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(
                        _approachTarget - _simulatedFeet, Vector3.up) / SimulationStep, targetSpeed);
                _airVelocity = Vector3.MoveTowards(_airVelocity, desired, friction * SimulationStep);
            }
            else if (input.sqrMagnitude > 0.01f)
            {
                var desired = input.normalized * Mathf.Max(_takeoffSpeed, speed * input.magnitude);
                _airVelocity = Vector3.MoveTowards(_airVelocity, desired,
                    speed * 1.33f * SimulationStep);
            }
            var horizontal = _airVelocity * SimulationStep;
            // A horizontal hit slides the velocity along the surface and flattens it, so a wall
            // doesn't lift or sink the capsule.
            if (SweepBody(horizontal, radius, height, out var surface))
            {
                var slide = Vector3.ProjectOnPlane(_airVelocity, surface.normal);
                _airVelocity = Vector3.ProjectOnPlane(slide, Vector3.up);
            }
            // SweepBody may have ended the fall on a kill trigger.
            if (_fallEndedAt != null)
                break;

            if (!takingOff)
                _fallSpeed += Gravity * SimulationStep;
            // Fall speed is capped at 150 m/s.
            var displacement = Vector3.down * (Mathf.Min(150f, _fallSpeed) * SimulationStep);
            // Only surfaces with a normal's y above 0.45 count as ground; steeper faces let the
            // capsule keep falling.
            var groundBlocked = SweepBody(displacement, radius, height, out var groundSurface) &&
                groundSurface.normal.y > 0.45f;
            if (_fallEndedAt != null)
                break;
            if (groundBlocked)
            {
                // A touch after less than 0.1 s in the air counts as still walking, which resets
                // the fall state instead of landing.
                if (_airTime >= 0.1f)
                {
                    FinishFall(IsLethalImpact(player, _fallSpeed));
                    return;
                }
                _airTime = 0f;
                _fallSpeed = InitialFallSpeed;
            }
            else
            {
                if (takingOff)
                    _takeoffSpeed = _airVelocity.magnitude;
                _airTime += SimulationStep;
            }

            // Caps at 2 s of approach without leaving ground and 5 s in total, both ending without
            // death.
            if ((groundBlocked && _simulationTime >= MaxApproachTime) ||
                _simulationTime >= MaxSimulationTime)
                FinishFall(false);
        }
    }

    /// <summary>
    /// Casts the capsule spanned from feet + radius to feet + height − radius, and moves
    /// _simulatedFeet up to CollisionSkin short of any hit. When death is allowed, kill triggers
    /// along the travelled part end the fall as lethal at the trigger. Those in ship-guarded
    /// volumes are skipped while the player is inside the factory or ship room.
    /// </summary>
    private bool SweepBody(Vector3 displacement, float radius, float height, out RaycastHit surface)
    {
        surface = default;
        var distance = displacement.magnitude;
        if (distance <= 0f)
            return false;
        var direction = displacement / distance;
        var bottom = _simulatedFeet + Vector3.up * radius;
        var top = _simulatedFeet + Vector3.up * (height - radius);
        var mask = _round!.collidersAndRoomMaskAndDefault;
        var blocked = Physics.CapsuleCast(bottom, top, radius, direction, out surface,
            distance + CollisionSkin, mask, QueryTriggerInteraction.Ignore);
        var travel = blocked ? Mathf.Clamp(surface.distance - CollisionSkin, 0f, distance) : distance;
        var player = _jump.Context.Player;
        if (player.AllowPlayerDeath())
        {
            foreach (var hit in Physics.CapsuleCastAll(bottom, top, radius, direction, travel,
                         -1, QueryTriggerInteraction.Collide))
            {
                var kill = hit.collider.GetComponentInParent<KillLocalPlayer>();
                if (kill == null || kill.justDamage)
                    continue;
                if (kill.disallowKillingInShip && (player.isInsideFactory ||
                        player.isInHangarShipRoom))
                    continue;
                _simulatedFeet += direction * hit.distance;
                FinishFall(true);
                // Returns the wall result even after a kill, and callers then check _fallEndedAt
                // and break.
                return blocked;
            }
        }
        _simulatedFeet += direction * travel;
        return blocked;
    }

    /// <summary>
    /// Maps landing speed to damage bands. At 42 m/s the damage is 50, lethal at 50 health or less.
    /// At 39 m/s it is 30, lethal only when critically injured with 30 health or less.
    /// </summary>
    private static bool IsLethalImpact(PlayerControllerB player, float speed)
    {
        if (!player.AllowPlayerDeath() || player.isSpeedCheating)
            return false;
        var damage = speed > 48.5f ? 100 :
            speed > 45f ? 80 :
            speed > 40f ? 50 :
            speed > Gravity ? 30 : 0;
        return damage >= player.health && (damage >= 50 || player.criticallyInjured);
    }

    /// <summary>
    /// Always records the end time. The game-over overlay and sound play only for a lethal end with
    /// an animator present. The ship departure shot is chosen only when no other controlled, living
    /// player remains.
    /// </summary>
    private void FinishFall(bool lethal)
    {
        _fallEndedAt = Time.time;
        var hud = HUDManager.Instance;
        if (!lethal || hud == null || hud.gameOverAnimator == null)
            return;

        _showShipDeparture = true;
        var player = _jump.Context.Player;
        foreach (var other in _round!.allPlayerScripts)
        {
            if (other != null && other != player && other.isPlayerControlled &&
                !other.isPlayerDead)
            {
                _showShipDeparture = false;
                break;
            }
        }

        _deathOverlay = hud.gameOverAnimator;
        // Any pending revive trigger is cleared before gameOver is set.
        _deathOverlay.ResetTrigger(Revive);
        _deathOverlay.SetTrigger(GameOver);
        hud.UIAudio.PlayOneShot(_round.playerFallDeath);
    }

    /// <summary>
    /// Positions closer than 0.3 m (0.09 squared) to the last entry are skipped. Progress is the
    /// dot product with the jump direction, or the squared horizontal distance when there is none.
    /// For example, entries at 0.3, 0.6 and then 0.2 m along the jump keep the checkpoint at the
    /// 0.6 m entry.
    /// </summary>
    private void RecordCheckpoint(PlayerControllerB player)
    {
        if (!player.thisController.isGrounded || player.isSinking || player.isUnderwater)
        {
            ClearGroundedPath();
            return;
        }

        var position = player.transform.position;
        if (_groundedPath.Count > 0 &&
            (position - _groundedPath[_groundedPath.Count - 1]).sqrMagnitude < WaypointSpacing * WaypointSpacing)
            return;
        _groundedPath.Add(position);
        var offset = Vector3.ProjectOnPlane(position - _jump.Feet, Vector3.up);
        var distance = _jump.Velocity == Vector3.zero
            ? offset.sqrMagnitude
            : Vector3.Dot(offset, _jump.Velocity.normalized);
        if (distance > _checkpointDistance)
        {
            _checkpointIndex = _groundedPath.Count - 1;
            _checkpointDistance = distance;
        }
    }

    private void ClearGroundedPath()
    {
        _groundedPath.Clear();
        _checkpointIndex = 0;
        // Negative infinity lets the first new entry always become the checkpoint.
        _checkpointDistance = float.NegativeInfinity;
    }

    /// <summary>
    /// A still-pending restore is run first, so the saved pose is the real one rather than last
    /// frame's displaced one. The camera is moved only for rendering and is put back at end of
    /// frame.
    /// </summary>
    private void ShowFallView()
    {
        if (_restoreView != null)
        {
            _round!.StopCoroutine(_restoreView);
            RestoreView();
        }
        var cameraTransform = _camera!.transform;
        _cameraLocalPosition = cameraTransform.localPosition;
        _cameraLocalRotation = cameraTransform.localRotation;
        _cameraFieldOfView = _camera.fieldOfView;
        if (_deathOverlay != null)
        {
            ShowDeathView(cameraTransform);
        }
        else
        {
            // Interpolates between the last two steps by the leftover fraction; 0.01 s left gives
            // the halfway point.
            var feet = _fallEndedAt != null ? _simulatedFeet :
                Vector3.Lerp(_previousSimulatedFeet, _simulatedFeet,
                    _simulationRemainder / SimulationStep);
            cameraTransform.position = feet + _eyeOffset;
        }
        _restoreView = _round!.StartCoroutine(RestoreViewAfterRendering());
    }

    /// <summary>
    /// Copies the spectator field of view. It then shows either the ship leaving or a camera 1.3 m
    /// behind a point 0.45 m above the simulated feet, pulled to 0.25 m before any wall within 1.4
    /// m and looking at that point. Because the camera is restored each frame, its forward is the
    /// player's real look, so mouse movement orbits the view.
    /// </summary>
    private void ShowDeathView(Transform cameraTransform)
    {
        var spectate = _round!.spectateCamera;
        if (spectate != null)
            _camera!.fieldOfView = spectate.fieldOfView;
        if (_showShipDeparture && _round.shipAnimator != null &&
            _round.gameOverCameraHandle != null)
        {
            ShowShipDeparture(cameraTransform);
            return;
        }
        var view = _simulatedFeet + Vector3.up * 0.45f;
        var outward = new Ray(view, -cameraTransform.forward);
        var distance = 1.3f;
        if (Physics.Raycast(outward, out var hit, 1.4f,
                SpectateCollisionMask(_jump.Context.Player), QueryTriggerInteraction.Ignore))
            distance = Mathf.Max(0.02f, hit.distance - 0.25f);
        cameraTransform.position = outward.GetPoint(distance);
        cameraTransform.LookAt(view);
    }

    /// <summary>
    /// Saves the ship's local position, then lifts it from its current pose by the lift curve since
    /// the fall ended; RestoreView returns it.
    /// </summary>
    private void ShowShipDeparture(Transform cameraTransform)
    {
        _renderedShip = _round!.shipAnimator.transform;
        _shipLocalPosition = _renderedShip.localPosition;
        var time = Time.time - _fallEndedAt!.Value;
        _renderedShip.position += Vector3.up *
            (ShipLiftAcceleration / 2f * time * time);
        var handle = _round.gameOverCameraHandle;
        cameraTransform.SetPositionAndRotation(handle.position, handle.rotation);
    }

    /// <summary>
    /// WaitForEndOfFrame resumes after the frame has rendered, so the displaced pose is seen but
    /// never kept.
    /// </summary>
    private IEnumerator RestoreViewAfterRendering()
    {
        yield return EndOfFrame;
        RestoreView();
    }

    private void RestoreView()
    {
        if (_renderedShip != null)
            _renderedShip.localPosition = _shipLocalPosition;
        // Cleared so that a second restore never moves the ship again.
        _renderedShip = null;
        if (_camera != null)
        {
            _camera.transform.SetLocalPositionAndRotation(_cameraLocalPosition,
                _cameraLocalRotation);
            _camera.fieldOfView = _cameraFieldOfView;
        }
        _restoreView = null;
    }

    /// <summary>
    /// Probes one radius ahead, or this frame's travel if that is larger, casting 0.65 m down from
    /// 0.35 m above the bottom; ground up to 0.3 m below the feet counts. A zero direction probes
    /// straight down. It is false whenever the body is not normally grounded.
    /// </summary>
    private bool HasGroundAhead(PlayerControllerB player, Vector3 direction)
    {
        var controller = player.thisController;
        var from = controller.bounds.center;
        from.y = controller.bounds.min.y + 0.35f;
        var reach = Mathf.Max(controller.radius, controller.velocity.magnitude * Time.deltaTime);
        var sample = from + direction.normalized * reach;
        return controller.isGrounded && !player.isSinking && !player.isUnderwater &&
            !player.jetpackControls && Physics.Raycast(sample, Vector3.down, 0.65f,
            _round!.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Pops waypoints within 0.2 m horizontally and 0.45 m vertically, from the newest down to the
    /// checkpoint. It returns a 0.65-strength input toward the next waypoint in the player's local
    /// axes. If there are no waypoints left or no ground ahead, it stops the walk and returns zero.
    /// </summary>
    private Vector2 GetWalkInput(PlayerControllerB player)
    {
        var feet = player.transform.position;
        while (_nextWaypoint >= _checkpointIndex)
        {
            var toTarget = _groundedPath[_nextWaypoint] - feet;
            var horizontal = Vector3.ProjectOnPlane(toTarget, Vector3.up);
            if (horizontal.sqrMagnitude <= WaypointTolerance * WaypointTolerance &&
                Mathf.Abs(toTarget.y) < 0.45f)
            {
                _nextWaypoint--;
                continue;
            }

            if (!HasGroundAhead(player, horizontal))
                break;
            horizontal.Normalize();
            return 0.65f * new Vector2(
                Vector3.Dot(horizontal, player.transform.right),
                Vector3.Dot(horizontal, player.transform.forward));
        }

        StopWalking(player);
        return Vector2.zero;
    }

    /// <summary>
    /// _walkEndedAt feeds the death display timing in LateUpdate.
    /// </summary>
    private void StopWalking(PlayerControllerB player)
    {
        _nextWaypoint = -1;
        _walkEndedAt = Time.time;
        ForcePositionUpdate(player) = true;
    }

    private void OnPlayerTeleported(PlayerControllerB player)
    {
        if (player == _jump.Context.Player)
            Deactivate();
    }

    /// <summary>
    /// Safe to call repeatedly, because only the active instance proceeds. A pending view restore
    /// runs immediately. Revive is triggered only if the player is still alive, so a real death
    /// keeps its screen.
    /// </summary>
    public void Deactivate()
    {
        if (_active != this)
            return;
        _active = null;
        if (_round != null)
            _round.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);
        if (_restoreView != null)
        {
            if (_round != null)
                _round.StopCoroutine(_restoreView);
            RestoreView();
        }
        if (_deathOverlay != null)
        {
            _deathOverlay.ResetTrigger(GameOver);
            var player = _jump.Context.Player;
            if (player != null && !player.isPlayerDead)
                _deathOverlay.SetTrigger(Revive);
        }
        _round = null;
        _camera = null;
        _deathOverlay = null;
        _showShipDeparture = false;
        _replaying = false;
        _nextWaypoint = -1;
        ClearGroundedPath();
    }

    private static HeightEffect? ForPlayer(PlayerControllerB player)
    {
        // The static field is read once, so the check and the returned instance are the same
        // object.
        var active = _active;
        return active != null && player == active._jump.Context.Player ? active : null;
    }

    internal static bool BlocksJump(PlayerControllerB player)
    {
        return ForPlayer(player) != null;
    }

    /// <summary>
    /// Postfix on a PlayerControllerB method that reaches the private walkForce. During replay it
    /// replaces input with the walk back, or with zero. Before replay it acts as an edge guard:
    /// movement toward ground-less space is cancelled, and the velocity at that moment is captured
    /// once.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SetFaceUnderwaterFilters")]
    static class WalkInputPatch
    {
        static void Postfix(PlayerControllerB __instance, ref Vector3 ___walkForce)
        {
            var effect = ForPlayer(__instance);
            if (effect == null)
                return;

            // Raw input is saved before any overwrite; it steers the simulated fall.
            effect._airInput = __instance.moveInputVector;
            if (effect._replaying)
            {
                var walking = effect._nextWaypoint >= 0 &&
                    !__instance.disableMoveInput && !__instance.isTypingChat &&
                    !__instance.quickMenuManager.isMenuOpen;
                __instance.moveInputVector = walking
                    ? effect.GetWalkInput(__instance) : Vector2.zero;
                // Walk force is also cleared when GetWalkInput has just ended the walk.
                if (!walking || effect._nextWaypoint < 0)
                    ___walkForce = Vector3.zero;
                return;
            }

            var input = __instance.moveInputVector;
            var inputDirection = __instance.transform.right * input.x +
                __instance.transform.forward * input.y;
            var forwardGround = effect.HasGroundAhead(__instance, ___walkForce);
            var inputGround = effect.HasGroundAhead(__instance, inputDirection);
            if (!forwardGround || !inputGround)
            {
                var current = Vector3.ProjectOnPlane(__instance.thisController.velocity, Vector3.up);
                // Only the first guard event is kept: the current velocity if above 0.2 m/s,
                // otherwise the jump's velocity.
                effect._velocityBeforeGuard ??= current.sqrMagnitude > 0.04f
                    ? current : effect._jump.Velocity;
                ___walkForce = Vector3.zero;
            }
            else if (input.sqrMagnitude > 0.19f)
            {
                // Real input with ground both ways clears the capture, so the checkpoint window
                // applies again.
                effect._velocityBeforeGuard = null;
            }
            if (!inputGround)
                __instance.moveInputVector = Vector2.zero;
        }
    }

    /// <summary>
    /// Replaces the PlayerJump coroutine with an empty one and clears isJumping, skipping the
    /// original, so the player cannot jump while the effect runs for them.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "PlayerJump")]
    static class JumpMotionPatch
    {
        static bool Prefix(PlayerControllerB __instance, ref bool ___isJumping,
            ref IEnumerator __result)
        {
            if (ForPlayer(__instance) == null)
                return true;
            ___isJumping = false;
            __result = StayOnGround();
            return false;
        }

        private static IEnumerator StayOnGround()
        {
            yield break;
        }
    }
}
