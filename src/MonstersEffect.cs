/*
 * Plays a fake monster sound near the local player. TryPrepare searches every level's outside
 * enemy prefabs for a dog breathing clip and a giant stomp clip, picks one and places it around
 * the player. Activate spawns a temporary 3D audio source at that spot. For the giant, LateUpdate
 * repeats the stomp on the audio DSP clock until the planned count is used up, then waits for
 * playback to end. Every exit goes through Deactivate, which destroys the spawned object, and
 * Activate calls it first so only one sound exists at a time.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace SchizoLC;

internal sealed class MonstersEffect : EffectModule, IEffect<MonstersEffect.Playback>
{
    private readonly System.Random _random = new();
    private AudioSource? _source;
    private int _stepsRemaining;
    private double _nextStepAt;

    private const double GiantStepInterval = 0.9;

    public override void Register(EffectRegistry registry)
    {
        registry.Register<Playback>(
            "Monsters",
            EffectTrigger.OutdoorsMinuteElapsed,
            EffectRegistry.EffectImpact.Low,
            defaultChancePercent: 0.5f,
            TryPrepare,
            this);
    }

    private bool TryPrepare(EffectContext context, out Playback playback)
    {
        playback = default;

        // A forced trigger skips the location check; otherwise only outdoors or on the ship
        // qualifies.
        if (!context.IsForced
            && context.Location != EffectLocation.Outdoors
            && context.Location != EffectLocation.Ship)
        {
            return false;
        }

        StartOfRound? round = StartOfRound.Instance;
        if (round == null || round.levels == null)
        {
            return false;
        }

        (AudioClip? Clip, AudioSource? Source) dogBreathing = default;
        (AudioClip? Clip, AudioSource? Source) footsteps = default;

        // The first match of each kind wins, and both loops stop as soon as both clips are found.
        foreach (SelectableLevel? level in round.levels)
        {
            if (level == null || level.OutsideEnemies == null)
            {
                continue;
            }

            foreach (SpawnableEnemyWithRarity? spawn in level.OutsideEnemies)
            {
                GameObject? prefab = spawn?.enemyType?.enemyPrefab;
                if (prefab == null)
                {
                    continue;
                }

                if (dogBreathing.Clip == null
                    && prefab.TryGetComponent(out MouthDogAI dog))
                {
                    // Keeps the dog's voice source so its mixer group can be reused for the fake
                    // sound.
                    dogBreathing = (dog.breathingSFX, dog.creatureVoice);
                }

                if (footsteps.Clip == null
                    && prefab.TryGetComponent(out ForestGiantAI _))
                {
                    footsteps = FindGiantStomp(prefab);
                }

                if (dogBreathing.Clip != null && footsteps.Clip != null)
                {
                    break;
                }
            }

            if (dogBreathing.Clip != null && footsteps.Clip != null)
            {
                break;
            }
        }

        // The giant is chosen whenever it is the only clip found, and half the time when both are.
        bool useGiant = footsteps.Clip != null
            && (dogBreathing.Clip == null || _random.Next(2) == 0);

        (AudioClip? Clip, AudioSource? Source) selected = useGiant
            ? footsteps
            : dogBreathing;

        if (selected.Clip == null)
        {
            return false;
        }

        // Picks a random point on a circle around the player, half a unit up: 24 to 32 units out
        // for the giant, 3 for the dog.
        float angle = (float)_random.NextDouble() * 2f * Mathf.PI;
        float radius = useGiant
            ? 24f + (float)_random.NextDouble() * 8f
            : 3f; // a threatening whisper near the player

        Vector3 position = context.Player.transform.position + new Vector3(
            Mathf.Cos(angle) * radius,
            0.5f,
            Mathf.Sin(angle) * radius);

        // The sound goes through the same mixer group as the real enemy's source, or none if that
        // source was missing.
        AudioMixerGroup? mixer = selected.Source != null
            ? selected.Source.outputAudioMixerGroup
            : null;

        // Next(3, 5) returns 3 or 4 stomps; the dog plays once.
        int playCount = useGiant ? _random.Next(3, 5) : 1;

        playback = new Playback(selected.Clip, position, mixer, playCount);
        return true;
    }

    /// <summary>
    /// Returns the first clip whose name starts with GiantStomp among the prefab's animation-event
    /// emitters, inactive ones included, paired with that emitter's audio source. Returns default
    /// when there is none.
    /// </summary>
    private static (AudioClip? Clip, AudioSource? Source) FindGiantStomp(GameObject prefab)
    {
        foreach (PlayAudioAnimationEvent emitter in prefab
            .GetComponentsInChildren<PlayAudioAnimationEvent>(true))
        {
            if (emitter.randomClips == null)
            {
                continue;
            }

            foreach (AudioClip clip in emitter.randomClips)
            {
                if (clip != null
                    && clip.name.StartsWith("GiantStomp", StringComparison.Ordinal))
                {
                    return (clip, emitter.audioToPlay);
                }
            }
        }

        return default;
    }

    public void Activate(Playback playback)
    {
        Deactivate();

        GameObject holder = new("SchizoLC Monster Sound");
        holder.transform.position = playback.Position;

        _source = holder.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.spatialBlend = 1f; // fully 3D
        _source.rolloffMode = AudioRolloffMode.Linear;
        // Only giant playbacks have more than one play, so the count doubles as the giant flag for
        // the distance range.
        bool giant = playback.PlayCount > 1;
        _source.minDistance = giant ? 12f : 2f;
        _source.maxDistance = giant ? 65f : 14f;
        _source.outputAudioMixerGroup = playback.Mixer;
        _source.clip = playback.Clip;
        // The Play call below is the first step, so one fewer remains; with 4 plays, 3 one-shots
        // follow.
        _stepsRemaining = playback.PlayCount - 1;
        _nextStepAt = AudioSettings.dspTime + GiantStepInterval;
        _source.Play();
    }

    public override void LateUpdate()
    {
        if (_source == null)
        {
            return;
        }

        StartOfRound? round = StartOfRound.Instance;
        // Ends the sound as soon as the ship is no longer landed.
        if (round == null || !round.shipHasLanded)
        {
            Deactivate();
            return;
        }

        if (_stepsRemaining == 0)
        {
            if (!_source.isPlaying)
            {
                Deactivate();
            }
            return;
        }

        // Each step is scheduled 0.9 s after the frame that played the previous one. With 4 plays,
        // the one-shots come at about 0.9, 1.8 and 2.7 s, slightly later depending on frame
        // timing.
        double now = AudioSettings.dspTime;
        if (now >= _nextStepAt)
        {
            _source.PlayOneShot(_source.clip);
            _stepsRemaining--;
            _nextStepAt = now + GiantStepInterval;
        }
    }

    public void Deactivate()
    {
        if (_source != null)
        {
            _source.Stop();
            UnityEngine.Object.Destroy(_source.gameObject);
        }

        _source = null;
        _stepsRemaining = 0;
    }

    /// <summary>
    /// Immutable result handed from TryPrepare to Activate.
    /// </summary>
    internal readonly struct Playback
    {
        public Playback(
            AudioClip clip,
            Vector3 position,
            AudioMixerGroup? mixer,
            int playCount)
        {
            Clip = clip;
            Position = position;
            Mixer = mixer;
            PlayCount = playCount;
        }

        public AudioClip Clip { get; }
        public Vector3 Position { get; }
        public AudioMixerGroup? Mixer { get; }
        public int PlayCount { get; }
    }
}
