/*
 * Makes a nearby door open and close by itself. TryPrepare picks one animated door the local
 * player cannot reach, and Activate stores it as a DoorSequence and flips it immediately.
 * LateUpdate flips it every half second until four flips have happened. The sequence is dropped as
 * soon as conditions change, such as the player leaving the facility, getting within reach, or the
 * game driving the door itself. Deactivate then has the DoorSequence put the animator values back,
 * and TryPrepare declines while a sequence is stored.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace SchizoLC;

internal sealed class PoltergeistEffect : EffectModule, IEffect<PoltergeistEffect.DoorSequence>
{
    private const float DoorRadius = 15f;
    private const double ToggleInterval = 0.5;
    private const int ToggleCount = 4;

    private DoorSequence? _sequence;
    private double _nextToggle;
    private int _toggles;

    public override void Register(EffectRegistry registry)
    {
        registry.Register<DoorSequence>(
            "Poltergeist",
            EffectTrigger.FacilityHalfMinuteElapsed,
            EffectRegistry.EffectImpact.Low,
            defaultChancePercent: 1f,
            TryPrepare,
            this);
    }

    private bool TryPrepare(EffectContext context, out DoorSequence? sequence)
    {
        sequence = null;
        if (_sequence != null)
        {
            return false;
        }

        PlayerControllerB player = context.Player;
        Vector3 eye = GetViewPosition(player);
        // A dead player is measured from the camera position instead of the body.
        Vector3 origin = player.isPlayerDead
            ? eye
            : player.transform.position;

        int weightedCandidates = 0;
        float nearestDistance = float.PositiveInfinity;
        foreach (AnimatedObjectTrigger trigger in UnityEngine.Object.FindObjectsOfType<AnimatedObjectTrigger>())
        {
            Animator? animator = trigger.triggerAnimator;
            // Only bool-driven triggers with an initialized, enabled animator can be flipped by
            // setting a parameter.
            if (!trigger.isActiveAndEnabled
                || !trigger.isBool
                || animator == null
                || !animator.isActiveAndEnabled
                || !animator.isInitialized)
            {
                continue;
            }

            trigger.TryGetComponent(out DoorLock doorLock);
            // Counts as a door when it has a DoorLock or is a big door terminal object.
            bool isDoor = doorLock != null
                || (trigger.TryGetComponent(out TerminalAccessibleObject doorSystem)
                    && doorSystem.isBigDoor);
            if (!isDoor)
            {
                continue;
            }

            Vector3 position = trigger.transform.position;
            // This is a squared distance, compared against 15 squared (225), so no square root is
            // taken.
            float distance = (position - origin).sqrMagnitude;
            bool near = distance <= DoorRadius * DoorRadius;
            // Far doors are considered only for a forced trigger, only while no near door has been
            // found, and only if closer than the best far door so far.
            if (!near && (!context.IsForced || weightedCandidates > 0 || distance >= nearestDistance))
            {
                continue;
            }

            if (IsInReach(player, eye, trigger, doorLock, position))
            {
                continue;
            }

            // The k-th near door replaces the current choice with probability 1/k, so with three
            // near doors each ends up chosen one time in three. The first near door always passes,
            // which also displaces any far door picked earlier.
            if (near && UnityEngine.Random.Range(0, ++weightedCandidates) != 0)
            {
                continue;
            }

            sequence = new DoorSequence(context, trigger, doorLock, position);
            nearestDistance = distance;
        }

        return sequence != null;
    }

    /// <summary>
    /// Uses the active camera for a dead player and the player's own camera otherwise, falling back
    /// to the body position.
    /// </summary>
    private static Vector3 GetViewPosition(PlayerControllerB player)
    {
        Camera? camera = player.isPlayerDead
            ? StartOfRound.Instance.activeCamera
            : player.gameplayCamera;
        return camera != null ? camera.transform.position : player.transform.position;
    }

    private static bool IsInReach(
        PlayerControllerB player,
        Vector3 eye,
        AnimatedObjectTrigger trigger,
        DoorLock? hingedDoor,
        Vector3 originalPosition)
    {
        float reach = player.grabDistance * player.grabDistance;
        // Checks both the position recorded at selection and the current one, in case the door
        // object moved.
        if ((eye - originalPosition).sqrMagnitude <= reach
            || (eye - trigger.transform.position).sqrMagnitude <= reach)
        {
            return true;
        }

        // Door systems separate the interaction volume from the model, so
        // the animation can be far away while one of its controls is not.
        return hingedDoor != null
            && (CanReachTrigger(hingedDoor.doorTrigger, eye, reach)
                || CanReachTrigger(hingedDoor.doorTriggerB, eye, reach));
    }

    private static bool CanReachTrigger(
        InteractTrigger? trigger,
        Vector3 eye,
        float reach)
    {
        if (trigger == null)
        {
            return false;
        }

        // Uses the closest point of an enabled collider, so a large trigger volume counts as in
        // reach from its edge.
        Vector3 point = trigger.TryGetComponent(out Collider collider) && collider.enabled
            ? collider.bounds.ClosestPoint(eye)
            : trigger.transform.position;
        return (eye - point).sqrMagnitude <= reach;
    }

    public void Activate(DoorSequence sequence)
    {
        _sequence = sequence;
        _toggles = 0;
        // Real time since startup, so the half-second spacing ignores the time scale.
        Toggle(Time.realtimeSinceStartupAsDouble);
    }

    public override void LateUpdate()
    {
        DoorSequence? sequence = _sequence;
        if (sequence == null)
        {
            return;
        }

        StartOfRound? round = StartOfRound.Instance;
        PlayerControllerB? player = sequence.Player;
        AnimatedObjectTrigger? trigger = sequence.Trigger;
        // Any of these ends the effect: the round ended or is ending, the player is gone, or the
        // player left the facility on an unforced run. It also ends if the door was disabled,
        // something else changed the door, or the player can now reach it.
        if (round == null
            || !round.shipHasLanded
            || round.shipIsLeaving
            || player == null
            || (!sequence.IsForced
                && EffectContext.GetLocation(player) != EffectLocation.Facility)
            || trigger == null
            || !trigger.isActiveAndEnabled
            || !sequence.IsStillAnimating
            || IsInReach(player, GetViewPosition(player), trigger,
                sequence.HingedDoor, sequence.Position))
        {
            Deactivate();
            return;
        }

        double now = Time.realtimeSinceStartupAsDouble;
        if (now < _nextToggle)
        {
            return;
        }

        // Activate made the first flip, so four flips have happened here, and this check runs one
        // interval after the last. Starting closed: open at 0 s, closed at 0.5, open at 1.0,
        // closed at 1.5, and Deactivate at 2.0.
        if (_toggles == ToggleCount)
        {
            Deactivate();
            return;
        }

        Toggle(now);
    }

    private void Toggle(double now)
    {
        DoorSequence sequence = _sequence!;
        _toggles++;
        sequence.Toggle();
        _nextToggle = now + ToggleInterval;
    }

    public void Deactivate()
    {
        _sequence?.Restore();
        _sequence = null;
    }

    /// <summary>
    /// Holds one door's animators and the values they had before the effect, plus _current, the
    /// value this effect last wrote.
    /// </summary>
    internal sealed class DoorSequence
    {
        private readonly Animator? _animator;
        private readonly Animator? _secondaryAnimator;
        private readonly int _parameter;
        private readonly bool _original;
        private readonly bool _secondaryOriginal;
        private readonly bool _gameState;
        private bool _current;

        public DoorSequence(
            EffectContext context,
            AnimatedObjectTrigger trigger,
            DoorLock? hingedDoor,
            Vector3 position)
        {
            Player = context.Player;
            IsForced = context.IsForced;
            Trigger = trigger;
            HingedDoor = hingedDoor;
            Position = position;
            _animator = trigger.triggerAnimator;
            _secondaryAnimator = trigger.triggerAnimatorB;
            // The secondary animator is driven by the on parameter, not by the trigger's animation
            // string.
            _parameter = Animator.StringToHash(trigger.animationString);
            _current = _original = _animator!.GetBool(_parameter);
            _secondaryOriginal = _secondaryAnimator != null
                && _secondaryAnimator.GetBool(SecondaryParameter);
            // The game's own value at capture time; a later difference means the game has taken
            // over the door.
            _gameState = trigger.boolValue;
        }

        public PlayerControllerB Player { get; }
        public bool IsForced { get; }
        public AnimatedObjectTrigger Trigger { get; }
        public DoorLock? HingedDoor { get; }
        public Vector3 Position { get; }
        /// <summary>
        /// False once the game has changed the trigger's value, or once either animator no longer
        /// shows what this sequence wrote.
        /// </summary>
        public bool IsStillAnimating
            => _animator != null
                && _animator.isActiveAndEnabled
                && Trigger.boolValue == _gameState
                && _animator.GetBool(_parameter) == _current
                && (_secondaryAnimator == null
                    || _secondaryAnimator.GetBool(SecondaryParameter) == _current);

        public void Toggle()
        {
            _current = !_current;
            _animator!.SetBool(_parameter, _current);
            if (_secondaryAnimator != null)
            {
                _secondaryAnimator.SetBool(SecondaryParameter, _current);
            }

            // Plays a random clip for the new state through the trigger's own audio source; a
            // missing list or source means a silent flip.
            AudioClip[]? clips = _current
                ? Trigger.boolTrueAudios
                : Trigger.boolFalseAudios;
            if (clips == null
                || clips.Length == 0
                || Trigger.thisAudioSource == null)
            {
                return;
            }

            AudioClip? clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip != null)
            {
                Trigger.thisAudioSource.PlayOneShot(clip);
            }
        }

        public void Restore()
        {
            bool gameState = Trigger != null ? Trigger.boolValue : _gameState;
            // When the game has changed the trigger's value, the primary animator is left as the
            // game set it.
            bool gameOwnsState = gameState != _gameState;
            if (!gameOwnsState
                && _animator != null
                && _animator.GetBool(_parameter) == _current)
            {
                _animator.SetBool(_parameter, _original);
            }

            // The secondary is reset if it still shows this effect's value, unless the game took
            // over and now wants that same value.
            if (_secondaryAnimator != null
                && _secondaryAnimator.GetBool(SecondaryParameter) == _current
                && (!gameOwnsState || gameState != _current))
            {
                _secondaryAnimator.SetBool(SecondaryParameter, _secondaryOriginal);
            }
        }

        private static readonly int SecondaryParameter = Animator.StringToHash("on");
    }
}
