// Stands in for the game's facility and map objects: entrances, doors, interact and animated
// triggers, landmines, turrets, kill and quicksand volumes, and the audio helpers on them. A player
// using a door or trigger is a plain public call.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;
    public Animator thisEntranceAnimator;

    public void Awake() { }

    public bool FindExitPoint()
    {
        foreach (EntranceTeleport other in FindObjectsOfType<EntranceTeleport>())
            if (other.entranceId == entranceId && other.isEntranceToBuilding != isEntranceToBuilding)
                exitScript = other;
        return exitScript != null;
    }

    public void StartOpeningEntrance() => TeleportPlayer();

    public void TeleportPlayer()
    {
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        FindExitPoint();
        player.isInsideFactory = isEntranceToBuilding;
        player.TeleportPlayer(exitScript.entrancePoint.position);
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true, interactCooldown, holdInteraction, touchTrigger;
    public string disabledHoverTip;
    public Sprite disabledHoverIcon;
    public InteractEvent onInteract = new();

    public void Interact(Transform playerTransform)
    {
        if (interactable)
            onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

public class AnimatedObjectTrigger : MonoBehaviour
{
    public Animator triggerAnimator, triggerAnimatorB;
    public bool isBool, boolValue;
    public string animationString;
    public AudioClip[] boolTrueAudios, boolFalseAudios;
    public AudioSource thisAudioSource;

    /// <summary>
    /// This stub always toggles boolValue and sets it as a bool, whatever isBool holds, where the
    /// game fires animationString as a trigger when isBool is false.
    /// </summary>
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
        triggerAnimator.SetBool(animationString, boolValue);
        if (triggerAnimatorB != null)
            triggerAnimatorB.SetBool("on", boolValue);
        AudioClip[] clips = boolValue ? boolTrueAudios : boolFalseAudios;
        if (clips != null && clips.Length > 0)
            thisAudioSource.PlayOneShot(clips[Random.Range(0, clips.Length)]);
    }
}

public class DoorLock : NetworkBehaviour
{
    public InteractTrigger doorTrigger, doorTriggerB;
    public bool isDoorOpened;

    public void Awake() { }

    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered)
    {
        isDoorOpened = !isDoorOpened;
        GetComponent<AnimatedObjectTrigger>().TriggerAnimation(playerWhoTriggered);
    }
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor, isDoorOpen;

    public void Start() => InitializeValues();

    public void InitializeValues() { }
}

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public Animator mineAnimator;
    public AudioClip mineDetonate;

    public void Start() { }
}

public class Turret : NetworkBehaviour
{
    public AudioClip detectPlayerSFX;
    public AudioSource mainAudio;

    public void Start() { }
}

public class KillLocalPlayer : MonoBehaviour
{
    public bool justDamage, disallowKillingInShip;
}

public class QuicksandTrigger : MonoBehaviour
{
    public int audioClipIndex;
}

public class PlayAudioAnimationEvent : MonoBehaviour
{
    public AudioSource audioToPlay;
    public AudioClip audioClip;
    public AudioClip[] randomClips;
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
}
