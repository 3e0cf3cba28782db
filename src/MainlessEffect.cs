/*
 * Boards up the main entrance while the effect is active and undoes every change when it ends. For
 * each entrance with the main entrance id, HideEntrances does four things, recording each original
 * state: it disables the interact trigger, hides the entrance and door renderers, builds a
 * barricade of cube planks with generated wood, and turns off the colliders of the "Main entrance"
 * scan nodes. Harmony prefixes refuse teleporting through or opening those entrances. An Awake
 * postfix flags entrances created later so that LateUpdate hides them too. Deactivate, also called
 * by LateUpdate when the ship leaves, removes the barricades and restores the recorded state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SchizoLC;

internal sealed class MainlessEffect : EffectModule, IEffect<EntranceTeleport[]>
{
    private const int MainEntranceId = 0;
    private readonly Dictionary<EntranceTeleport, GameObject> _barricades = new();
    private readonly List<Renderer> _hiddenRenderers = new();
    private readonly List<Collider> _disabledScanColliders = new();
    /// <summary>
    /// Holds the original interactable flag, disabled tip and icon of each trigger, which
    /// Deactivate writes back.
    /// </summary>
    private readonly Dictionary<InteractTrigger, (bool Interactable, string Tip, Sprite? Icon)>
        _triggers = new();
    private Material? _woodMaterial;
    private Texture2D? _woodTexture;
    private static MainlessEffect? _active;
    private bool _refreshEntrances;

    private void AddBarricade(EntranceTeleport entrance, GameObject? visualDoor)
    {
        // Each entrance is boarded only once, and it needs an entrance point and its own
        // BoxCollider to size the barricade.
        if (_barricades.ContainsKey(entrance) || entrance.entrancePoint == null ||
            !entrance.TryGetComponent(out BoxCollider entranceCollider))
            return;

        bool inside = !entrance.isEntranceToBuilding;
        Vector3 faceDirection = Vector3.ProjectOnPlane(entrance.entrancePoint.forward, Vector3.up).normalized;
        // Nothing is built when the entrance point faces straight up or down, or when no wood
        // material can be made.
        if (faceDirection == Vector3.zero || !PrepareWoodMaterial())
            return;

        // Inside, the facing snaps to the horizontal axis of the entrance collider it lies closest to.
        if (inside)
        {
            Vector3 roomX = Vector3.ProjectOnPlane(entranceCollider.transform.right, Vector3.up).normalized;
            Vector3 roomZ = Vector3.ProjectOnPlane(entranceCollider.transform.forward, Vector3.up).normalized;
            // For a facing of (0.8, 0, 0.6) with roomX (1, 0, 0) and roomZ (0, 0, 1), the x dot
            // product 0.8 beats 0.6, so the facing becomes (1, 0, 0); the sign keeps it on the
            // side the entrance point faced.
            Vector3 closestAxis = Mathf.Abs(Vector3.Dot(faceDirection, roomX)) >
                                     Mathf.Abs(Vector3.Dot(faceDirection, roomZ))
                ? roomX
                : roomZ;
            faceDirection = closestAxis * Mathf.Sign(Vector3.Dot(closestAxis, faceDirection));
        }

        Quaternion rotation = Quaternion.LookRotation(faceDirection);
        Bounds doorBounds = ProjectBounds(
            entranceCollider.transform,
            new Bounds(entranceCollider.center, entranceCollider.size),
            rotation);

        // Inside, a door frame mesh, when one is found, sizes the barricade instead of the
        // collider.
        if (inside && FindDoorFrame(visualDoor) is { } frame)
            doorBounds = ProjectBounds(frame.transform, frame.localBounds, rotation);

        var barricade = new GameObject("SchizoLC Mainless Barricade");
        SceneManager.MoveGameObjectToScene(barricade, entrance.gameObject.scene);

        Vector3 center = doorBounds.center;
        // The barricade sits 0.07 beyond the front face of the bounds, measured along the facing,
        // so the planks stay in front of the door; rotation * center turns that rotated-frame
        // point back into world space.
        center.z = doorBounds.max.z + 0.07f;
        barricade.transform.SetPositionAndRotation(rotation * center, rotation);
        _barricades.Add(entrance, barricade);

        var tint = new MaterialPropertyBlock();
        float width = doorBounds.size.x;
        float height = doorBounds.size.y;

        void Board(float x, float y, Vector3 size, float angle, float shade)
            => AddBoard(
                barricade.transform,
                "Plank",
                new Vector3(x, y, 0f),
                size,
                angle,
                shade,
                tint);

        if (inside)
        {
            AddBoard(
                barricade.transform,
                "Backing panel",
                new Vector3(0f, 0f, -0.0625f),
                new Vector3(width + 0.1f, height + 0.04f, 0.04f),
                0f,
                0.52f,
                tint);
        }

        // The planks are shifted sideways in a repeating pattern of three so they look staggered.
        float plankPitch = height / 9f;
        // Take height 2.7 as an example: the pitch is 0.3, plank 0 is centred at -1.35 + 0.15 =
        // -1.2 and plank 8 at 1.2. Because 7 and 9 share no factor, i * 7 % 9 gives each plank its
        // own shade step, so planks 0, 1 and 2 get 0.72, 0.93 and 0.87.
        for (int i = 0; i < 9; i++)
        {
            Board(
                (i % 3 - 1) * 0.035f,
                -height / 2f + (i + 0.5f) * plankPitch,
                new Vector3(width + 0.13f, plankPitch * 0.98f, 0.085f),
                0f,
                0.72f + (i * 7 % 9 * 0.03f));
        }

        float braceLength = height * 0.92f;
        float uprightOffset = width * 0.37f;
        AddBoard(barricade.transform, "Upright", new Vector3(-uprightOffset, 0f, 0.085f),
            new Vector3(braceLength, 0.16f, 0.085f), 90f, 0.62f, tint);
        AddBoard(barricade.transform, "Upright", new Vector3(uprightOffset, 0f, 0.085f),
            new Vector3(braceLength, 0.16f, 0.085f), 90f, 0.68f, tint);

        // With width 2 and height 2.5, uprightOffset is 0.74 and braceLength is 2.3, so the diagonal
        // spans (1.48, 1.886), is about 2.4 long and is tilted about 52 degrees.
        Vector2 angledBrace = new(uprightOffset * 2f, braceLength * 0.82f);
        float angle = Mathf.Atan2(angledBrace.y, angledBrace.x) * Mathf.Rad2Deg;
        AddBoard(
            barricade.transform,
            "Diagonal brace",
            new Vector3(0f, 0f, 0.09f),
            new Vector3(angledBrace.magnitude, 0.16f, 0.085f),
            angle,
            0.78f,
            tint);
    }

    /// <summary>
    /// Looks only at direct children of the door, matching "DoorFrame" anywhere in the name
    /// regardless of case.
    /// </summary>
    private static MeshRenderer? FindDoorFrame(GameObject? visualDoor)
    {
        if (visualDoor == null)
            return null;

        foreach (Transform child in visualDoor.transform)
            if (child.name.Contains("DoorFrame", StringComparison.OrdinalIgnoreCase) &&
                child.TryGetComponent(out MeshRenderer renderer))
                return renderer;

        return null;
    }

    // Axis-aligned bounds of the box, measured in the frame of the given rotation.
    private static Bounds ProjectBounds(Transform source, Bounds bounds, Quaternion rotation)
    {
        Quaternion inverse = Quaternion.Inverse(rotation);
        Vector3 extents = bounds.extents;
        // Each half-axis of the box goes to world space, scale included, and then into the
        // rotation's frame. Summing the absolute components gives the half-size of the enclosing
        // box, and the factor 2 makes it a full size. For example, a 1 by 1 box turned 45 degrees
        // gets about 1.41 per side.
        Vector3 x = inverse * source.TransformVector(Vector3.right * extents.x);
        Vector3 y = inverse * source.TransformVector(Vector3.up * extents.y);
        Vector3 z = inverse * source.TransformVector(Vector3.forward * extents.z);
        var size = 2f * new Vector3(
            Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
            Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
            Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        return new Bounds(inverse * source.TransformPoint(bounds.center), size);
    }

    private void AddBoard(
        Transform parent,
        string name,
        Vector3 position,
        Vector3 size,
        float angle,
        float shade,
        MaterialPropertyBlock tint)
    {
        GameObject board = GameObject.CreatePrimitive(PrimitiveType.Cube);
        board.name = name;
        board.transform.SetParent(parent, false);
        board.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(0f, 0f, angle));
        board.transform.localScale = size;

        // Destroy only takes effect at the end of the frame, so the collider is disabled first to
        // keep it out of physics for the current frame as well.
        Collider boardCollider = board.GetComponent<Collider>();
        boardCollider.enabled = false;
        UnityEngine.Object.Destroy(boardCollider);

        Renderer renderer = board.GetComponent<Renderer>();
        // All boards share one material, and each board's shade is set through the property block
        // as its base colour.
        renderer.sharedMaterial = _woodMaterial;
        tint.SetColor("_BaseColor", new Color(shade, shade, shade));
        renderer.SetPropertyBlock(tint);
    }

    private bool PrepareWoodMaterial()
    {
        if (_woodMaterial != null)
            return true;

        // Without the HDRP/Lit shader no material is made, and AddBarricade then builds nothing.
        Shader? shader = Shader.Find("HDRP/Lit");
        if (shader == null)
            return false;

        const int width = 128;
        const int height = 64;
        _woodTexture = new Texture2D(width, height, TextureFormat.RGBA32, true)
        {
            name = "SchizoLC Weathered Wood"
        };

        var pixels = new Color[width * height];
        var dark = new Color(0.28f, 0.21f, 0.15f);
        var light = new Color(0.62f, 0.53f, 0.4f);
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            // Stretched noise forms the grain, which shifts a finer noise along y to draw fibres,
            // and a little extra noise adds weathering. Color.Lerp clamps the blend between the
            // dark and light browns.
            float grain = Mathf.PerlinNoise(x * 0.038f, y * 0.065f) * 1.6f;
            float fiber = Mathf.PerlinNoise(x * 0.024f, y * 0.49f + grain);
            float weathering = Mathf.PerlinNoise(x * 0.15f, y * 0.24f) * 0.2f;
            pixels[y * width + x] = Color.Lerp(dark, light, fiber * 0.8f + weathering);
        }

        _woodTexture.SetPixels(pixels);
        // Apply rebuilds the mipmaps and drops the CPU copy of the pixels, so the texture can no
        // longer be read or edited afterwards.
        _woodTexture.Apply(true, true);
        _woodMaterial = new Material(shader);
        _woodMaterial.SetTexture("_BaseColorMap", _woodTexture);
        _woodMaterial.SetFloat("_Smoothness", 0.16f);
        return true;
    }

    private void RemoveBarricades()
    {
        foreach (GameObject? barricade in _barricades.Values)
        {
            if (barricade == null)
                continue;
            // Deactivating the barricade hides it at once, because Destroy is deferred to the end
            // of the frame.
            barricade.SetActive(false);
            UnityEngine.Object.Destroy(barricade);
        }

        _barricades.Clear();
        if (_woodMaterial != null)
            UnityEngine.Object.Destroy(_woodMaterial);
        if (_woodTexture != null)
            UnityEngine.Object.Destroy(_woodTexture);
        _woodMaterial = null;
        _woodTexture = null;
    }

    public override void Register(EffectRegistry registry)
        => registry.Register(
            "Mainless",
            EffectTrigger.StartedLanding,
            EffectRegistry.EffectImpact.High,
            defaultChancePercent: 1f,
            TryPrepare,
            this);

    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(EntranceAwakePatch)).Patch();
        harmony.CreateClassProcessor(typeof(EntranceUsePatch)).Patch();
        harmony.CreateClassProcessor(typeof(EntranceOpeningPatch)).Patch();
    }

    /// <summary>
    /// Any entrance with the main entrance id counts, outside or inside, but only while some
    /// instance is active.
    /// </summary>
    internal static bool HidesEntrance(EntranceTeleport entrance)
        => _active != null && entrance.entranceId == MainEntranceId;

    [HarmonyPatch(typeof(EntranceTeleport), "Awake")]
    private static class EntranceAwakePatch
    {
        private static void Postfix(EntranceTeleport __instance)
        {
            MainlessEffect? effect = _active;
            // An entrance that wakes while the effect runs is hidden on the next LateUpdate, not
            // inside Awake.
            if (effect != null && HidesEntrance(__instance))
                effect._refreshEntrances = true;
        }
    }

    [HarmonyPatch(typeof(EntranceTeleport), nameof(EntranceTeleport.TeleportPlayer))]
    private static class EntranceUsePatch
    {
        /// <summary>
        /// Returning false skips the game's teleport, so a hidden entrance cannot be used.
        /// </summary>
        private static bool Prefix(EntranceTeleport __instance)
            => !HidesEntrance(__instance);
    }

    [HarmonyPatch(typeof(EntranceTeleport), nameof(EntranceTeleport.StartOpeningEntrance))]
    private static class EntranceOpeningPatch
    {
        private static bool Prefix(EntranceTeleport __instance)
            => !HidesEntrance(__instance);
    }

    private static bool TryPrepare(EffectContext context, out EntranceTeleport[] entrances)
    {
        entrances = UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None);
        return Array.Exists(entrances, entrance => entrance.entranceId == MainEntranceId);
    }

    public void Activate(EntranceTeleport[] entrances)
    {
        _active = this;
        HideEntrances(entrances);
    }

    public override void LateUpdate()
    {
        if (_active != this)
            return;

        if (StartOfRound.Instance.shipIsLeaving)
        {
            Deactivate();
            return;
        }

        if (!_refreshEntrances)
            return;

        _refreshEntrances = false;
        // Entrances handled earlier are skipped by the per-item checks, since barricades, triggers
        // and hidden renderers are each recorded only once.
        HideEntrances(UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None));
    }

    private void HideEntrances(EntranceTeleport[] entrances)
    {
        foreach (EntranceTeleport entrance in entrances)
        {
            if (!HidesEntrance(entrance))
                continue;

            if (entrance.TryGetComponent(out InteractTrigger trigger) &&
                _triggers.TryAdd(trigger, (trigger.interactable, trigger.disabledHoverTip, trigger.disabledHoverIcon)))
            {
                trigger.interactable = false;
                trigger.disabledHoverTip = "";
                trigger.disabledHoverIcon = null;
            }

            HideRenderers(entrance.gameObject);

            GameObject? visualDoor = entrance.thisEntranceAnimator != null
                ? entrance.thisEntranceAnimator.gameObject
                : null;
            // An inside entrance without its own animator falls back to the object tagged
            // "InsideEntranceDoor".
            if (visualDoor == null && !entrance.isEntranceToBuilding)
                visualDoor = GameObject.FindGameObjectWithTag("InsideEntranceDoor");
            if (visualDoor != null)
                HideRenderers(visualDoor);

            AddBarricade(entrance, visualDoor);
        }

        var hud = HUDManager.Instance;
        foreach (ScanNodeProperties scanNode in UnityEngine.Object.FindObjectsByType<ScanNodeProperties>(FindObjectsSortMode.None))
        {
            if (!string.Equals(scanNode.headerText, "Main entrance", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (Collider collider in scanNode.GetComponents<Collider>())
                if (collider.enabled)
                {
                    collider.enabled = false;
                    _disabledScanColliders.Add(collider);
                }

            if (hud != null)
                HudScanner.RemoveNode(hud, scanNode);
        }
    }

    private void HideRenderers(GameObject root)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers that were already forced off are left out, so Deactivate does not turn on
            // ones that were hidden before.
            if (renderer.forceRenderingOff)
                continue;
            renderer.forceRenderingOff = true;
            _hiddenRenderers.Add(renderer);
        }
    }

    public void Deactivate()
    {
        if (_active == this)
            _active = null;
        _refreshEntrances = false;
        // Barricades go first. Then renderers, scan colliders and triggers get their recorded
        // values back, skipping any objects destroyed in the meantime.
        RemoveBarricades();

        foreach (Renderer? renderer in _hiddenRenderers)
            if (renderer != null)
                renderer.forceRenderingOff = false;

        foreach (Collider? collider in _disabledScanColliders)
            if (collider != null)
                collider.enabled = true;

        foreach ((InteractTrigger? trigger, (bool interactable, string tip, Sprite? icon)) in _triggers)
        {
            if (trigger == null)
                continue;
            trigger.interactable = interactable;
            trigger.disabledHoverTip = tip;
            trigger.disabledHoverIcon = icon;
        }

        _hiddenRenderers.Clear();
        _disabledScanColliders.Clear();
        _triggers.Clear();
    }
}
