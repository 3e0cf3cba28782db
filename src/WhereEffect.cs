/*
 * Tracks which living teammates are in the local player's sight and fires a trigger when one who
 * was seen, and has moved, leaves sight. TryPrepare reads that teammate from _departingTeammate,
 * which is set only while Fire runs. A forced trigger picks the nearest teammate instead. Activate
 * hides the teammate's renderers and name, and the footstep transpiler mutes their steps.
 * LateUpdate drives both the sighting pass and the end check: after HiddenDuration the
 * disappearance ends at a moment the teammate is out of sight. Deactivate restores each renderer's
 * original forceRenderingOff value.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

internal sealed class WhereEffect : EffectModule, IEffect<WhereEffect.Disappearance>
{
    // Sparse checks are enough, and avoid targeting every player model three times each frame.
    private const double SightCheckInterval = .1;
    /// <summary>
    /// Seconds before the teammate can be revealed.
    /// </summary>
    private const double HiddenDuration = 10;
    /// <summary>
    /// Squared form of 0.05 units of movement, compared with sqrMagnitude.
    /// </summary>
    private const float MinimumMovementSquared = .05f * .05f;
    /// <summary>
    /// Static so the footstep patch and HidesPlayer can reach the running disappearance.
    /// </summary>
    private static WhereEffect? _active;

    private readonly EffectTrigger _leftSight = new();
    /// <summary>
    /// Last seen position of each teammate in sight at the previous pass.
    /// </summary>
    private readonly Dictionary<PlayerControllerB, Vector3> _visibleTeammates = [];
    /// <summary>
    /// Original forceRenderingOff value of each hidden renderer.
    /// </summary>
    private readonly Dictionary<Renderer, bool> _renderers = [];
    private PlayerControllerB? _observer;
    private PlayerControllerB? _departingTeammate;
    private Disappearance? _disappearance;
    private double _nextSightCheck;
    private double _revealAfter;

    public override void Register(EffectRegistry registry)
    {
        registry.Register(
            "Where", _leftSight, EffectRegistry.EffectImpact.Medium, 1, TryPrepare, this);
    }

    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(FootstepPatch)).Patch();
    }

    private bool TryPrepare(EffectContext context, out Disappearance disappearance)
    {
        disappearance = default;
        var round = StartOfRound.Instance;
        if (SoloEffect.IsActive || round == null || round.shipIsLeaving) return false;

        // A forced trigger has no departing teammate, so the nearest one is chosen.
        var teammate = context.IsForced ? FindClosestTeammate(context.Player, round) : _departingTeammate;
        if (!IsTeammate(context.Player, teammate)) return false;

        disappearance = new Disappearance(round, context.Player, teammate!);
        return true;
    }

    public void Activate(Disappearance disappearance)
    {
        // Ends any previous disappearance first, so only one teammate is hidden and no stored
        // renderer state is lost.
        Deactivate();
        _disappearance = disappearance;
        _revealAfter = Time.realtimeSinceStartupAsDouble + HiddenDuration;
        _active = this;

        var teammate = disappearance.Teammate;
        if (teammate.meshContainer != null)
        {
            // Includes inactive children, so renderers activated later stay hidden too.
            foreach (var renderer in teammate.meshContainer.GetComponentsInChildren<Renderer>(true))
                HideRenderer(renderer);
        }

        HideRenderer(teammate.thisPlayerModel);
        HideRenderer(teammate.thisPlayerModelLOD1);
        HideRenderer(teammate.thisPlayerModelLOD2);
        HideRenderer(teammate.playerBetaBadgeMesh);
        HideName(teammate);
    }

    public override void LateUpdate()
    {
        var round = StartOfRound.Instance;
        var observer = GameNetworkManager.Instance?.localPlayerController;
        // Any disappearance ends with the round, when the ship leaves, during solo mode, or without a
        // local player.
        if (round == null || !round.shipHasLanded || round.shipIsLeaving || SoloEffect.IsActive || observer == null)
        {
            Deactivate();
            return;
        }

        var now = Time.realtimeSinceStartupAsDouble;
        // A dead observer sees through the round's active camera, a living one through their own.
        var camera = observer.isPlayerDead ? round.activeCamera : observer.gameplayCamera;
        if (_disappearance is { } active)
        {
            var teammate = active.Teammate;
            // Ends on a changed round or local player, or when the teammate no longer qualifies.
            // After the hidden time it also ends while the teammate is out of sight, so they
            // reappear unwatched.
            if (!ReferenceEquals(active.Round, round) || !ReferenceEquals(active.Observer, observer) || !IsTeammate(observer, teammate) ||
                now >= _revealAfter && camera != null && !IsInSight(camera, teammate, round))
            {
                Deactivate();
                return;
            }

            // Keep the name hidden every frame.
            HideName(teammate);
            return;
        }

        // A changed, dead or uncontrolled observer, or a missing camera, resets the sighting
        // table, so no teammate counts as having left sight.
        if (!ReferenceEquals(_observer, observer) || observer.isPlayerDead || !observer.isPlayerControlled || camera == null)
        {
            // Revived/spectated observers are intentionally no longer eligible; stale teammates have no
            // immediate sighting on the next valid frame.
            _visibleTeammates.Clear();
            _observer = observer;
            if (observer.isPlayerDead || !observer.isPlayerControlled || camera == null) return;
        }

        // The sighting pass runs at most once per SightCheckInterval.
        if (now < _nextSightCheck) return;
        _nextSightCheck = now + SightCheckInterval;

        foreach (var teammate in round.allPlayerScripts)
        {
            if (teammate == null) continue;
            if (!IsTeammate(observer, teammate))
            {
                _visibleTeammates.Remove(teammate);
                continue;
            }

            var position = teammate.transform.position;
            if (IsInSight(camera, teammate, round))
            {
                // Refreshes the last seen position each pass, so movement is measured from the
                // latest sighting.
                _visibleTeammates[teammate] = position;
            }
            else if (_visibleTeammates.Remove(teammate, out var previous) && (position - previous).sqrMagnitude >= MinimumMovementSquared)
            {
                _departingTeammate = teammate;
                _leftSight.Fire(new(observer));
                _departingTeammate = null;
                // Once this trigger started a disappearance, the remaining teammates are not
                // checked this pass.
                if (ReferenceEquals(_active, this)) break;
            }
        }
    }

    private static bool IsTeammate(PlayerControllerB? observer, PlayerControllerB? teammate) =>
        teammate != null && teammate != observer && teammate.isPlayerControlled &&
        !teammate.isPlayerDead && teammate.thisPlayerModel != null;

    private static PlayerControllerB? FindClosestTeammate(PlayerControllerB observer, StartOfRound round)
    {
        var camera = observer.isPlayerDead ? round.activeCamera : observer.gameplayCamera;
        // Falls back to the body position when there is no camera.
        var reference = camera != null ? camera.transform.position : observer.transform.position;
        PlayerControllerB? closest = null;
        var distance = float.PositiveInfinity;
        foreach (var teammate in round.allPlayerScripts)
        {
            if (!IsTeammate(observer, teammate)) continue;
            // Squared distances keep the same order without square roots.
            var candidate = (teammate!.transform.position - reference).sqrMagnitude;
            if (candidate >= distance) continue;
            closest = teammate;
            distance = candidate;
        }

        return closest;
    }

    // Samples head, chest and hip height.
    private static bool IsInSight(Camera camera, PlayerControllerB teammate, StartOfRound round)
    {
        // A camera that does not render the model's layer cannot see the teammate.
        if ((camera.cullingMask & 1 << teammate.thisPlayerModel.gameObject.layer) == 0) return false;

        var origin = teammate.transform.position;
        var gameplay = teammate.gameplayCamera;
        // Head height comes from the teammate's camera, or else 1.75 units above the feet; the
        // other samples are at 60% and 25% of the way up.
        var head = gameplay != null ? gameplay.transform.position : origin + Vector3.up * 1.75f;
        return EffectContext.CanSee(camera, head, round) ||
            EffectContext.CanSee(camera, Vector3.Lerp(origin, head, .6f), round) ||
            EffectContext.CanSee(camera, Vector3.Lerp(origin, head, .25f), round);
    }

    private void HideRenderer(Renderer? renderer)
    {
        if (renderer == null) return;
        // TryAdd keeps the first recorded value, so hiding a renderer twice doesn't store true as
        // its original.
        _renderers.TryAdd(renderer, renderer.forceRenderingOff);
        renderer.forceRenderingOff = true;
    }

    private static void HideName(PlayerControllerB teammate)
    {
        if (teammate.usernameAlpha != null) teammate.usernameAlpha.alpha = 0;
    }

    internal static void CancelActive() => _active?.Deactivate();

    public void Deactivate()
    {
        if (ReferenceEquals(_active, this)) _active = null;
        foreach (var (renderer, value) in _renderers)
            if (renderer != null) renderer.forceRenderingOff = value;
        _renderers.Clear();
        _visibleTeammates.Clear();
        _observer = null;
        _disappearance = null;
    }

    internal static bool HidesPlayer(PlayerControllerB? player) =>
        _active?._disappearance?.Teammate == player;

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.PlayFootstepSound))]
    private static class FootstepPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Redirects every PlayOneShot(clip, volume) and TransmitOneShotAudio call in
            // PlayFootstepSound to a static wrapper that takes the same stack arguments.
            var play = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), [typeof(AudioClip), typeof(float)]);
            var transmit = AccessTools.Method(typeof(WalkieTalkie), nameof(WalkieTalkie.TransmitOneShotAudio));
            var playLocally = AccessTools.Method(typeof(FootstepPatch), nameof(PlayLocally));
            var playOnRadio = AccessTools.Method(typeof(FootstepPatch), nameof(PlayOnRadio));
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(play))
                {
                    // The instance call becomes a static call whose first parameter takes the
                    // source that was its receiver.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = playLocally;
                }
                else if (instruction.Calls(transmit))
                {
                    // Already a static call, so only its target changes.
                    instruction.operand = playOnRadio;
                }

                yield return instruction;
            }
        }

        // The hidden teammate's footsteps are muted, including their walkie-talkie copy.
        private static bool MutesFootsteps(AudioSource source)
        {
            var teammate = _active?._disappearance?.Teammate;
            // Matching movementAudio limits muting to the hidden teammate's own footstep source.
            return teammate != null && teammate.movementAudio == source;
        }

        private static void PlayLocally(AudioSource source, AudioClip clip, float volume)
        {
            if (!MutesFootsteps(source)) source.PlayOneShot(clip, volume);
        }

        private static void PlayOnRadio(AudioSource source, AudioClip? clip, float volume)
        {
            if (!MutesFootsteps(source)) WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }
    }

    internal readonly struct Disappearance(StartOfRound round, PlayerControllerB observer, PlayerControllerB teammate)
    {
        public StartOfRound Round { get; } = round;
        public PlayerControllerB Observer { get; } = observer;
        public PlayerControllerB Teammate { get; } = teammate;
    }
}
