// Stands in for the game's round and session: StartOfRound, TimeOfDay, RoundManager, the network,
// sound and build-mode managers, and the level and item data they hold. The host drives landing and
// leaving through StartLanding, FinishLanding, StartLeaving and FinishLeaving.
using System;
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, localPlayerUsingController;
    public Camera activeCamera, spectateCamera;
    public int walkableSurfacesMask, collidersAndRoomMaskAndDefault, collidersRoomDefaultAndFoliage;
    public Transform elevatorTransform, bloodObjectsContainer, gameOverCameraHandle;
    public GameObject playerBloodPrefab, explosionPrefab;
    public List<GameObject> playerRagdolls = new();
    public AudioClip HUDSystemAlertSFX, playerFallDeath;
    public AudioClip[] statusEffectClips;
    public AnimationCurve playerSinkingCurve;
    public FootstepSurface[] footstepSurfaces;
    public Animator shipAnimator;
    public RuntimeAnimatorController otherClientsAnimatorController;
    public DissonanceComms voiceChatModule;
    public ManualCameraRenderer mapScreen;
    public TextMeshProUGUI mapScreenPlayerName;
    public UnityEvent<PlayerControllerB> PlayerJumpEvent = new(), playerTeleportedEvent = new();
    public UnityEvent<PlayerControllerB, int> LocalPlayerDieEvent = new();
    public event Action StartedLandingShip;

    public void Awake() => Instance = this;

    public void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void StartLanding()
    {
        inShipPhase = false;
        StartedLandingShip?.Invoke();
    }

    public void FinishLanding() => shipHasLanded = true;

    public void StartLeaving() => shipIsLeaving = true;

    public void FinishLeaving()
    {
        shipIsLeaving = shipHasLanded = false;
        inShipPhase = true;
    }

    public void ResetShip() { }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public SelectableLevel currentLevel;
    public bool currentDayTimeStarted, shipLeavingAlertCalled;
    public int numberOfHours = 18;
    public float lengthOfHours = 60f, globalTimeSpeedMultiplier = 1f, currentDayTime, normalizedTimeOfDay, shipLeaveAutomaticallyTime = 1f;
    public Animator sunAnimator;
    public DialogueSegment[] shipLeavingSoonDialogue;

    public void Awake() => Instance = this;

    public void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Only the clock and the sun move here: nothing reads shipLeaveAutomaticallyTime or sets
    /// shipLeavingAlertCalled, so the ship never leaves on its own at the end of the day as it does
    /// in the game.
    /// </summary>
    public void Update()
    {
        if (!currentDayTimeStarted)
            return;
        currentDayTime += Time.deltaTime * globalTimeSpeedMultiplier * currentLevel.DaySpeedMultiplier;
        normalizedTimeOfDay = currentDayTime / (lengthOfHours * numberOfHours);
        sunAnimator.SetFloat("timeOfDay", normalizedTimeOfDay);
    }

    public void RefreshClockUI() => HUDManager.Instance.SetClock(normalizedTimeOfDay, numberOfHours);
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new();
    public List<Animator> allPoweredLightsAnimators = new();
    public GameObject quicksandPrefab;
    public float scrapValueMultiplier = 1f;

    public void Awake() => Instance = this;

    public void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void TurnOnAllLights(bool on)
    {
        foreach (Animator light in allPoweredLightsAnimators)
            light.SetBool("on", on);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool isDisconnecting;

    public void Awake() => Instance = this;

    public void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioSource lowAction;

    public void Awake() => Instance = this;

    public void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}

public class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;

    public void Awake() => Instance = this;

    public void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}

public class SelectableLevel
{
    public string PlanetName, sceneName;
    public float DaySpeedMultiplier = 1f;
    public SpawnableMapObject[] spawnableMapObjects;
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new();
    public List<SpawnableItemWithRarity> spawnableScrap = new();
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

public class EnemyType
{
    public GameObject enemyPrefab;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
}

public class AllItemsList
{
    public List<Item> itemsList = new();
}

public class Item
{
    public string itemName;
    public bool isScrap, holdButtonUse;
    public int minValue, maxValue;
    public GameObject spawnPrefab;
    public AudioClip dropSFX;
    public string[] toolTips;
}

public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips;
}

public class DialogueSegment
{
    public string speakerText, bodyText;
}

public enum DayMode
{
    Dawn,
    Noon,
    Sundown,
    Midnight
}
