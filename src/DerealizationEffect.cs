/*
 * Breaks nearby scenery into drifting triangles, widens the player's view, fades in a looping
 * alert and slows movement and look input, all on one progress value that runs from 0 to 1 over
 * real time. Activate builds distorted copies of nearby meshes and hooks the render pipeline.
 * LateUpdate advances the triangles and the volume each frame, and it ends the run once progress
 * completes or the player or round stops qualifying. The static _active instance is the only state
 * the always-installed Harmony patches read, so they pass values through unchanged whenever it is
 * null, belongs to another player or has finished.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SchizoLC;

internal sealed class DerealizationEffect : EffectModule, IEffect<EffectContext>
{
    /// <summary>
    /// Duration is measured in real seconds because Progress reads realtimeSinceStartup.
    /// AddedFieldOfView is the number of degrees added when progress reaches 1.
    /// </summary>
    private const float Duration = 4f, AddedFieldOfView = 10f;
    /// <summary>
    /// This radius is used twice, always compared squared: once against each renderer's bounds to
    /// pick meshes, and once against each triangle's centre to pick triangles.
    /// </summary>
    private const float MeshRange = 30f;
    /// <summary>
    /// The budget is shared across meshes, nearest first, and each mesh is capped at
    /// TrianglesPerMesh. For example, five full meshes use 17500, which leaves a cap of 2500 for
    /// the sixth.
    /// </summary>
    private const int TriangleBudget = 20000;
    private const int TrianglesPerMesh = 3500;
    /// <summary>
    /// The field is static so that the static patch helpers can find the running instance. A
    /// non-null value also stops TryPrepare from starting a second run unless the run is forced.
    /// </summary>
    private static DerealizationEffect? _active;

    internal static bool IsActive => _active != null;
    private PlayerControllerB? _player;
    private StartOfRound? _round;
    private AudioSource? _warning;
    private Camera? _renderCamera;
    private float _originalFieldOfView;
    private double _startedAt;
    /// <summary>
    /// Elapsed real time divided by Duration, clamped. For example, 1 s after start gives 0.25, and
    /// anything past 4 s gives 1.
    /// </summary>
    private float Progress => Mathf.Clamp01((float)(Time.realtimeSinceStartupAsDouble - _startedAt) / Duration);

    public override void Register(EffectRegistry registry) =>
        registry.Register("Derealization", EffectTrigger.MoonHalfMinuteElapsed,
            EffectRegistry.EffectImpact.Medium, 1f, TryPrepare, this);

    /// <summary>
    /// The patches stay installed for the whole session and only change values while a run is
    /// active.
    /// </summary>
    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(MovementPatch)).Patch();
        harmony.CreateClassProcessor(typeof(LookPatch)).Patch();
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    private static class MovementPatch
    {
        /// <summary>
        /// Reads the private field directly so the helper can return the real value when the effect
        /// is not acting on this player.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, int> MovementHindrance =
            AccessTools.FieldRefAccess<PlayerControllerB, int>("movementHinderedPrev");

        /// <summary>
        /// Each replaced ldfld took the player reference from the stack. The static replacement
        /// takes that same reference as its only argument and returns the field's type, so the
        /// stack stays balanced. Only the first load of movementHinderedPrev is swapped, while
        /// every load of movementSpeed is swapped.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var hindered = AccessTools.Field(typeof(PlayerControllerB), "movementHinderedPrev");
            var speed = AccessTools.Field(typeof(PlayerControllerB), "movementSpeed");
            var sprintCheck = AccessTools.Method(typeof(MovementPatch), nameof(GetSprintHindrance));
            var walkSpeed = AccessTools.Method(typeof(MovementPatch), nameof(GetMovementSpeed));
            var patchedSprint = false;
            foreach (var instruction in instructions)
            {
                if (!patchedSprint && instruction.LoadsField(hindered))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = sprintCheck;
                    patchedSprint = true;
                }
                else if (instruction.LoadsField(speed))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = walkSpeed;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// While the run is in progress for this player, the first read in Update sees 1 in place
        /// of the stored value.
        /// </summary>
        private static int GetSprintHindrance(PlayerControllerB player)
        {
            var active = _active;
            return active == null || active._player != player || active.Progress >= 1 ?
                MovementHindrance(player) : 1;
        }

        /// <summary>
        /// Speed scales from 1x down to 0.25x as progress rises, so progress 0.5 gives 0.625x. At
        /// progress 1 the real value returns, even before LateUpdate has deactivated the run.
        /// </summary>
        private static float GetMovementSpeed(PlayerControllerB player)
        {
            var active = _active;
            return active == null || active._player != player || active.Progress >= 1 ?
                player.movementSpeed : player.movementSpeed * Mathf.Lerp(1, .25f, active.Progress);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
    private static class LookPatch
    {
        /// <summary>
        /// After each InputAction.ReadValue returning Vector2, the code loads this, which is the
        /// player, and calls ScaleLookInput. That call consumes the vector and the player and
        /// pushes a scaled vector back in its place.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var scaleLook = AccessTools.Method(typeof(LookPatch), nameof(ScaleLookInput));
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode == OpCodes.Callvirt &&
                    instruction.operand is MethodInfo method &&
                    method.Name == "ReadValue" &&
                    method.ReturnType == typeof(Vector2) &&
                    method.DeclaringType?.FullName == "UnityEngine.InputSystem.InputAction")
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, scaleLook);
                }
            }
        }

        /// <summary>
        /// Look input uses the same curve as speed. For example, progress 0.8 gives 1 - 0.75 * 0.8
        /// = 0.4x.
        /// </summary>
        private static Vector2 ScaleLookInput(Vector2 input, PlayerControllerB player)
        {
            var active = _active;
            if (active == null || active._player != player)
                return input;
            var progress = active.Progress;
            return progress >= 1 ? input : input * Mathf.Lerp(1, .25f, progress);
        }
    }

    /// <summary>
    /// Playback is always the incoming context. The round, the alert clip, CanPlay and the three
    /// other effects are checked even for forced runs. Only the already-active check and the
    /// company-building check are skipped when the run is forced.
    /// </summary>
    private static bool TryPrepare(EffectContext context, out EffectContext playback)
    {
        playback = context;
        var round = StartOfRound.Instance;
        if (round == null || !CanPlay(context.Player, round) || round.HUDSystemAlertSFX == null ||
            HeightEffect.IsActive || AlmostHereEffect.IsActive || DrowningEffect.IsActive)
            return false;
        return context.IsForced || (!IsActive && round.currentLevel?.sceneName != "CompanyBuilding");
    }

    /// <summary>
    /// The gameplay camera must also be the round's active camera, so a player who is not viewing
    /// through their own camera fails. LateUpdate and the render callback repeat this check.
    /// </summary>
    private static bool CanPlay(PlayerControllerB player, StartOfRound round)
    {
        var camera = player.gameplayCamera;
        return round.shipHasLanded && !round.shipIsLeaving && player.isPlayerControlled &&
               !player.isPlayerDead && camera != null && camera.isActiveAndEnabled && camera == round.activeCamera;
    }

    /// <summary>
    /// Calling Deactivate first tears down an earlier run of this instance. Meshes are prepared
    /// before the clock starts, so the time spent scanning does not eat into the four seconds.
    /// </summary>
    public void Activate(EffectContext context)
    {
        Deactivate();
        _player = context.Player;
        _round = StartOfRound.Instance!;
        PrepareWorldMeshes(_player);
        _startedAt = Time.realtimeSinceStartupAsDouble;
        _active = this;
        // The alert starts silent and looping, and LateUpdate raises its volume to match progress.
        // It uses the UI mixer group only when the HUD's UI source exists.
        var soundObject = new GameObject("SchizoLC Derealization");
        _warning = soundObject.AddComponent<AudioSource>();
        _warning.playOnAwake = false;
        _warning.loop = true;
        _warning.volume = 0;
        _warning.clip = _round.HUDSystemAlertSFX;
        var uiAudio = HUDManager.Instance != null ? HUDManager.Instance.UIAudio : null;
        if (uiAudio != null)
            _warning.outputAudioMixerGroup = uiAudio.outputAudioMixerGroup;
        _warning.Play();
        // The widened field of view is applied only while a frame renders and is reset when
        // rendering ends, so code running between frames sees the unchanged value.
        RenderPipelineManager.beginContextRendering += ApplyFieldOfView;
        RenderPipelineManager.endContextRendering += RestoreFieldOfViewAfterRender;
    }

    public override void LateUpdate()
    {
        if (_active != this)
            return;
        var progress = Progress;
        // The run ends when progress finishes, the round instance changes, the player is no longer
        // the local controller, or CanPlay fails (for example on death, the ship leaving or a
        // camera switch).
        if (progress >= 1 || _player == null || _round == null ||
            _round != StartOfRound.Instance || _player != GameNetworkManager.Instance?.localPlayerController ||
            !CanPlay(_player, _round))
        {
            Deactivate();
            return;
        }

        // The volume rises linearly, reaching 0.5 at two seconds.
        if (_warning != null)
            _warning.volume = progress;
        MoveWorldTriangles(progress);
    }

    private void ApplyFieldOfView(ScriptableRenderContext context, List<Camera> cameras)
    {
        // A non-null _renderCamera means the widened value is already applied, so the saved
        // original is never overwritten with a widened one.
        if (_player == null || _round == null || _renderCamera != null || !CanPlay(_player, _round))
            return;
        var camera = _player.gameplayCamera;
        var progress = Progress;
        if (!cameras.Contains(camera) || progress >= 1)
            return;

        _renderCamera = camera;
        _originalFieldOfView = camera.fieldOfView;
        // For example, a 66° camera at progress 0.5 renders at 71°. The cap at 179 keeps the value
        // below 180.
        camera.fieldOfView = Mathf.Min(_originalFieldOfView + AddedFieldOfView * progress, 179);
    }

    private void RestoreFieldOfViewAfterRender(ScriptableRenderContext context, List<Camera> cameras) => RestoreFieldOfView();

    /// <summary>
    /// Does nothing when no camera was widened. Clearing _renderCamera lets the next frame apply
    /// again.
    /// </summary>
    private void RestoreFieldOfView()
    {
        if (_renderCamera != null)
            _renderCamera.fieldOfView = _originalFieldOfView;
        _renderCamera = null;
    }

    /// <summary>
    /// The _active check makes repeat calls do nothing. The callbacks are removed before the view
    /// is restored, so no later render widens it again.
    /// </summary>
    public void Deactivate()
    {
        if (_active != this)
            return;
        _active = null;
        RenderPipelineManager.beginContextRendering -= ApplyFieldOfView;
        RenderPipelineManager.endContextRendering -= RestoreFieldOfViewAfterRender;
        RestoreFieldOfView();
        RestoreWorldMeshes();
        if (_warning != null)
        {
            _warning.Stop();
            Object.Destroy(_warning.gameObject);
        }

        _warning = null;
        _player = null;
        _round = null;
    }

    public override void Dispose() => Deactivate();

    /// <summary>
    /// Meshes must be CPU-readable because their vertices and indices are copied. Static-batched
    /// renderers, renderers with additional vertex streams, disabled renderers and layers the
    /// player camera culls are skipped. Anything under a player or camera is excluded.
    /// </summary>
    private void PrepareWorldMeshes(PlayerControllerB player)
    {
        var camera = player.gameplayCamera;
        var origin = player.transform.position;
        var candidates = new List<(MeshFilter filter, float distance)>();
        foreach (var filter in Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None))
        {
            var mesh = filter.sharedMesh;
            if (mesh == null || !mesh.isReadable || !filter.TryGetComponent<MeshRenderer>(out var renderer) ||
                !renderer.enabled || renderer.forceRenderingOff || renderer.isPartOfStaticBatch ||
                renderer.additionalVertexStreams != null || (camera.cullingMask & (1 << filter.gameObject.layer)) == 0)
                continue;
            var bounds = renderer.bounds;
            var distance = bounds.SqrDistance(origin);
            if (distance > MeshRange * MeshRange ||
                filter.GetComponentInParent<PlayerControllerB>() != null ||
                filter.GetComponentInParent<Camera>() != null)
                continue;
            candidates.Add((filter, distance));
        }

        // Sorting nearest first gives the triangle budget to the closest scenery.
        candidates.Sort((left, right) => left.distance.CompareTo(right.distance));
        // The generator is unseeded, so each run scatters the triangles differently.
        var random = new System.Random();
        var remainingTriangles = TriangleBudget;
        foreach (var candidate in candidates)
        {
            if (remainingTriangles <= 0)
                break;
            // The cap is the smaller of the remaining budget and the per-mesh limit, so 2000
            // remaining gives 2000.
            var worldMesh = WorldMesh.Create(candidate.filter, origin, random, Mathf.Min(remainingTriangles, TrianglesPerMesh));
            // Create returns null when no triangle centre lies within range, and those meshes cost
            // no budget.
            if (worldMesh == null)
                continue;
            _worldMeshes.Add(worldMesh);
            remainingTriangles -= worldMesh.TriangleCount;
        }
    }

    private void MoveWorldTriangles(float progress)
    {
        foreach (var meshData in _worldMeshes)
            meshData.MoveTriangles(progress);
    }

    private void RestoreWorldMeshes()
    {
        foreach (var meshData in _worldMeshes)
            meshData.Restore();
        _worldMeshes.Clear();
    }

    private readonly List<WorldMesh> _worldMeshes = new();

    /// <summary>
    /// Pairs a MeshFilter with its original shared mesh and a distorted copy that stays swapped in
    /// until Restore.
    /// </summary>
    private sealed class WorldMesh
    {
        internal int TriangleCount => _triangleMotions.Count;

        /// <summary>
        /// Each in-range triangle gets three new vertices copied from its corners, and its indices
        /// are rewritten to point at them, so the triangle can move apart from its neighbours. The
        /// positions list becomes the copy's vertex buffer. Submeshes that are not triangles keep
        /// their indices as they are.
        /// </summary>
        internal static WorldMesh? Create(MeshFilter filter, Vector3 origin, System.Random random, int triangleLimit)
        {
            var original = filter.sharedMesh;
            var positions = new List<Vector3>();
            original.GetVertices(positions);
            var source = filter.transform;
            var toWorld = source.localToWorldMatrix;
            var toLocal = source.worldToLocalMatrix;
            var splitVertices = new List<int>();
            var triangleMotions =
                new List<(Vector3 direction, float power, Vector3 side, float speed, float phase)>();
            var submeshIndices = new int[original.subMeshCount][];
            for (var submesh = 0; submesh < original.subMeshCount; submesh++)
            {
                var indices = original.GetIndices(submesh);
                submeshIndices[submesh] = indices;
                if (original.GetTopology(submesh) != MeshTopology.Triangles)
                    continue;
                // The limit counts triangles across all submeshes because triangleMotions is
                // shared.
                for (var index = 0; index < indices.Length && triangleMotions.Count < triangleLimit; index += 3)
                {
                    var worldCenter = (toWorld.MultiplyPoint3x4(positions[indices[index]]) +
                                       toWorld.MultiplyPoint3x4(positions[indices[index + 1]]) +
                                       toWorld.MultiplyPoint3x4(positions[indices[index + 2]])) / 3;
                    if ((worldCenter - origin).sqrMagnitude > MeshRange * MeshRange)
                        continue;
                    for (var corner = index; corner < index + 3; corner++)
                    {
                        var originalVertex = indices[corner];
                        indices[corner] = positions.Count;
                        positions.Add(positions[originalVertex]);
                        splitVertices.Add(originalVertex);
                    }

                    // A uniform altitude on [-1, 1] used as y, with a horizontal radius of sqrt(1
                    // - y²), picks a uniform direction on the sphere. For example, y = 0.6 gives a
                    // radius of 0.8.
                    var azimuth = (float)random.NextDouble() * Mathf.PI * 2;
                    var altitude = (float)random.NextDouble() * 2 - 1;
                    var horizontal = Mathf.Sqrt(1 - altitude * altitude);
                    var worldDirection = new Vector3(Mathf.Cos(azimuth) * horizontal,
                        altitude, Mathf.Sin(azimuth) * horizontal);
                    // The drift distance is 10% of the longest edge, clamped to 0.02–0.22, then
                    // scaled by a random factor of 0.55–1. An edge of 1.5 gives 0.15, and an edge
                    // of 5 hits the 0.22 cap.
                    var worldSize = Mathf.Clamp(
                        Mathf.Max((toWorld.MultiplyPoint3x4(positions[indices[index]]) -
                                   toWorld.MultiplyPoint3x4(positions[indices[index + 1]])).magnitude,
                            Mathf.Max((toWorld.MultiplyPoint3x4(positions[indices[index + 1]]) -
                                       toWorld.MultiplyPoint3x4(positions[indices[index + 2]])).magnitude,
                                (toWorld.MultiplyPoint3x4(positions[indices[index + 2]]) -
                                 toWorld.MultiplyPoint3x4(positions[indices[index]])).magnitude)) * .1f,
                        .02f, .22f) * Mathf.Lerp(.55f, 1f, (float)random.NextDouble());
                    // A higher power keeps a triangle near its place longer and moves it late.
                    var power = Mathf.Lerp(1f, 2.5f, (float)random.NextDouble());
                    // The sway is horizontal, perpendicular to the drift's azimuth, at 16% of the
                    // drift size. Vectors are turned into local space with MultiplyVector, so
                    // translation is ignored.
                    var worldSide = new Vector3(-Mathf.Sin(azimuth), 0, Mathf.Cos(azimuth));
                    var sideAmplitude = toLocal.MultiplyVector(worldSide * (worldSize * .16f));
                    var speed = Mathf.Lerp(6f, 12f, (float)random.NextDouble());
                    var phase = (float)random.NextDouble() * Mathf.PI * 2;
                    triangleMotions.Add((toLocal.MultiplyVector(worldDirection * worldSize), power,
                        sideAmplitude, speed, phase));
                }
            }

            if (triangleMotions.Count == 0)
                return null;
            var mesh = new Mesh { name = "SchizoLC Derealization " + original.name };
            // Splitting can push the vertex count past 65535, which needs 32-bit indices.
            mesh.indexFormat = positions.Count > ushort.MaxValue ? IndexFormat.UInt32 : original.indexFormat;
            mesh.MarkDynamic();
            mesh.SetVertices(positions);
            var normals = new List<Vector3>();
            var tangents = new List<Vector4>();
            var colors = new List<Color>();
            original.GetNormals(normals);
            original.GetTangents(tangents);
            original.GetColors(colors);
            // Each attribute is extended in the same order as splitVertices, so every new vertex
            // gets its source vertex's normal, tangent, colour and UVs. The tangents list is
            // reused as the Vector4 buffer for the UV channels.
            if (AppendSplitVertices(normals, splitVertices))
                mesh.SetNormals(normals);
            if (AppendSplitVertices(tangents, splitVertices))
                mesh.SetTangents(tangents);
            if (AppendSplitVertices(colors, splitVertices))
                mesh.SetColors(colors);
            for (var channel = 0; channel < 8; channel++)
            {
                tangents.Clear();
                original.GetUVs(channel, tangents);
                if (AppendSplitVertices(tangents, splitVertices))
                    mesh.SetUVs(channel, tangents);
            }

            mesh.subMeshCount = original.subMeshCount;
            for (var submesh = 0; submesh < original.subMeshCount; submesh++)
            {
                // Bounds are not computed here because they are set explicitly below.
                mesh.SetIndices(submeshIndices[submesh], original.GetTopology(submesh), submesh, false);
            }

            // The direction vector is the largest drift, since progress raised to a power never
            // exceeds 1, and the sway never exceeds its amplitude. Expand grows the size, so twice
            // the reach widens each face by the full reach. This lets MoveTriangles skip
            // recalculating bounds.
            var bounds = original.bounds;
            var maxDisplacement = Vector3.zero;
            foreach (var motion in triangleMotions)
            {
                var direction = motion.direction;
                var side = motion.side;
                var reach = new Vector3(Mathf.Abs(direction.x) + Mathf.Abs(side.x),
                    Mathf.Abs(direction.y) + Mathf.Abs(side.y), Mathf.Abs(direction.z) + Mathf.Abs(side.z));
                maxDisplacement = Vector3.Max(maxDisplacement, reach);
            }

            bounds.Expand(2 * maxDisplacement);
            mesh.bounds = bounds;
            return new WorldMesh(filter, original, mesh, positions, triangleMotions);
        }

        /// <summary>
        /// Returns false when the original has no data for the channel, so that channel is left
        /// unset on the copy.
        /// </summary>
        private static bool AppendSplitVertices<T>(List<T> attribute, List<int> splitVertices)
        {
            if (attribute.Count == 0)
                return false;
            foreach (var vertex in splitVertices)
                attribute.Add(attribute[vertex]);
            return true;
        }

        internal void MoveTriangles(float progress)
        {
            // Stops moving the mesh if the filter is destroyed or its mesh was replaced by
            // something else.
            if (_filter == null || _filter.sharedMesh != _distorted)
                return;
            // Split vertices sit after the original vertices, three per motion and in the same
            // order as the motions.
            var firstSplitVertex = _positions.Count - _splitPositions.Length;
            var vertex = 0;
            // The angle sweeps four turns over the run, so the sway makes 24–48 swings depending
            // on speed. Its weight reaches 1 by progress 0.125.
            var angle = progress * Mathf.PI * 8f;
            var sideWeight = Mathf.Clamp01(progress * 8f);
            foreach (var motion in _triangleMotions)
            {
                var direction = motion.direction;
                var power = motion.power;
                var sideAmplitude = motion.side;
                var speed = motion.speed;
                var phase = motion.phase;
                var sway = Mathf.Sin(angle * speed + phase);
                // For example, progress 0.5 with power 2 moves a triangle a quarter of its drift
                // vector.
                var offset = direction * Mathf.Pow(progress, power) + sideAmplitude * (sway * sideWeight);
                for (var corner = 0; corner < 3; corner++)
                {
                    _positions[firstSplitVertex + vertex] = _splitPositions[vertex] + offset;
                    vertex++;
                }
            }

            _distorted.SetVertices(_positions, 0, _positions.Count, MeshUpdateFlags.DontRecalculateBounds);
        }

        /// <summary>
        /// The original mesh is put back only if the copy is still assigned, but the copy is always
        /// destroyed.
        /// </summary>
        internal void Restore()
        {
            if (_filter != null && _filter.sharedMesh == _distorted)
                _filter.sharedMesh = _original;
            Object.Destroy(_distorted);
        }

        private readonly MeshFilter _filter;
        private readonly Mesh _original;
        private readonly Mesh _distorted;
        private readonly List<Vector3> _positions;
        private readonly Vector3[] _splitPositions;
        private readonly List<(Vector3 direction, float power, Vector3 side, float speed, float phase)>
            _triangleMotions;

        private WorldMesh(
            MeshFilter filter,
            Mesh original,
            Mesh distorted,
            List<Vector3> positions,
            List<(Vector3 direction, float power, Vector3 side, float speed, float phase)> triangleMotions)
        {
            _filter = filter;
            _original = original;
            _distorted = distorted;
            _positions = positions;
            _triangleMotions = triangleMotions;
            _splitPositions = new Vector3[triangleMotions.Count * 3];
            // Snapshots the split vertices' starting positions, which begin at the original vertex
            // count. Offsets are added to this snapshot every frame, so movement never
            // accumulates.
            positions.CopyTo(original.vertexCount, _splitPositions, 0, _splitPositions.Length);
            _filter.sharedMesh = _distorted;
        }
    }
}
