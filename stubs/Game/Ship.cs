// Stands in for the game's ship: the terminal, the item dropship, the ship teleporter and the map
// screen with its radar targets. Switching the monitor and beaming a player are plain public calls;
// a monitor switch that didn't come from an RPC prints the switch it sends to the other players.
using System.Collections.Generic;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;

public class Terminal : NetworkBehaviour
{
    public int numberOfItemsInDropship, orderedVehicleFromTerminal = -1;
    public List<int> orderedItemsFromTerminal = new();
    public bool vehicleInDropship;

    public int CheckForPlayerNameCommand(string playerName) =>
        StartOfRound.Instance.mapScreen.radarTargets.FindIndex(target =>
            target.name.StartsWith(playerName, System.StringComparison.OrdinalIgnoreCase));
}

public class ItemDropship : NetworkBehaviour
{
    public Animator shipAnimator;
    public InteractTrigger triggerScript;
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public AudioClip beamUpPlayerBodySFX, teleporterBeamUpSFX;

    public void SetPlayerTeleporterId(PlayerControllerB playerScript, int teleporterId) =>
        playerScript.shipTeleporterId = teleporterId;
}

public class TransformAndName
{
    public Transform transform;
    public string name;
    public bool isNonPlayer;
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public List<TransformAndName> radarTargets = new();
    public int targetTransformIndex;
    public PlayerControllerB targetedPlayer;

    public void Update() { }

    public int GetRadarTargetIndexPlusOne(int index) => (index + 1) % radarTargets.Count;

    public void updateMapTarget(int setRadarTargetIndex, bool calledFromRPC = true)
    {
        if (!calledFromRPC) Engine.Print($"[net] map target {setRadarTargetIndex}");
        targetTransformIndex = setRadarTargetIndex;
        targetedPlayer = radarTargets[setRadarTargetIndex].transform.GetComponent<PlayerControllerB>();
        UpdateRadarTargetName();
    }

    public void UpdateRadarTargetName() =>
        StartOfRound.Instance.mapScreenPlayerName.text = radarTargets[targetTransformIndex].name;
}
