// Stands in for the game's player controller (GameNetcodeStuff.PlayerControllerB), a dead body and
// the quick menu. Input handlers, animation events and RPCs are plain public calls the host makes;
// moveAction and lookAction hold the input.
using System;
using System.Collections;
using Dissonance;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Transform thisPlayerBody, localVisor, meshContainer;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2;
        public MeshRenderer playerBetaBadgeMesh, mapRadarDirectionIndicator;
        public Animator playerBodyAnimator, mapRadarDotAnimator;
        public AudioSource movementAudio, itemAudio, statusEffectAudio, currentVoiceChatAudioSource;
        public ParticleSystem beamUpParticle;
        public CanvasGroup usernameAlpha;
        public Light nightVisionRadar;
        public QuickMenuManager quickMenuManager;
        public VoicePlayerState voicePlayerState;
        public DeadBodyInfo deadBody;
        public EnemyAI inAnimationWithEnemy;
        public InputAction moveAction = new(), lookAction = new();

        public bool isPlayerControlled, isPlayerDead, criticallyInjured, isSpeedCheating;
        public bool isInHangarShipRoom, isInsideFactory, isInElevator;
        public bool isFreeCamera, jetpackControls, disablingJetpackControls, isClimbingLadder, isPlayerSliding;
        public bool inSpecialInteractAnimation, inVehicleAnimation, disableSyncInAnimation, inTerminalMenu;
        public bool isSinking, isUnderwater, disableMoveInput, isTypingChat;
        public bool isGrabbingObjectAnimation, activatingItem, IsInspectingItem, twoHanded, throwingObject;
        public bool isJumping, updatePositionForNewlyJoinedClient;
        public int health = 100, currentItemSlot, currentFootstepSurfaceIndex, shipTeleporterId = -1;
        public int movementHinderedPrev, walkableSurfacesNoPlayersMask;
        public float movementSpeed = 4.6f, carryWeight = 1f, grabDistance = 3f, sinkingValue, slipperyFloor, cameraUp, fearLevel;
        public Vector2 moveInputVector;
        public Vector3 walkForce;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer, currentlyGrabbingObject;

        public void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead)
                return;
            PlayerLookInput();
            moveInputVector = moveAction.ReadValue<Vector2>();
            SetFaceUnderwaterFilters();
            float speed = movementHinderedPrev > 0 ? movementSpeed * .5f : movementSpeed;
            walkForce = (transform.right * moveInputVector.x + transform.forward * moveInputVector.y) * speed;
            thisController.Move(walkForce * Time.deltaTime);
        }

        public void PlayerLookInput()
        {
            Vector2 look = lookAction.ReadValue<Vector2>();
            cameraUp = Mathf.Clamp(cameraUp - look.y, -80f, 80f);
            gameplayCamera.transform.localRotation = Quaternion.Euler(cameraUp, 0f, 0f);
            thisPlayerBody.rotation *= Quaternion.Euler(0f, look.x, 0f);
        }

        public void SetFaceUnderwaterFilters() { }

        public void Jump_performed(InputAction.CallbackContext context)
        {
            isJumping = true;
            StartOfRound.Instance.PlayerJumpEvent.Invoke(this);
            StartCoroutine(PlayerJump());
        }

        public IEnumerator PlayerJump()
        {
            yield return null;
            isJumping = false;
        }

        public void PlayFootstepSound()
        {
            AudioClip[] clips = StartOfRound.Instance.footstepSurfaces[currentFootstepSurfaceIndex].clips;
            AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            movementAudio.PlayOneShot(clip, 1f);
            WalkieTalkie.TransmitOneShotAudio(movementAudio, clip, 1f);
        }

        public void TeleportPlayer(Vector3 pos)
        {
            transform.position = pos;
            StartOfRound.Instance.playerTeleportedEvent.Invoke(this);
        }

        /// <summary>
        /// The game's version returns at once unless the caller owns a living player whom
        /// AllowPlayerDeath lets die; this stub marks any player dead, even one already dead, and
        /// only the event waits for ownership.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, int deathAnimation = 0)
        {
            isPlayerDead = true;
            health = 0;
            if (IsOwner)
                StartOfRound.Instance.LocalPlayerDieEvent.Invoke(this, deathAnimation);
        }

        /// <summary>
        /// Fixed at true, while the game's check can refuse death in some round states.
        /// </summary>
        public bool AllowPlayerDeath() => true;

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            health -= force;
            return true;
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (!onlyGoUp || targetFearLevel > fearLevel)
                fearLevel = targetFearLevel;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null)
            {
                ItemSlots[slot] = fillSlotWithItem;
                fillSlotWithItem.isHeld = true;
                fillSlotWithItem.playerHeldBy = this;
            }
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
        }

        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            item.isHeld = false;
            item.playerHeldBy = null;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
        }

        public void BeginGrabObject()
        {
            int slot = Array.IndexOf(ItemSlots, null);
            if (currentlyGrabbingObject != null && slot >= 0)
                SwitchToItemSlot(slot, currentlyGrabbingObject);
        }

        public void ScrollMouse_performed(InputAction.CallbackContext context) =>
            SwitchToItemSlot((currentItemSlot + 1) % ItemSlots.Length);

        public void UseUtilitySlot_performed(InputAction.CallbackContext context) { }

        public void Discard_performed(InputAction.CallbackContext context) => DiscardHeldObject();

        public void InspectItem_performed(InputAction.CallbackContext context) => IsInspectingItem = !IsInspectingItem;

        public void SwitchToSlotServerRpc(int slot) { }

        public void UpdatePlayerRotationServerRpc(short newRot, short newYRot) { }

        public void UpdatePlayerAnimationServerRpc(int animationState, float animationSpeed) { }
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public Transform radarDot, detachedHeadObject;
    public Light nightVisionRadar;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
