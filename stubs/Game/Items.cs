// Stands in for the game's items: a grabbable object, the shovel and the walkie-talkie with its
// relay of one-shot sounds to the walkie-talkies in use.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld, isBeingUsed;
    public PlayerControllerB playerHeldBy;

    public void SetControlTipsForItem() => HUDManager.Instance.controlTips = itemProperties.toolTips;

    public void UseItemOnClient(bool buttonDown = true) => isBeingUsed = buttonDown;

    public void ItemInteractLeftRightOnClient(bool right) { }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1, shovelMask;
    public bool reelingUp;

    public void ReelUpSFXServerRpc() { }

    public void HitShovelServerRpc(int hitSurfaceID) { }
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new();
    public AudioClip startTransmissionSFX, stopTransmissionSFX;
    public Dictionary<AudioSource, AudioSource> audioSourcesReceiving = new();

    public void Awake() => allWalkieTalkies.Add(this);

    public void OnDestroy() => allWalkieTalkies.Remove(this);

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        // audioSource is ignored here, so the clip plays on every walkie-talkie in use, where the
        // game relays only sounds within reach of one that is transmitting.
        foreach (WalkieTalkie walkie in allWalkieTalkies)
            if (walkie.isBeingUsed)
                walkie.GetComponent<AudioSource>().PlayOneShot(clip, vol);
    }

    public void SendWalkieTalkieStartTransmissionSFX(int playerId) => BroadcastSFXFromWalkieTalkie(startTransmissionSFX, playerId);

    public void SendWalkieTalkieEndTransmissionSFX(int playerId) => BroadcastSFXFromWalkieTalkie(stopTransmissionSFX, playerId);

    public void BroadcastSFXFromWalkieTalkie(AudioClip sfx, int fromPlayerId)
    {
        foreach (WalkieTalkie walkie in allWalkieTalkies)
            if (walkie != this && walkie.isBeingUsed)
                walkie.GetComponent<AudioSource>().PlayOneShot(sfx);
    }
}
