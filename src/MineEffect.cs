/*
 * Plays a copy of the landmine beep at random spots 5 to 10 metres from one player while that
 * player is inside the facility. TryPrepare finds a real landmine prefab among the levels and
 * packs its audio event and idle clip length into a Playback. Activate turns that into a new 3D
 * AudioSource that mirrors the mine's own sound settings. LateUpdate moves and replays the source
 * once per interval and pauses while the player is outside or the ship has not landed. It calls
 * Deactivate once the round, phase or player no longer fits.
 */
using UnityEngine;

namespace SchizoLC;

internal sealed class MineEffect : EffectModule, IEffect<MineEffect.Playback>
{
    private StartOfRound? _round;
    private GameNetcodeStuff.PlayerControllerB? _player;
    private AudioSource? _source;
    private float _interval;
    private double _nextBeepAt;

    internal readonly struct Playback(
        GameNetcodeStuff.PlayerControllerB player,
        PlayAudioAnimationEvent audioEvent,
        float interval)
    {
        public GameNetcodeStuff.PlayerControllerB Player { get; } = player;
        public PlayAudioAnimationEvent AudioEvent { get; } = audioEvent;
        public float Interval { get; } = interval;
    }

    private const float MinBeepDistance = 5f;
    private const float MaxBeepDistance = 10f;

    public override void Register(EffectRegistry registry)
        => registry.Register<Playback>(
            "Mine",
            EffectTrigger.StartedLanding,
            EffectRegistry.EffectImpact.Medium,
            defaultChancePercent: 3f,
            TryPrepare,
            this);

    private static bool TryPrepare(EffectContext context, out Playback playback)
    {
        playback = default;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.levels == null)
            return false;

        foreach (SelectableLevel level in round.levels)
        {
            if (level == null || level.spawnableMapObjects == null)
                continue;

            foreach (SpawnableMapObject spawnable in level.spawnableMapObjects)
            {
                GameObject? prefab = spawnable?.prefabToSpawn;
                Landmine? landmine = prefab != null ? prefab.GetComponentInChildren<Landmine>(true) : null;
                if (landmine == null || landmine.mineAnimator == null)
                    continue;

                PlayAudioAnimationEvent? audioEvent = landmine.mineAnimator.GetComponent<PlayAudioAnimationEvent>();
                RuntimeAnimatorController? controller = landmine.mineAnimator.runtimeAnimatorController;
                if (audioEvent == null || audioEvent.audioClip == null ||
                    audioEvent.audioToPlay == null || controller == null)
                    continue;

                // The first "LandmineIdle" clip with a positive length sets the beep interval, so
                // the phantom beeps keep the real mine's idle rhythm; a 1.5-second clip gives
                // beeps at t, t + 1.5 and t + 3.
                foreach (AnimationClip clip in controller.animationClips)
                {
                    if (clip == null || clip.name != "LandmineIdle" || clip.length <= 0f)
                        continue;

                    playback = new Playback(context.Player, audioEvent, clip.length);
                    return true;
                }
            }
        }

        return false;
    }

    public void Activate(Playback playback)
    {
        // Calling Deactivate first drops any source left from an earlier activation, so only one
        // beep object exists.
        Deactivate();
        _round = StartOfRound.Instance;
        _player = playback.Player;
        _interval = playback.Interval;

        AudioSource source = playback.AudioEvent.audioToPlay;
        var gameObject = new GameObject("SchizoLC Mine Beep");
        _source = gameObject.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.clip = playback.AudioEvent.audioClip;
        _source.outputAudioMixerGroup = source.outputAudioMixerGroup;
        _source.volume = source.volume;
        // Pitch is picked once per activation, within 10 percent of normal.
        _source.pitch = Random.Range(0.9f, 1.1f);
        _source.spatialBlend = 1f;
        _source.spatialize = source.spatialize;
        _source.dopplerLevel = 0f;
        _source.minDistance = source.minDistance;
        _source.maxDistance = source.maxDistance;
        _source.rolloffMode = source.rolloffMode;
        if (source.rolloffMode == AudioRolloffMode.Custom)
            _source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));

        // Only useReverb is carried over to the copied OccludeAudio component.
        if (source.TryGetComponent(out OccludeAudio occlusion))
        {
            OccludeAudio copiedOcclusion = gameObject.AddComponent<OccludeAudio>();
            copiedOcclusion.useReverb = occlusion.useReverb;
        }
    }

    public override void LateUpdate()
    {
        if (_source == null)
            return;

        StartOfRound? round = _round;
        GameNetcodeStuff.PlayerControllerB? player = _player;
        if (round == null || round != StartOfRound.Instance || round.inShipPhase ||
            round.shipIsLeaving || player == null || player.isPlayerDead)
        {
            Deactivate();
            return;
        }

        if (!round.shipHasLanded || EffectContext.GetLocation(player) != EffectLocation.Facility)
        {
            _source.Stop();
            // Resetting the timer makes the first beep play as soon as the player is back inside
            // on a landed ship.
            _nextBeepAt = 0d;
            return;
        }

        double now = Time.timeAsDouble;
        if (now < _nextBeepAt)
            return;

        _source.transform.position = PickPosition(player.transform.position, round.walkableSurfacesMask);
        _source.Play();
        _nextBeepAt = now + _interval;
    }

    private static Vector3 PickPosition(Vector3 origin, int floorMask)
    {
        float angle = Random.Range(0f, Mathf.PI * 2f);
        float distance = Random.Range(MinBeepDistance, MaxBeepDistance);
        var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        Vector3 candidate = origin + direction * distance;

        // The ray starts 1 m above the candidate and reaches 2 m down, so only a floor within 1 m
        // of the candidate's height counts.
        if (Physics.Raycast(candidate + Vector3.up, Vector3.down, out RaycastHit hit, 2f,
                floorMask, QueryTriggerInteraction.Ignore))
        {
            Vector3 grounded = hit.point + Vector3.up * 0.1f;
            // The check is three-dimensional. A point 9.5 m away sideways on a floor 1 m lower
            // ends up 0.9 m lower, about 9.54 m away, and is kept. The same drop at 9.99 m
            // sideways goes past 10 m, so the ungrounded candidate is used instead.
            if ((grounded - origin).sqrMagnitude <= MaxBeepDistance * MaxBeepDistance)
                return grounded;
        }

        // Fall back to the ungrounded point when no floor is found close below it.
        return candidate;
    }

    public void Deactivate()
    {
        if (_source != null)
        {
            _source.Stop();
            // Destroying the game object also removes the copied OccludeAudio component, and
            // resetting _nextBeepAt to zero makes a later activation beep at once.
            Object.Destroy(_source.gameObject);
        }

        _source = null;
        _player = null;
        _round = null;
        _nextBeepAt = 0d;
    }
}
