/*
 * Hosts the effect registry on the round object, forwards Unity's per-frame callbacks to it, and
 * draws a brief full-screen black overlay on request. Current finds the runtime by looking it up
 * on StartOfRound.Instance. Initialize must run before the callbacks do anything: it loads the
 * effects, installs their patches and keeps the Harmony instance. OnDestroy undoes this by
 * disposing the effects and removing every patch that Harmony instance made, so the patches go
 * away when the round object is destroyed.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SchizoLC;

/// <summary>
/// Drives the installed effects and keeps their patches tied to world loads.
/// </summary>
internal sealed class EffectRuntime : MonoBehaviour
{
    private Harmony? _harmony;
    private ManualLogSource? _logger;
    /// <summary>
    /// Deadline in unscaled time. The overlay shows while Time.unscaledTime is below it, so slowing
    /// or pausing time does not stretch the blink.
    /// </summary>
    private float _returnBlinkUntil;
    /// <summary>
    /// Created on the first blink, then reused, and destroyed with the runtime.
    /// </summary>
    private Image? _blackout;

    /// <summary>
    /// Gets the runtime for the loaded world.
    /// </summary>
    internal static EffectRuntime? Current
    {
        get
        {
            StartOfRound? round = StartOfRound.Instance;
            return round != null ? round.GetComponent<EffectRuntime>() : null;
        }
    }

    internal EffectRegistry? Effects { get; private set; }

    internal void Initialize(EffectRegistry effects, Harmony harmony, ManualLogSource logger)
    {
        Effects = effects;
        _harmony = harmony;
        _logger = logger;
        effects.LoadEffects(logger);
        effects.InstallPatches(harmony);
        logger.LogInfo($"Registered {effects.RegisteredEventCount} events for the game session.");
    }

    private void Update()
    {
        Effects?.Update();
    }

    private void LateUpdate()
    {
        Effects?.LateUpdateEffects();
        bool blinking = Time.unscaledTime < _returnBlinkUntil;
        if (blinking && _blackout == null)
        {
            HUDManager? hud = HUDManager.Instance;
            Canvas? hudCanvas = hud != null && hud.gameOverAnimator != null
                ? hud.gameOverAnimator.GetComponentInParent<Canvas>()
                : null;
            // With no HUD canvas yet, this frame is skipped. Creation is retried on each later
            // frame while the blink lasts.
            if (hudCanvas == null)
            {
                return;
            }
            GameObject overlay = new("SchizoLC Blackout", typeof(RectTransform), typeof(Image));
            _blackout = overlay.GetComponent<Image>();
            Canvas canvas = hudCanvas.rootCanvas;
            overlay.layer = canvas.gameObject.layer;
            RectTransform rect = _blackout.rectTransform;
            rect.SetParent(canvas.transform, false);
            // As the last sibling it draws over the canvas's other children.
            rect.SetAsLastSibling();
            // Stretches the rect over the whole root canvas.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            _blackout.color = Color.black;
            // Not a raycast target, so it never takes UI clicks.
            _blackout.raycastTarget = false;
        }
        if (_blackout != null)
        {
            _blackout.enabled = blinking;
        }
    }

    internal void BlinkOnReturn()
    {
        // Resets the deadline rather than adding to it, so repeated calls end the blink .12 s
        // after the latest call.
        _returnBlinkUntil = Time.unscaledTime + .12f;
    }

    private void OnDisable()
    {
        if (_blackout != null)
        {
            _blackout.enabled = false;
        }
    }

    private void OnDestroy()
    {
        if (_blackout != null)
        {
            Destroy(_blackout.gameObject);
        }
        _logger?.LogInfo($"SchizoLC runtime destroyed with {Effects?.RegisteredEventCount ?? 0} registered events.");
        Effects?.Dispose();
        _harmony?.UnpatchAll(_harmony.Id);
    }
}
