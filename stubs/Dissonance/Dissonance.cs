// Stands in for the Dissonance voice chat library: the comms module with its capture, the players'
// voice states, and each remote voice's playback. A remote voice and the audio thread are plain calls.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public interface IDissonancePlayer
    {
        Vector3 Position { get; }
    }

    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsConnected { get; set; }
        public bool IsLocalPlayer { get; set; }
        public bool IsLocallyMuted { get; set; }
        public float Volume { get; set; } = 1f;
        public IDissonancePlayer Tracker { get; set; }
        public Audio.Playback.VoicePlayback Playback { get; set; }
    }

    public class VoiceCapture
    {
        public bool IsMuted;

        public void Update(bool muted, float unscaledDeltaTime) => IsMuted = muted;
    }

    public class DissonanceComms : MonoBehaviour
    {
        public List<VoicePlayerState> Players = new();
        private VoiceCapture _capture = new();

        public VoicePlayerState FindPlayer(string playerId) => Players.Find(player => player.Name == playerId);

        private void Update() => _capture.Update(false, Time.unscaledDeltaTime);
    }
}

namespace Dissonance.Audio.Playback
{
    public class SamplePlaybackComponent : MonoBehaviour
    {
        public bool HasActiveSession { get; set; }

        /// <summary>
        /// The buffer is left untouched in this stub, where Dissonance writes the decoded voice
        /// samples into it.
        /// </summary>
        public void OnAudioFilterRead(float[] data, int channels) { }

        public void OnDisable() { }
    }

    public class VoicePlayback : MonoBehaviour
    {
        public string PlayerName { get; set; }
        public AudioSource AudioSource { get; set; }
        private SamplePlaybackComponent _player;

        private void Awake() => _player = GetComponent<SamplePlaybackComponent>();

        public void Update()
        {
            if (_player.HasActiveSession)
            {
                if (!AudioSource.isPlaying)
                    AudioSource.Play();
            }
            else if (AudioSource.isPlaying)
                AudioSource.Stop();
        }
    }
}
