/*
 * Plays a short fake drowning for the local player: a looping sink sound, and a camera that dips
 * along the round's own sinking curve for three real seconds. The registry calls TryPrepare to
 * pick a clip and to reject the effect when the player cannot sink or a conflicting effect runs.
 * Activate then starts the sound and hooks render-pipeline begin and end events. The offset is
 * added to the camera (and a separate visor) only while a render runs and is removed right after,
 * so gameplay code always reads the untouched transform. The static _active marks the one running
 * instance; LateUpdate ends it on timeout or when player, round or camera stop qualifying, and
 * Deactivate unhooks everything and destroys the sound.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace SchizoLC;

/// <summary>
/// Client-owned drowning presentation.  It copies the completed value of the
/// game's sinking-camera curve and intentionally never writes sinkingTimer,
/// sinkingValue or the transmitted player-controller state.
/// </summary>
internal sealed class DrowningEffect : EffectModule, IEffect<DrowningEffect.Playback>
{
    internal readonly struct Playback
    {
        public Playback(
            PlayerControllerB player, StartOfRound round, AudioClip clip)
        {
            Player = player;
            Round = round;
            Clip = clip;
        }

        public PlayerControllerB Player { get; }
        public StartOfRound Round { get; }
        public AudioClip Clip { get; }
    }

    /// <summary>
    /// Effect length in real seconds. It is shorter than CameraSinkDuration, so only the first part
    /// of the curve is ever shown.
    /// </summary>
    private const float Duration = 3f;
    /// <summary>
    /// Scale of the downward offset; the sampled curve value is multiplied by it.
    /// </summary>
    private const float VanillaSinkDistance = 2.8f;
    /// <summary>
    /// Elapsed time that maps to curve input 1; with Duration 3 the curve is sampled only up to
    /// 0.6.
    /// </summary>
    private const float CameraSinkDuration = 5f;

    /// <summary>
    /// The running instance, or null; IsActive and other effects' checks read it.
    /// </summary>
    private static DrowningEffect _active;

    private Playback _playback;
    private AudioSource _source;
    private double _startedAt;
    private Transform _view;
    private Transform _visor;
    private Vector3 _viewPosition;
    private Vector3 _visorPosition;

    internal static bool IsActive => _active != null;

    public override void Register(EffectRegistry registry)
    {
        registry.Register<Playback>(
            "Drowning", EffectTrigger.OutdoorsWalkingHalfMinuteElapsed,
            EffectRegistry.EffectImpact.Low, 2f, TryPrepare, this);
    }

    private static bool TryPrepare(EffectContext context, out Playback playback)
    {
        playback = default;
        var player = context.Player;
        var round = StartOfRound.Instance;
        // Refuses while the height, almost-here or derealization effects run, and refuses a second
        // drowning unless the context is forced.
        if (round == null || !CanPlay(player, round) ||
            HeightEffect.IsActive || AlmostHereEffect.IsActive ||
            DerealizationEffect.IsActive || (!context.IsForced && IsActive))
            return false;

        // Prefers the clip the quicksand trigger prefab uses, found by its index into the round's
        // status-effect clips; any missing link or out-of-range index yields null.
        var roundManager = RoundManager.Instance;
        var trigger = roundManager == null || roundManager.quicksandPrefab == null
            ? null
            : roundManager.quicksandPrefab.GetComponentInChildren<QuicksandTrigger>(true);
        var statusClips = round.statusEffectClips;
        var hud = HUDManager.Instance;
        var breathing = hud != null ? hud.breathingUnderwaterAudio : null;
        var clip = trigger != null && statusClips != null &&
                   trigger.audioClipIndex >= 0 &&
                   trigger.audioClipIndex < statusClips.Length
            ? statusClips[trigger.audioClipIndex] : null;
        // Falls back to the HUD's underwater breathing clip; with neither clip the effect is not
        // prepared.
        if (clip == null && breathing != null) clip = breathing.clip;
        if (clip == null) return false;

        playback = new Playback(player, round, clip);
        return true;
    }

    /// <summary>
    /// True only for a controlled, living player who is not sinking or underwater, has no sinking
    /// value, and whose gameplay camera is the round's active, enabled camera. It is rechecked
    /// every frame and every render, so a real drowning or a camera switch ends the fake one.
    /// </summary>
    private static bool CanPlay(
        PlayerControllerB player, StartOfRound round)
    {
        var camera = player.gameplayCamera;
        return player.isPlayerControlled && !player.isPlayerDead &&
               !player.isSinking && !player.isUnderwater &&
               player.sinkingValue <= 0f && camera != null &&
               camera.isActiveAndEnabled && camera == round.activeCamera;
    }

    public void Activate(Playback playback)
    {
        // A run already in progress on this instance is torn down first, so handlers are never
        // subscribed twice and the old sound object is destroyed.
        Deactivate();
        _playback = playback;
        // Real time is unaffected by time scale; LateUpdate and ApplyView both measure from it.
        _startedAt = Time.realtimeSinceStartupAsDouble;
        _active = this;

        var sourceObject = new GameObject("SchizoLC Drowning Sound");
        _source = sourceObject.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.loop = true;
        _source.clip = playback.Clip;
        var statusAudio = playback.Player.statusEffectAudio;
        // Uses the player's status-effect mixer group when there is one, otherwise the default
        // output.
        if (statusAudio != null)
        {
            _source.outputAudioMixerGroup = statusAudio.outputAudioMixerGroup;
        }
        _source.Play();

        // The view offset is applied only while the gameplay camera renders
        // and restored right after, so the transform is left as it was.
        RenderPipelineManager.beginContextRendering += ApplyView;
        RenderPipelineManager.endContextRendering += EndView;
    }

    public override void LateUpdate()
    {
        // Only the running instance does anything here.
        if (!ReferenceEquals(_active, this)) return;
        var player = _playback.Player;
        var round = _playback.Round;
        // Ends when the round instance changed or the ship is no longer landed, the player stopped
        // being the local player, CanPlay fails, or Duration has passed.
        if (round == null || !ReferenceEquals(round, StartOfRound.Instance) ||
            !round.shipHasLanded || player == null ||
            player != GameNetworkManager.Instance?.localPlayerController ||
            !CanPlay(player, round) || Time.realtimeSinceStartupAsDouble -
            _startedAt >= Duration) Deactivate();
    }

    private void ApplyView(
        ScriptableRenderContext context, List<Camera> cameras)
    {
        var player = _playback.Player;
        var round = _playback.Round;
        // A non-null _view means an offset is already applied and not yet restored, so it is never
        // added twice.
        if (player == null || round == null || !CanPlay(player, round) ||
            _view != null) return;
        var camera = player.gameplayCamera;
        // Begin events fire for every render, but the offset applies only when the gameplay camera
        // is among the cameras drawn.
        if (!cameras.Contains(camera)) return;
        var elapsed = (float)(Time.realtimeSinceStartupAsDouble - _startedAt);
        if (elapsed >= Duration) return;
        // Example: at 1.5 s normalized is 0.3, and the offset is 2.8 times the curve value at 0.3,
        // straight down in world space.
        var normalized = elapsed / CameraSinkDuration;
        var offset = Vector3.down *
            (VanillaSinkDistance *
             round.playerSinkingCurve.Evaluate(normalized));
        _view = camera.transform;
        // Local positions are saved so RestoreView can put both transforms back exactly.
        _viewPosition = _view.localPosition;
        var visor = player.localVisor;
        // A visor under the camera already moves with it; offsetting it too would move it twice.
        if (visor != null && !visor.IsChildOf(_view))
        {
            _visor = visor;
            _visorPosition = visor.localPosition;
            visor.position += offset;
        }
        _view.position += offset;
    }

    private void EndView(
        ScriptableRenderContext context, List<Camera> cameras)
    {
        // Runs after each render, so the next frame's gameplay sees the original position.
        RestoreView();
    }

    private void RestoreView()
    {
        if (_view != null) _view.localPosition = _viewPosition;
        if (_visor != null) _visor.localPosition = _visorPosition;
        _view = null;
        _visor = null;
    }

    public void Deactivate()
    {
        // Only the running instance tears down, so repeated calls do nothing.
        if (!ReferenceEquals(_active, this)) return;
        _active = null;
        // Handlers are removed before restoring, so no later render can reapply the offset.
        RenderPipelineManager.beginContextRendering -= ApplyView;
        RenderPipelineManager.endContextRendering -= EndView;
        RestoreView();
        if (_source != null)
        {
            _source.Stop();
            UnityEngine.Object.Destroy(_source.gameObject);
        }
        _source = null;
        _playback = default;
    }
}
