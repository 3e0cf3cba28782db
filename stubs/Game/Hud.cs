// Stands in for the game's HUD (HUDManager) and the scan nodes it shows. Text a player reads (chat,
// tips, dialogue, the clock) is printed; the chat and scan inputs are plain public calls.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public Animator gameOverAnimator;
    public AudioSource UIAudio, breathingUnderwaterAudio;
    public Image[] itemSlotIcons;
    public Image itemOnlySlotIcon, holdingTwoHandedItem;
    public TMP_InputField chatTextField;
    public TextMeshProUGUI clockNumber;
    public DayMode clockIcon;
    public string[] controlTips = Array.Empty<string>();
    public RectTransform[] scanElements;
    public Dictionary<RectTransform, ScanNodeProperties> scanNodes = new();
    public int totalScrapScanned;

    public void Awake() => Instance = this;

    public void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void SubmitChat_performed(InputAction.CallbackContext context)
    {
        if (!string.IsNullOrEmpty(chatTextField.text))
            Engine.Print($"[chat] {GameNetworkManager.Instance.localPlayerController.playerUsername}: {chatTextField.text}");
        chatTextField.text = "";
    }

    public void DisplayTip(string headerText, string bodyText) => Engine.Print($"[tip] {headerText}: {bodyText}");

    public void ReadDialogue(DialogueSegment[] dialogueArray)
    {
        foreach (DialogueSegment segment in dialogueArray)
            Engine.Print($"[dialogue] {segment.speakerText}: {segment.bodyText}");
    }

    public string GetClockTimeFormatted(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        int minutes = 360 + (int)(timeNormalized * numberOfHours * 60f);
        // createNewLine is ignored, so AM or PM always follows a space, where the game puts a line
        // break before it when the flag is true.
        return $"{(minutes / 60 + 11) % 12 + 1}:{minutes % 60:00} {(minutes / 60 % 24 < 12 ? "AM" : "PM")}";
    }

    public void SetClock(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        string text = GetClockTimeFormatted(timeNormalized, numberOfHours, createNewLine);
        if (clockNumber.text == text)
            return;
        clockNumber.text = text;
        Engine.Print($"[hud] clock {text}");
    }

    public void SetClockIcon(DayMode dayMode) => clockIcon = dayMode;

    public void ClearControlTips() => controlTips = Array.Empty<string>();

    public void PingScan_performed(InputAction.CallbackContext context) =>
        AssignNewNodes(GameNetworkManager.Instance.localPlayerController);

    public void AssignNewNodes(PlayerControllerB playerScript)
    {
        // Every scan node in the scene is tried by distance alone, with no spherecast ahead of the
        // camera and no line-of-sight test, unlike the game.
        foreach (ScanNodeProperties node in FindObjectsByType<ScanNodeProperties>(FindObjectsSortMode.None))
        {
            float distance = (playerScript.gameplayCamera.transform.position - node.transform.position).magnitude;
            RectTransform marker = Array.Find(scanElements, element => !scanNodes.ContainsKey(element));
            if (marker == null || distance < node.minRange || distance > node.maxRange || scanNodes.ContainsValue(node)
                || !node.TryGetComponent(out Collider collider) || !collider.enabled)
                continue;
            scanNodes[marker] = node;
            marker.gameObject.SetActive(true);
            marker.GetComponent<Animator>().SetInteger("colorNumber", node.nodeType);
            if (node.nodeType == 2)
                totalScrapScanned += node.scrapValue;
        }
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, scrapValue, creatureScanID = -1;
    public bool requiresLineOfSight;
}
