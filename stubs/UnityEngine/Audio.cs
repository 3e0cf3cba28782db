// Stand-in for the Unity engine's audio (AudioSource, AudioClip, AudioSettings, mixer groups):
// plain bodies that let the mod run here. Each sound a source starts prints one line.
using StandIn;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public static class AudioSettings
    {
        // The audio clock follows the simulated realtime.
        public static double dspTime => Time.real;
        /// <summary>
        /// This is a fixed rate, while in Unity it reports the output device's rate.
        /// </summary>
        public static int outputSampleRate { get; set; } = 48000;
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        // Audio clock times at which the clip and the last one-shot end.
        double _end, _shotsEnd;
        AnimationCurve _rolloff;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool spatialize { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public float reverbZoneMix { get; set; } = 1;
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => AudioSettings.dspTime < System.Math.Max(_end, _shotsEnd);

        /// <summary>
        /// The curve type is ignored and one curve is shared by all four types, while Unity keeps a
        /// separate curve for each type.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _rolloff = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _rolloff;

        double Begin(AudioClip sound)
        {
            if (sound == null || !isActiveAndEnabled) return 0;
            if (!mute) Engine.Print($"[sound] {gameObject.name}: {sound.name}");
            return AudioSettings.dspTime + sound.length / System.Math.Max(System.Math.Abs(pitch), 1e-3f);
        }
        public void Play()
        {
            double end = Begin(clip);
            _end = loop && end > 0 ? double.PositiveInfinity : end;
        }
        public void Stop() => _end = _shotsEnd = 0;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1);
        public void PlayOneShot(AudioClip clip, float volumeScale) => _shotsEnd = System.Math.Max(_shotsEnd, Begin(clip));

        internal override void OnLive(bool live)
        {
            if (!live) Stop();
            else if (playOnAwake) Play();
        }
        internal override void Cloned() => Stop();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
