/*
 * Stages a local-only copy of the item dropship for one player, only while the real dropship sits
 * idle with no order pending, unless the effect was forced. TryPrepare checks the scene and
 * captures a Delivery, and Activate stores it. LateUpdate then runs as a per-frame state machine:
 * stage the copy once the players' ship has landed, show it a frame later and start its landing
 * animation, open the retrieve trigger when ShopAnimationEvents reports touchdown, and fly off
 * after retrieval or a timeout. Any change in the real scene, such as the real dropship leaving
 * idle or the ship leaving, tears everything down through Deactivate.
 */
using UnityEngine;

namespace SchizoLC;

// Simulates the vanilla item dropship with a local copy whose arrival, idle frames,
// touchdown audio, and collection are not synchronized.
internal sealed class ShopEffect : EffectModule, IEffect<ShopEffect.Delivery>
{
    /// <summary>
    /// Seconds after touchdown before the copy leaves on its own; measured against Time.time.
    /// </summary>
    private const float LandedDuration = 30;
    /// <summary>
    /// Upper bound in minutes of elapsed day time, checked by IsBeforeCutoff.
    /// </summary>
    private const float MinutesUntilCutoff = 420;
    private const int AnimatorLayer = 0;

    /// <summary>
    /// Full-path hash of the state the dropship rests in while away; IsIdle compares the current
    /// state against it.
    /// </summary>
    private static readonly int Idle = Animator.StringToHash("Base Layer.ItemShipIdleGone");
    /// <summary>
    /// Animator bool that starts the landing when set true and the departure when set back to
    /// false.
    /// </summary>
    private static readonly int Landing = Animator.StringToHash("landing");

    /// <summary>
    /// Captured in Activate; its default value means no delivery is running.
    /// </summary>
    private Delivery _delivery;
    /// <summary>
    /// Non-null only while active, so LateUpdate does nothing until Activate runs and tears down if
    /// the round instance changes.
    /// </summary>
    private StartOfRound _round;
    /// <summary>
    /// Inactive holder for the copy; stays null until StageDropship runs.
    /// </summary>
    private GameObject _localRoot;
    private Animator _animator;
    private InteractTrigger _retrieve;
    private ShopAnimationEvents _animationEvents;
    /// <summary>
    /// Frame on which staging happened, so LateUpdate can hold activation until a later frame.
    /// </summary>
    private int _stagedFrame;
    /// <summary>
    /// Set by Leave; from then on LateUpdate only waits for the copy's animator to return to idle.
    /// </summary>
    private bool _leaving;

    public override void Register(EffectRegistry registry)
    {
        registry.Register("Shop", EffectTrigger.MoonHalfMinuteElapsed, EffectRegistry.EffectImpact.Low,
            0.5f, TryPrepare, this, IsBeforeCutoff);
    }

    /// <summary>
    /// MoonTime is treated as a fraction of the day and scaled into minutes. With numberOfHours at
    /// 18, a fraction of 0.3 gives 0.3 × 1080 = 324, which is below 420 and passes; 0.4 gives 432
    /// and fails. A missing clock, an unstarted day or a null MoonTime also fails.
    /// </summary>
    private static bool IsBeforeCutoff(EffectContext context)
    {
        TimeOfDay time = TimeOfDay.Instance;
        return time is not null && time.currentDayTimeStarted &&
            context.MoonTime is { } value && value * (60f * time.numberOfHours) < MinutesUntilCutoff;
    }

    private static bool TryPrepare(EffectContext context, out Delivery delivery)
    {
        // The out value must be assigned before the early return below.
        delivery = default;
        ItemDropship ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (ship == null || ship.shipAnimator == null || ship.triggerScript == null || terminal == null ||
            StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving)
        {
            return false;
        }

        // Built before the final test, so a false result from the idle or order check still hands
        // back a filled Delivery.
        delivery = new Delivery(context, ship, terminal);
        // A forced run skips only the idle and pending-order tests, not the null checks above.
        return context.IsForced || (!HasPendingOrder(terminal) && IsIdle(ship.shipAnimator));
    }

    public void Activate(Delivery delivery)
    {
        // Deactivate destroys any previous copy and resets every field before the new delivery is
        // stored.
        Deactivate();
        _delivery = delivery;
        _round = StartOfRound.Instance;
    }

    public override void LateUpdate()
    {
        if (_round == null)
        {
            return;
        }

        ItemDropship source = _delivery.Ship;
        Terminal terminal = _delivery.Terminal;
        if (_round != StartOfRound.Instance || _round.shipIsLeaving || source == null ||
            source.shipAnimator == null || terminal == null)
        {
            Deactivate();
            return;
        }

        bool idle = IsIdle(source.shipAnimator);
        if (_localRoot == null)
        {
            // Before staging, the TryPrepare condition is rechecked each frame; losing it ends the
            // effect before anything has been shown.
            if (!(_delivery.Context.IsForced || (idle && !HasPendingOrder(terminal))))
            {
                Deactivate();
            }
            else if (_round.shipHasLanded && idle)
            {
                // Staging waits until both the players' ship has landed and the real dropship is
                // idle; until then the loop just keeps checking.
                StageDropship(source);
            }

            return;
        }

        // Once a copy exists, the real dropship leaving idle, for example a real order starting
        // its flight, ends the fake at once.
        if (!idle)
        {
            Deactivate();
            return;
        }

        if (!_localRoot.activeSelf)
        {
            // Unity defers Destroy to the end of the frame, so the copy stays inactive on its
            // staging frame and its stripped components are gone before it is ever enabled.
            if (_stagedFrame == Time.frameCount)
            {
                return;
            }

            _localRoot.SetActive(true);
            _animator.SetBool(Landing, true);
            return;
        }

        if (_leaving)
        {
            // The copy's animator returning to idle means its departure animation has finished.
            if (IsIdle(_animator))
            {
                Deactivate();
            }
            return;
        }

        // LandedAt stays null until the touchdown animation event. The 30-second timer counts from
        // that event, and the trigger is set interactable on every frame before it runs out.
        if (_animationEvents.LandedAt is { } landedAt)
        {
            if (Time.time - landedAt >= LandedDuration)
            {
                Leave();
            }
            else
            {
                _retrieve.interactable = true;
            }
        }
    }

    private void StageDropship(ItemDropship source)
    {
        Transform sourceTransform = source.shipAnimator.transform;
        _localRoot = new GameObject("SchizoLC Shop Dropship");
        // The holder starts inactive, so the clone placed under it does not awake or enable while
        // its network and physics components are still attached.
        _localRoot.SetActive(false);
        // Same parent as the real dropship, with local coordinates kept here and in Instantiate,
        // so the copy sits exactly where the real one does.
        _localRoot.transform.SetParent(sourceTransform.parent, false);
        GameObject copy = UnityEngine.Object.Instantiate(source.shipAnimator.gameObject, _localRoot.transform, false);

        _animator = copy.GetComponent<Animator>();
        _animationEvents = copy.AddComponent<ShopAnimationEvents>();
        // ShopAnimationEvents takes over the copied audio source and clip, and the copied handler
        // is removed so only the new component answers the clip's events.
        PlayAudioAnimationEvent copiedAudio = copy.GetComponent<PlayAudioAnimationEvent>();
        if (copiedAudio != null)
        {
            _animationEvents.InitializeAudio(copiedAudio.audioToPlay, copiedAudio.audioClip);
            UnityEngine.Object.Destroy(copiedAudio);
        }

        // Instantiate keeps references to objects outside the cloned hierarchy, so a trigger that
        // is not a child of the copy would be the real dropship's trigger; staging is abandoned in
        // that case.
        _retrieve = copy.GetComponent<ItemDropship>()?.triggerScript;
        if (_retrieve == null || !_retrieve.transform.IsChildOf(copy.transform))
        {
            Deactivate();
            return;
        }

        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Networking, KillLocalPlayer and navigation modifiers are stripped, except the
            // retrieve trigger and the event handler. NavMeshModifier is matched by its full type
            // name rather than by type.
            if (behaviour != null && behaviour != _retrieve && behaviour != _animationEvents &&
                (behaviour is Unity.Netcode.NetworkBehaviour or KillLocalPlayer ||
                 behaviour.GetType().FullName == "Unity.AI.Navigation.NavMeshModifier"))
            {
                UnityEngine.Object.Destroy(behaviour);
            }
        }
        foreach (Unity.Netcode.NetworkObject networkObject in copy.GetComponentsInChildren<Unity.Netcode.NetworkObject>(true))
        {
            UnityEngine.Object.Destroy(networkObject);
        }
        foreach (UnityEngine.AI.NavMeshObstacle obstacle in copy.GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>(true))
        {
            UnityEngine.Object.Destroy(obstacle);
        }
        foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.Destroy(body);
        }
        foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
        {
            // Only the trigger's own collider survives, so nothing else on the copy can be hit or
            // block movement.
            if (collider.gameObject != _retrieve.gameObject)
            {
                UnityEngine.Object.Destroy(collider);
            }
        }

        // The trigger stays non-interactable until touchdown; LateUpdate opens it once LandedAt is
        // set.
        _retrieve.interactable = false;
        _retrieve.interactCooldown = false;
        _retrieve.holdInteraction = false;
        _retrieve.touchTrigger = false;
        // A fresh event drops every listener the clone carried, so interacting with the trigger
        // only calls OnRetrieve.
        _retrieve.onInteract = new InteractEvent();
        _retrieve.onInteract.AddListener(OnRetrieve);
        _stagedFrame = Time.frameCount;
    }

    private void OnRetrieve(GameNetcodeStuff.PlayerControllerB player)
    {
        // Interactions by anyone other than the player the effect was prepared for are ignored.
        if (player == _delivery.Context.Player)
        {
            Leave();
        }
    }

    private void Leave()
    {
        _leaving = true;
        _retrieve.interactable = false;
        // Clearing Landing plays the departure; LateUpdate then finishes once the copy is idle
        // again.
        _animator.SetBool(Landing, false);
    }

    public void Deactivate()
    {
        if (_localRoot != null)
        {
            // Deactivating first hides the copy immediately, because the Destroy call only takes
            // effect at the end of the frame.
            _localRoot.SetActive(false);
            UnityEngine.Object.Destroy(_localRoot);
        }
        // Every field is reset, so Deactivate can be called any number of times, including when
        // nothing was staged.
        _localRoot = null;
        _animator = null;
        _retrieve = null;
        _animationEvents = null;
        _round = null;
        _delivery = default;
        _leaving = false;
    }

    /// <summary>
    /// Idle requires Landing to be false, no transition in progress on layer 0, and the current
    /// state to be the idle state.
    /// </summary>
    private static bool IsIdle(Animator animator) =>
        !animator.GetBool(Landing) && !animator.IsInTransition(AnimatorLayer) &&
            animator.GetCurrentAnimatorStateInfo(AnimatorLayer).fullPathHash == Idle;

    /// <summary>
    /// Any queued item, unsent order, chosen vehicle (-1 means none) or vehicle in the dropship
    /// counts as a pending order.
    /// </summary>
    private static bool HasPendingOrder(Terminal terminal) =>
        terminal.numberOfItemsInDropship > 0 || terminal.orderedItemsFromTerminal.Count > 0 ||
        terminal.orderedVehicleFromTerminal != -1 || terminal.vehicleInDropship;

    /// <summary>
    /// Snapshot taken by TryPrepare; LateUpdate re-validates Ship and Terminal every frame because
    /// either can be destroyed.
    /// </summary>
    internal readonly struct Delivery(EffectContext context, ItemDropship ship, Terminal terminal)
    {
        public EffectContext Context { get; } = context;
        public ItemDropship Ship { get; } = ship;
        public Terminal Terminal { get; } = terminal;
    }
}

// The unsynchronized model has no network animation. These events replace its original handlers.
internal sealed class ShopAnimationEvents : MonoBehaviour
{
    private AudioSource _source;
    private AudioClip _touchdownClip;
    /// <summary>
    /// Time.time of the touchdown event; null until the landing animation reaches it.
    /// </summary>
    internal float? LandedAt { get; private set; }

    internal void InitializeAudio(AudioSource source, AudioClip touchdownClip)
    {
        // Either argument may be null; the play methods then do nothing.
        _source = source;
        _touchdownClip = touchdownClip;
    }

    public void PlayAudio1DefaultClip()
    {
        if (_source != null)
        {
            _source.Play();
        }
    }

    public void StopAudio()
    {
        if (_source != null)
        {
            _source.Stop();
        }
    }

    public void PlayAudio1Oneshot()
    {
        if (_source != null && _touchdownClip != null)
        {
            _source.PlayOneShot(_touchdownClip);
        }
    }

    public void ShipLandedAnimationEvent()
    {
        LandedAt = Time.time;
    }
}
