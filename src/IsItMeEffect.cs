/*
 * Watches the local player's movement in the facility each frame and records when a point one unit
 * above their feet crosses the plane of an open tracked doorway. One second later, if that doorway
 * is still open and no teammate stands within five units of its floor point, it stores that point
 * and fires the door-crossed trigger. The registry then calls TryPrepare, which captures the
 * stored point (or a point ahead of the camera when forced), and Activate, which builds a
 * bone-by-bone copy of the player's skinned mesh there. LateUpdate turns each copy toward the
 * player and destroys it when approached, two seconds after it is first seen, or eight seconds
 * after it appears if never seen. Doorways are gathered by Harmony patches on door initialisation
 * and by a scan at install, both reaching the instance through the static _tracking field.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace SchizoLC;

/// <summary>
/// Shows a copy of the local player standing in a doorway they recently walked
/// through, provided no teammate is close by. The copy turns toward the viewer,
/// plays a Bracken's anger voice when one can be found, and disappears shortly
/// after being seen, after a timeout, or when approached.
/// </summary>
internal sealed class IsItMeEffect : EffectModule, IEffect<IsItMeEffect.Appearance>
{
    /// <summary>
    /// Carries data from TryPrepare to Activate: the player whose body is copied, the floor point
    /// for the copy, and the anger voice to clone, which may be null.
    /// </summary>
    internal readonly struct Appearance(PlayerControllerB player, Vector3 position, AudioSource voice)
    {
        public PlayerControllerB Player { get; } = player;
        public Vector3 Position { get; } = position;
        public AudioSource Voice { get; } = voice;
    }

    /// <summary>
    /// One live copy: its root object, the copied renderer whose layer decides visibility, the
    /// real-time deadline used if it is never seen, and the earlier deadline set once it has been
    /// seen.
    /// </summary>
    private sealed class Apparition(GameObject root, SkinnedMeshRenderer mesh, double unseenUntil)
    {
        public GameObject Root { get; } = root;
        public SkinnedMeshRenderer Mesh { get; } = mesh;
        public double UnseenUntil { get; } = unseenUntil;
        public double? HideAt { get; set; }
    }

    /// <summary>
    /// A doorway crossing awaiting confirmation at CheckAt, one second after it happened.
    /// </summary>
    private readonly struct Crossing(Doorway opening, double checkAt)
    {
        public Doorway Opening { get; } = opening;
        public double CheckAt { get; } = checkAt;
    }

    /// <summary>
    /// The appearance is cancelled if a living, controlled teammate is within this distance of the
    /// copy's floor point.
    /// </summary>
    private const float TeammateRadius = 5f;
    /// <summary>
    /// Squared and compared with the squared distance from the player (or from the camera when the
    /// player is dead) to the copy.
    /// </summary>
    private const float DismissDistance = 1.5f;
    /// <summary>
    /// Lifetimes in real seconds: 2 after the copy is first seen, 8 if it is never seen.
    /// </summary>
    private const double SeenDuration = 2.0;
    private const double UnseenDuration = 8.0;
    /// <summary>
    /// Reflective accessors for the private open-state fields of the two door kinds, read by
    /// IsOpen.
    /// </summary>
    private static readonly AccessTools.FieldRef<DoorLock, bool> IsDoorOpened =
        AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");
    private static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> IsSecurityDoorOpen =
        AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("isDoorOpen");
    /// <summary>
    /// Fired by TrackCrossings and registered in Register as this effect's trigger.
    /// </summary>
    private readonly EffectTrigger _doorCrossed = new();
    private readonly List<Apparition> _apparitions = [];
    private readonly List<Doorway> _doorways = [];
    /// <summary>
    /// Every crossing is queued with now + 1.0, so CheckAt only grows along the queue and
    /// TrackCrossings can stop at the first entry that is not yet due.
    /// </summary>
    private readonly Queue<Crossing> _crossings = new();
    /// <summary>
    /// Written by TrackCrossings immediately before the trigger fires, and read by TryPrepare.
    /// </summary>
    private Vector3 _doorPosition;
    /// <summary>
    /// Static so the static Harmony patch methods can reach the instance; it is set in
    /// InstallPatches and cleared in Dispose.
    /// </summary>
    private static IsItMeEffect? _tracking;
    /// <summary>
    /// Player whose _previousPosition is valid; it is null after ResetCrossings, so the next frame
    /// only records a position instead of testing a step from a stale one.
    /// </summary>
    private PlayerControllerB? _walkingPlayer;
    private Vector3 _previousPosition;

    public override void Register(EffectRegistry registry)
    {
        registry.Register(
            "IsItMe",
            _doorCrossed,
            EffectRegistry.EffectImpact.Low,
            2f,
            TryPrepare,
            this,
            null,
            true,
            false);
    }

    /// <summary>
    /// Refuses when the camera, the player's mesh or animator, or the animator controller used for
    /// other clients is missing, because Activate needs all of them.
    /// </summary>
    private bool TryPrepare(EffectContext context, out Appearance appearance)
    {
        appearance = default;

        var round = StartOfRound.Instance;
        var viewer = round.activeCamera;
        var player = context.Player;
        var model = player.thisPlayerModel;
        var animator = player.playerBodyAnimator;

        if (viewer == null || model == null || model.sharedMesh == null ||
            animator == null || round.otherClientsAnimatorController == null)
        {
            return false;
        }

        var position = _doorPosition;
        if (context.IsForced)
        {
            var cameraTransform = viewer.transform;
            // Horizontal camera forward, which is zero when looking straight up or down; the
            // player's facing is used then. Example: a camera at (0,2,0) looking along +z gives
            // (0,2,3), which is then dropped to a floor within 5 units below, or set to the
            // player's height if none is hit.
            var forward = Vector3.ProjectOnPlane(cameraTransform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude == 0f)
            {
                forward = player.transform.forward;
            }
            position = cameraTransform.position + forward * 3f;
            position = FindFloor(position, 5f, round, player.transform.position.y);
        }

        appearance = new Appearance(player, position, FindBrackenVoice(round));
        return true;
    }

    /// <summary>
    /// Returns the anger voice of the first FlowermanAI prefab, across all levels in order, that
    /// has a clip. It returns null if there is none, and Activate then makes the copy silent. The
    /// prefab's source is only read for its settings.
    /// </summary>
    private static AudioSource? FindBrackenVoice(StartOfRound round)
    {
        foreach (var level in round.levels)
        {
            if (level == null || level.Enemies == null)
            {
                continue;
            }

            foreach (var enemy in level.Enemies)
            {
                var prefab = enemy?.enemyType?.enemyPrefab;
                if (prefab != null && prefab.TryGetComponent<FlowermanAI>(out var ai) &&
                    ai.creatureAngerVoice != null && ai.creatureAngerVoice.clip != null)
                {
                    return ai.creatureAngerVoice;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Casts straight down up to distance against the room, default and foliage mask, ignoring
    /// triggers. On a miss it keeps x and z and uses fallbackHeight as y.
    /// </summary>
    private static Vector3 FindFloor(Vector3 from, float distance, StartOfRound round, float fallbackHeight)
    {
        if (Physics.Raycast(from, Vector3.down, out var hit, distance,
                round.collidersRoomDefaultAndFoliage, QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }

        return new Vector3(from.x, fallbackHeight, from.z);
    }

    public void Activate(Appearance appearance)
    {
        var player = appearance.Player;
        var model = player.thisPlayerModel;
        var animator = player.playerBodyAnimator;

        // The root is built inactive and enabled only after the renderer, animator and facing are
        // set, so the copy first appears fully assembled.
        var root = new GameObject("SchizoLC Is It Me");
        root.SetActive(false);
        root.transform.position = appearance.Position;

        // Maps each original transform to its copy. Seeding the player's root with the new root
        // makes every copied chain stop there, so the copy keeps the player's local layout beneath
        // its own root.
        var transforms = new Dictionary<Transform, Transform>
        {
            [player.transform] = root.transform,
        };
        var meshParent = CopyTransform(model.transform, transforms);
        var mesh = meshParent.gameObject.AddComponent<SkinnedMeshRenderer>();
        mesh.sharedMesh = model.sharedMesh;
        mesh.sharedMaterials = model.sharedMaterials;
        mesh.localBounds = model.localBounds;
        // Each non-null bone is replaced by its copy so the new renderer deforms its own skeleton;
        // null entries stay null.
        var bones = model.bones;
        for (var i = 0; i < bones.Length; ++i)
        {
            if (bones[i] != null)
            {
                bones[i] = CopyTransform(bones[i], transforms);
            }
        }
        mesh.bones = bones;
        if (model.rootBone != null)
        {
            mesh.rootBone = CopyTransform(model.rootBone, transforms);
        }

        // The copy's animator runs the other-clients controller with root motion off, so animation
        // cannot move the root off its point. AlwaysAnimate keeps it posed even when culled.
        var animatorParent = CopyTransform(animator.transform, transforms);
        var copiedAnimator = animatorParent.gameObject.AddComponent<Animator>();
        copiedAnimator.avatar = animator.avatar;
        copiedAnimator.runtimeAnimatorController = StartOfRound.Instance.otherClientsAnimatorController;
        copiedAnimator.applyRootMotion = false;
        copiedAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        var sourceVoice = appearance.Voice;
        AudioSource? voice = null;
        if (sourceVoice != null)
        {
            voice = root.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.clip = sourceVoice.clip;
            voice.volume = sourceVoice.volume;
            voice.outputAudioMixerGroup = sourceVoice.outputAudioMixerGroup;
            // Fully 3D sound that fades linearly between 2 and 18 units from the copy.
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = 2f;
            voice.maxDistance = 18f;
        }

        // Turns the copy fully toward the camera at once; afterwards LateUpdate turns it by at
        // most 360 degrees per second.
        Face(root.transform, StartOfRound.Instance.activeCamera.transform.position, 360f);
        _apparitions.Add(new Apparition(root, mesh, Time.realtimeSinceStartupAsDouble + UnseenDuration));
        root.SetActive(true);
        if (voice != null)
        {
            voice.Play();
        }
    }

    /// <summary>
    /// Copies source and, recursively, its ancestors up to the first one already in the map,
    /// reusing existing copies so shared ancestors are created once. Example: for spine under hips,
    /// the first call creates hips and spine, and a later bone under hips reuses the hips copy.
    /// Every source must lie under the seeded player transform.
    /// </summary>
    private static Transform CopyTransform(Transform source, Dictionary<Transform, Transform> transforms)
    {
        if (transforms.TryGetValue(source, out var result))
        {
            return result;
        }

        var parent = CopyTransform(source.parent, transforms);
        // The copy keeps the source layer, which LateUpdate checks against the camera's culling
        // mask.
        var copy = new GameObject(source.name) { layer = source.gameObject.layer }.transform;
        copy.SetParent(parent, false);
        copy.localPosition = source.localPosition;
        copy.localRotation = source.localRotation;
        copy.localScale = source.localScale;
        transforms.Add(source, copy);
        return copy;
    }

    public override void LateUpdate()
    {
        var round = StartOfRound.Instance;
        var player = GameNetworkManager.Instance?.localPlayerController;
        // Whenever there is no round, no local player, or the ship has not landed, every copy and
        // pending crossing is removed each frame.
        if (round == null || player == null || !round.shipHasLanded)
        {
            Deactivate();
            return;
        }

        var now = Time.realtimeSinceStartupAsDouble;
        // Crossings are tracked before the camera check, so positions keep updating even while
        // there is no active camera.
        TrackCrossings(round, player, now);

        var viewer = round.activeCamera;
        if (viewer == null)
        {
            return;
        }

        // Iterates backward so that RemoveAt does not skip the next entry.
        for (var i = _apparitions.Count - 1; i >= 0; --i)
        {
            var apparition = _apparitions[i];
            if (apparition.Root == null)
            {
                _apparitions.RemoveAt(i);
                continue;
            }

            var body = apparition.Root.transform;
            // A dead player's body no longer follows the view, so the camera position is used for
            // distance and facing.
            var watched = player.isPlayerDead ? viewer.transform.position : player.transform.position;
            // Example: at 1.2 units the squared distance 1.44 is below 2.25, so the copy is
            // dismissed. Otherwise it lasts until HideAt once seen, or until UnseenUntil if never
            // seen.
            if ((watched - body.position).sqrMagnitude < DismissDistance * DismissDistance ||
                now >= (apparition.HideAt ?? apparition.UnseenUntil))
            {
                UnityEngine.Object.Destroy(apparition.Root);
                _apparitions.RemoveAt(i);
                continue;
            }

            Face(body, watched, 360f * Time.unscaledDeltaTime);
            // Only the first sighting sets HideAt, so looking away and back does not extend it. It
            // counts as seen when the camera renders its layer and a line of sight reaches either
            // a chest-high or a head-high point.
            if (apparition.HideAt == null && (viewer.cullingMask & (1 << apparition.Mesh.gameObject.layer)) != 0 &&
                (EffectContext.CanSee(viewer, body.position + Vector3.up * 1.15f, round) ||
                    EffectContext.CanSee(viewer, body.position + Vector3.up * 1.75f, round)))
            {
                apparition.HideAt = now + SeenDuration;
            }
        }
    }

    /// <summary>
    /// Rotates only about the vertical axis, by at most maxDegrees. It does nothing when the target
    /// is almost directly above or below, where there is no usable horizontal direction.
    /// </summary>
    private static void Face(Transform body, Vector3 target, float maxDegrees)
    {
        var direction = Vector3.ProjectOnPlane(target - body.position, Vector3.up);
        if (direction.sqrMagnitude > 0.001f)
        {
            body.rotation = Quaternion.RotateTowards(
                body.rotation,
                Quaternion.LookRotation(direction),
                maxDegrees);
        }
    }

    /// <summary>
    /// Destroys every live copy and clears pending crossings, but keeps the doorway list for later
    /// rounds.
    /// </summary>
    public void Deactivate()
    {
        foreach (var apparition in _apparitions)
        {
            if (apparition.Root != null)
            {
                UnityEngine.Object.Destroy(apparition.Root);
            }
        }

        _apparitions.Clear();
        ResetCrossings();
    }

    public override void InstallPatches(Harmony harmony)
    {
        // Set before patching so the patch methods can reach this instance. The scan adds doors
        // already in the scene, the patches add later ones, and TrackDoorway skips any duplicate.
        _tracking = this;
        harmony.CreateClassProcessor(typeof(DoorAwakePatch)).Patch();
        harmony.CreateClassProcessor(typeof(SecurityDoorPatch)).Patch();
        harmony.CreateClassProcessor(typeof(TeleportPatch)).Patch();
        foreach (var door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
        {
            TrackDoor(door);
        }

        foreach (var door in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
        {
            TrackSecurityDoor(door);
        }
    }

    public override void Dispose()
    {
        // Clears the static reference only if it still points here, so a newer instance is not
        // unhooked.
        if (ReferenceEquals(_tracking, this))
        {
            _tracking = null;
        }

        _doorways.Clear();
    }

    [HarmonyPatch(typeof(DoorLock), "Awake")]
    private static class DoorAwakePatch
    {
        private static void Postfix(DoorLock __instance) => _tracking?.TrackDoor(__instance);
    }

    [HarmonyPatch(typeof(TerminalAccessibleObject), "InitializeValues")]
    private static class SecurityDoorPatch
    {
        private static void Prefix(TerminalAccessibleObject __instance) => _tracking?.TrackSecurityDoor(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer))]
    private static class TeleportPatch
    {
        private static void Postfix(PlayerControllerB __instance)
        {
            // Teleports are not walking through a doorway; discard any partial trail.
            if (_tracking is { } effect && ReferenceEquals(effect._walkingPlayer, __instance))
            {
                effect.ResetCrossings();
            }
        }
    }

    private void TrackDoor(DoorLock door)
    {
        // The doorway geometry is stored relative to the parent of the door's animator, or of the
        // door itself when there is none.
        var animator = door.GetComponentInParent<Animator>();
        var frame = animator != null ? animator.transform.parent : door.transform.parent;
        TrackDoorway(door, frame);
    }

    private void TrackSecurityDoor(TerminalAccessibleObject door)
    {
        // Only big security doors are tracked.
        if (!door.isBigDoor)
        {
            return;
        }

        TrackDoorway(door, door.transform);
    }

    /// <summary>
    /// Requires a NavMeshObstacle on the same object, whose box gives the opening's size; a door
    /// already in the list is skipped. The door's own transform is used when there is no frame.
    /// </summary>
    private void TrackDoorway(Behaviour door, Transform? frame)
    {
        if (!door.TryGetComponent<NavMeshObstacle>(out var obstacle) ||
            _doorways.Exists(opening => ReferenceEquals(opening.Door, door)))
        {
            return;
        }

        _doorways.Add(new Doorway(door, obstacle, frame != null ? frame : door.transform));
    }

    private void TrackCrossings(StartOfRound round, PlayerControllerB player, double now)
    {
        // Crossings are recorded only for a controlled, living player in the facility while the
        // ship is neither in its ship phase nor leaving. Otherwise state is cleared so that no
        // stale step is tested later.
        var ready = !round.inShipPhase &&
            !round.shipIsLeaving &&
            player.isPlayerControlled &&
            !player.isPlayerDead &&
            EffectContext.GetLocation(player) == EffectLocation.Facility;
        if (!ready)
        {
            ResetCrossings();
            return;
        }

        // Tests a point one unit above the feet.
        var bodyPosition = player.transform.position + Vector3.up;
        var step = bodyPosition - _previousPosition;
        // On the first frame after a reset, it only prunes destroyed doors and records the
        // position; no step is tested.
        if (!ReferenceEquals(_walkingPlayer, player))
        {
            _doorways.RemoveAll(opening => opening.Door == null);
        }
        else if (player.moveInputVector.sqrMagnitude > 0f && step.sqrMagnitude > 0.000001f && step.sqrMagnitude < 9f)
        {
            foreach (var opening in _doorways)
            {
                if (!IsOpen(opening.Door) || !opening.WasCrossed(_previousPosition, bodyPosition))
                {
                    continue;
                }

                // One step can cross several doorways, and each one is queued.
                _crossings.Enqueue(new Crossing(opening, now + 1.0));
            }
        }

        _walkingPlayer = player;
        _previousPosition = bodyPosition;
        // Confirms due crossings. A door closed within that second is dropped; otherwise the floor
        // is searched from the opening's centre down half its height plus one unit, falling back
        // to the bottom of the opening.
        while (_crossings.TryPeek(out var crossing) && now >= crossing.CheckAt)
        {
            _crossings.Dequeue();
            if (!IsOpen(crossing.Opening.Door))
            {
                continue;
            }

            var center = crossing.Opening.Center;
            var position = FindFloor(
                center,
                crossing.Opening.HalfHeight + 1f,
                round,
                center.y - crossing.Opening.HalfHeight);
            // There is a single _doorPosition, so each Fire in the same frame sees the position
            // written just before it.
            if (!HasNearbyTeammate(round, player, position))
            {
                _doorPosition = position;
                _doorCrossed.Fire(new EffectContext(player));
            }
        }
    }

    private static bool IsOpen(Behaviour? door)
    {
        // Destroyed or disabled doors count as closed. Any door that is not a DoorLock is cast to
        // TerminalAccessibleObject, which matches the two kinds TrackDoorway receives.
        if (door == null || !door.isActiveAndEnabled)
        {
            return false;
        }

        if (door is not DoorLock doorLock)
        {
            return IsSecurityDoorOpen((TerminalAccessibleObject)door);
        }

        return IsDoorOpened(doorLock);
    }

    /// <summary>
    /// Skips the player itself, empty slots, uncontrolled slots and dead players, and compares
    /// squared distances against 25.
    /// </summary>
    private static bool HasNearbyTeammate(StartOfRound round, PlayerControllerB player, Vector3 position)
    {
        foreach (var teammate in round.allPlayerScripts)
        {
            if (teammate != null && teammate != player && teammate.isPlayerControlled && !teammate.isPlayerDead &&
                (teammate.transform.position - position).sqrMagnitude < TeammateRadius * TeammateRadius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the queue and the walking player but keeps the doorway list.
    /// </summary>
    private void ResetCrossings()
    {
        _walkingPlayer = null;
        _crossings.Clear();
    }

    /// <summary>
    /// Keeps the obstacle box in the frame's local space, so the centre, width and height follow
    /// the frame if it moves.
    /// </summary>
    private sealed class Doorway
    {
        private readonly Transform _frame;
        private readonly Vector3 _center;
        private readonly Vector3 _width;
        private readonly Vector3 _height;

        public Doorway(Behaviour door, NavMeshObstacle obstacle, Transform frame)
        {
            Door = door;
            _frame = frame;
            var transform = obstacle.transform;
            // The obstacle centre is converted from obstacle space to world space, then into frame
            // space.
            _center = frame.InverseTransformPoint(transform.TransformPoint(obstacle.center));

            // Half-extent vectors of the box along each local axis, expressed in world space.
            var extents = obstacle.size * 0.5f;
            Span<Vector3> halfAxes = stackalloc Vector3[3];
            halfAxes[0] = transform.TransformVector(Vector3.right * extents.x);
            halfAxes[1] = transform.TransformVector(Vector3.up * extents.y);
            halfAxes[2] = transform.TransformVector(Vector3.forward * extents.z);

            // The most vertical axis is the doorway's height.
            var height = 0;
            for (var i = 1; i < halfAxes.Length; ++i)
            {
                // Example: if a box's local z axis points up in the world, index 2 wins.
                if (Mathf.Abs(halfAxes[i].normalized.y) > Mathf.Abs(halfAxes[height].normalized.y))
                {
                    height = i;
                }
            }

            // The two remaining indices are the other axes, and the longer of them in world length
            // is the width. Example: with height 1, the candidates are 2 and 0.
            var firstWidth = (height + 1) % halfAxes.Length;
            var secondWidth = (height + 2) % halfAxes.Length;
            var width = halfAxes[firstWidth].sqrMagnitude > halfAxes[secondWidth].sqrMagnitude
                ? halfAxes[firstWidth]
                : halfAxes[secondWidth];

            _width = frame.InverseTransformVector(width);
            _height = frame.InverseTransformVector(halfAxes[height]);
        }

        public Behaviour Door { get; }
        public Vector3 Center => _frame.TransformPoint(_center);
        /// <summary>
        /// The vertical world extent of the height half-axis.
        /// </summary>
        public float HalfHeight => Mathf.Abs(_frame.TransformVector(_height).y);

        /// <summary>
        /// Tests whether the segment from previous to current crosses the vertical plane through
        /// Center that contains the width axis, and whether the crossing point lies within the
        /// half-width and half-height. It returns false once the frame is destroyed.
        /// </summary>
        public bool WasCrossed(Vector3 previous, Vector3 current)
        {
            if (_frame == null)
            {
                return false;
            }

            var center = Center;
            var width = Vector3.ProjectOnPlane(_frame.TransformVector(_width), Vector3.up);
            // Horizontal normal of that plane, perpendicular to the width.
            var normal = Vector3.Cross(Vector3.up, width);
            var previousSide = Vector3.Dot(previous - center, normal);
            var currentSide = Vector3.Dot(current - center, normal);
            // Same sign on both sides means there is no crossing. A point exactly on the plane
            // counts as the non-negative side.
            if (previousSide < 0f == currentSide < 0f)
            {
                return false;
            }

            // The fraction along the segment where the side value reaches zero. Example: sides 0.4
            // and -0.6 give 0.4 / 1.0 = 0.4. The width vector is already a half-width, since it
            // was built from the extents.
            var point = Vector3.Lerp(previous, current, previousSide / (previousSide - currentSide)) - center;
            return Mathf.Abs(Vector3.Dot(point, width.normalized)) <= width.magnitude &&
                Mathf.Abs(point.y) <= HalfHeight;
        }
    }
}
