/*
 * Captures each remote player's voice from the audio filter buffer into one-second clips stored
 * reversed, and while the effect is active plays random stored clips in place of that player's
 * live voice. The Update prefix binds each playback component to a per-player history through Bind
 * on the main thread. The filter postfix captures the buffer and then overwrites it on the audio
 * thread. The Update transpiler and postfix keep the AudioSource running while stored clips exist.
 * Shared state crosses the two threads through volatile fields, and the patches do nothing until
 * InstallPatches sets _installed.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Dissonance;
using Dissonance.Audio.Playback;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

internal sealed class VoicesEffect : EffectModule, IEffect<EffectContext>
{
    [HarmonyPatch(typeof(VoicePlayback), nameof(VoicePlayback.Update))]
    private static class VoiceUpdatePatch
    {
        /// <summary>
        /// Runs before each Update, so the binding and its Audible flag are refreshed on the main
        /// thread before the audio callback reads them.
        /// </summary>
        private static void Prefix(VoicePlayback __instance, SamplePlaybackComponent ____player) =>
            _installed?.Bind(__instance, ____player);

        // A halted AudioSource no longer invokes the filter, so direct source control is the only reliable hold.
        private static void Postfix(VoicePlayback __instance, SamplePlaybackComponent ____player)
        {
            var source = __instance.AudioSource;
            // Restarts the source only when a clip is assigned and stored audio should be heard
            // for this player; otherwise the game's stop stands.
            if (!source.isPlaying && source.clip != null && ShouldKeepPlaying(____player))
                source.Play();
        }

        /// <summary>
        /// Replaces every parameterless AudioSource.Stop and Play call in Update with a static call
        /// that takes the same source plus this instance's _player field, so the game's start and
        /// stop decisions pass through ShouldKeepPlaying.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var stop = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Stop), Type.EmptyTypes);
            var play = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play), Type.EmptyTypes);
            var player = AccessTools.Field(typeof(VoicePlayback), "_player");
            var stopWhenIdle = AccessTools.Method(typeof(VoiceUpdatePatch), nameof(StopWhenIdle));
            var playWhenNeeded = AccessTools.Method(typeof(VoiceUpdatePatch), nameof(PlayWhenNeeded));
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(stop) || instruction.Calls(play))
                {
                    // The source is already on the stack as the receiver, and loading this and
                    // _player adds the second argument. Labels and exception blocks move to the
                    // first new instruction, so branches that targeted the old call still land
                    // here.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldfld, player);
                    yield return new CodeInstruction(OpCodes.Call, instruction.Calls(stop) ? stopWhenIdle : playWhenNeeded);
                    continue;
                }

                yield return instruction;
            }
        }

        private static void StopWhenIdle(AudioSource source, SamplePlaybackComponent player)
        {
            // Skips the stop while stored clips should be heard.
            if (!ShouldKeepPlaying(player))
                source.Stop();
        }

        private static void PlayWhenNeeded(AudioSource source, SamplePlaybackComponent player)
        {
            // When the effect is not holding the source, Play always runs as before; when it is
            // holding it, an already playing source is not restarted.
            if (!source.isPlaying || !ShouldKeepPlaying(player))
                source.Play();
        }
    }

    [HarmonyPatch(typeof(SamplePlaybackComponent), nameof(SamplePlaybackComponent.OnDisable))]
    private static class VoiceDisabledPatch
    {
        /// <summary>
        /// Removing the binding makes ShouldKeepPlaying false and the filter postfix a no-op until
        /// the next Update rebinds the component.
        /// </summary>
        private static void Postfix(SamplePlaybackComponent __instance) => _installed?._bindings.Remove(__instance);
    }

    [HarmonyPatch(typeof(SamplePlaybackComponent), nameof(SamplePlaybackComponent.OnAudioFilterRead))]
    private static class VoiceAudioPatch
    {
        /// <summary>
        /// Takes the effect, binding and session flag before the original filter runs, so the
        /// postfix works on one snapshot even if _installed changes meanwhile.
        /// </summary>
        private static void Prefix(SamplePlaybackComponent __instance, out (VoicesEffect? Effect, VoiceBinding? Binding, bool Active) __state)
        {
            var effect = _installed;
            VoiceBinding? binding = null;
            effect?._bindings.TryGetValue(__instance, out binding);
            __state = (effect, binding, __instance.HasActiveSession);
        }

        private static void Postfix(SamplePlaybackComponent __instance, float[] data, int channels, (VoicesEffect? Effect, VoiceBinding? Binding, bool Active) __state)
        {
            var (effect, binding, active) = __state;
            if (effect is null || binding is null) return;
            var history = binding.History;

            // Only game-provided session state may gate capture. Player culling or muting must not stop
            // capture.
            if (active) history.Capture(data, channels);
            // An ended session discards the partial second, so a clip never joins audio from two
            // sessions.
            if (!__instance.HasActiveSession) history.ResetCapture();

            var activation = effect._activation;
            // Activation 0 means inactive, and with no stored clips the live voice passes through
            // untouched.
            if (activation == 0 || !history.HasSamples) return;

            // A locally muted or zero-volume player gets silence instead of their live voice while
            // the effect is active.
            if (binding.Audible) history.Play(data, channels, activation);
            else Array.Clear(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Records which voice state a playback component was bound to, so a component reused for
    /// another player is detected and rebound.
    /// </summary>
    private sealed class VoiceBinding
    {
        public VoiceBinding(VoicePlayerState voice, VoiceHistory history)
        {
            Voice = voice;
            History = history;
        }

        public VoicePlayerState Voice { get; }
        public VoiceHistory History { get; }

        // Written on the main thread; read by the audio callback.
        public volatile bool Audible;
    }

    /// <summary>
    /// Holds up to Capacity one-second clips in a ring, a capture buffer filling toward the next
    /// clip, and a copy of the clip currently being played.
    /// </summary>
    private sealed class VoiceHistory
    {
        private const int Capacity = 10;
        /// <summary>
        /// Minimum root-mean-square amplitude a second must reach to be stored, so quiet seconds
        /// are dropped.
        /// </summary>
        private const float MinimumRms = 0.003f;

        private readonly float[] _capture;
        private readonly float[][] _samples = new float[Capacity][];
        private readonly float[] _playing;
        private readonly System.Random _random = new();
        private int _captured;
        private double _energy;
        private int _nextSlot;
        /// <summary>
        /// Volatile because HasSamples is read on the main thread.
        /// </summary>
        private volatile int _count;
        private int _position;
        private int _activation;

        public VoiceHistory(int sampleRate)
        {
            SampleRate = sampleRate;
            _capture = new float[sampleRate];
            _playing = new float[sampleRate];
            for (var i = 0; i < Capacity; i++) _samples[i] = new float[sampleRate];
        }

        public int SampleRate { get; }
        public bool HasSamples => _count != 0;

        // Audio thread only. Called while the game reports an active voice session.
        public void Capture(float[] data, int channels)
        {
            // Takes only the first channel of each interleaved frame: with 2 channels and 960
            // floats, 480 mono samples are captured.
            for (var i = 0; i < data.Length; i += channels)
            {
                var mono = data[i];
                _capture[_captured++] = mono;
                _energy += mono * mono;
                if (_captured < SampleRate) continue;
                // Comparing summed squares with the threshold squared times the sample count
                // equals RMS >= MinimumRms without a square root; at 48000 Hz the sum must reach
                // 0.432.
                if (_energy >= (double)(MinimumRms * MinimumRms) * SampleRate)
                {
                    var clip = _samples[_nextSlot];
                    // Copies the buffer back to front, so each stored clip plays reversed.
                    for (var j = 0; j < SampleRate; j++) clip[j] = _capture[SampleRate - 1 - j];
                    _nextSlot = (_nextSlot + 1) % Capacity;
                    // Once full, new clips overwrite the oldest slot and the count stays at
                    // Capacity.
                    if (_count < Capacity) _count++;
                }

                // Also runs after a rejected quiet second, so each second is judged on its own.
                ResetCapture();
            }
        }

        public void ResetCapture()
        {
            _captured = 0;
            _energy = 0;
        }

        // Audio thread only.
        public void Play(float[] data, int channels, int activation)
        {
            // A new activation number means the effect was triggered again, so playback starts on
            // a new random clip instead of resuming mid-clip.
            if (_activation != activation)
            {
                _activation = activation;
                _position = SampleRate; // Begin with a fresh clip.
            }

            for (var i = 0; i < data.Length; i += channels)
            {
                if (_position == SampleRate)
                {
                    // Copying into _playing keeps the current clip intact if Capture later
                    // overwrites its slot.
                    Array.Copy(_samples[_random.Next(_count)], _playing, SampleRate);
                    _position = 0;
                }

                var sample = _playing[_position++];
                // Writes the mono sample to every channel of the frame.
                for (var channel = 0; channel < channels; channel++) data[i + channel] = sample;
            }
        }
    }

    /// <summary>
    /// Read by the static patches; null makes them do nothing.
    /// </summary>
    private static volatile VoicesEffect? _installed;
    /// <summary>
    /// Histories are keyed by voice player, so a player's clips survive rebinding to another
    /// playback component.
    /// </summary>
    private readonly ConditionalWeakTable<VoicePlayerState, VoiceHistory> _histories = new();
    private readonly ConditionalWeakTable<SamplePlaybackComponent, VoiceBinding> _bindings = new();
    private StartOfRound? _round;
    /// <summary>
    /// Each activation gets a new nonzero number (1, 2, 3...), which Play compares to detect a new
    /// trigger.
    /// </summary>
    private int _activationCount;
    private volatile int _activation;

    public override void Register(EffectRegistry registry)
    {
        registry.Register("Voices", EffectTrigger.StartedLanding, EffectRegistry.EffectImpact.High, 1f, this);
    }

    public override void InstallPatches(Harmony harmony)
    {
        // Bind ignores players once StartOfRound.Instance differs from this captured round.
        _round = StartOfRound.Instance;
        harmony.CreateClassProcessor(typeof(VoiceUpdatePatch)).Patch();
        harmony.CreateClassProcessor(typeof(VoiceAudioPatch)).Patch();
        harmony.CreateClassProcessor(typeof(VoiceDisabledPatch)).Patch();
        _installed = this;
    }

    public override void Dispose()
    {
        Deactivate();
        if (ReferenceEquals(_installed, this)) _installed = null;
    }

    public void Activate(EffectContext _) => _activation = ++_activationCount;
    public void Deactivate() => _activation = 0;

    private void Bind(VoicePlayback playback, SamplePlaybackComponent player)
    {
        if (_round == null || _round != StartOfRound.Instance || _round.voiceChatModule == null || string.IsNullOrEmpty(playback.PlayerName))
        {
            // Any missing precondition removes the binding, returning this player's audio to
            // normal.
            _bindings.Remove(player);
            return;
        }

        var voice = _round.voiceChatModule.FindPlayer(playback.PlayerName);
        // Binds only connected remote players whose current playback is this one; the local player
        // is never bound.
        if (voice is not { IsConnected: true, IsLocalPlayer: false } || !ReferenceEquals(voice.Playback, playback))
        {
            _bindings.Remove(player);
            return;
        }

        var sampleRate = AudioSettings.outputSampleRate;
        // Rebinds when the component has no binding, now belongs to another voice, or the output
        // rate changed, since every buffer holds exactly one second at that rate.
        if (!_bindings.TryGetValue(player, out var binding) || !ReferenceEquals(binding.Voice, voice) || binding.History.SampleRate != sampleRate)
        {
            if (!_histories.TryGetValue(voice, out var history) || history.SampleRate != sampleRate)
            {
                _histories.Remove(voice);
                history = new VoiceHistory(sampleRate);
                _histories.Add(voice, history);
            }

            _bindings.Remove(player);
            binding = new VoiceBinding(voice, history);
            _bindings.Add(player, binding);
        }

        // Normal local mute and volume.
        binding.Audible = !voice.IsLocallyMuted && voice.Volume > 0;
    }

    /// <summary>
    /// This is the condition for holding the source running: effect active, player audible, and at
    /// least one stored clip.
    /// </summary>
    private static bool ShouldKeepPlaying(SamplePlaybackComponent player)
    {
        var effect = _installed;
        return effect is not null &&
            effect._activation != 0 &&
            effect._bindings.TryGetValue(player, out var binding) &&
            binding.Audible &&
            binding.History.HasSamples;
    }
}
