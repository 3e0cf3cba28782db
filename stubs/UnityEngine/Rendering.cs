// Stand-in for the Unity engine's rendering (Camera with perspective projection, renderers,
// meshes, materials, textures, lights, particles, the render pipeline's events): plain data and
// bodies that let the mod run here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public float aspect { get; set; } = 16f / 9;
        public int cullingMask { get; set; } = -1;

        // x and y run 0 to 1 across the view, z is the distance along the view axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            return new(p.x / (p.z * tan * aspect) / 2 + 0.5f, p.y / (p.z * tan) / 2 + 0.5f, p.z);
        }
    }

    public class Renderer : Component
    {
        Bounds? _localBounds;
        Material[] _sharedMaterials = new Material[0];
        internal Dictionary<string, object> properties = new();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isPartOfStaticBatch { get; set; }
        // The engine hands out and keeps copies of the array, as with SkinnedMeshRenderer.bones.
        public Material[] sharedMaterials { get => (Material[])_sharedMaterials.Clone(); set => _sharedMaterials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => _sharedMaterials.FirstOrDefault(); set => _sharedMaterials = new[] { value }; }
        public Bounds localBounds
        {
            get => _localBounds ?? ((this as SkinnedMeshRenderer)?.sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh)?.bounds ?? default;
            set => _localBounds = value;
        }
        public Bounds bounds => Physics.WorldBounds(transform, localBounds);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => this.properties = new(properties.values);
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        Transform[] _bones = new Transform[0];
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        List<Vector3> _vertices = new(), _normals = new();
        List<Vector4> _tangents = new();
        List<Color> _colors = new();
        readonly List<Vector4>[] _uvs = Enumerable.Range(0, 8).Select(_ => new List<Vector4>()).ToArray();
        readonly List<(int[] indices, MeshTopology topology)> _subMeshes = new();

        /// <summary>
        /// This cube carries only its bounds, with no vertices or submeshes, unlike Unity's
        /// built-in cube mesh.
        /// </summary>
        internal static Mesh Cube => new() { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
        /// <summary>
        /// Always true here; a Unity mesh imported without read/write access reports false and its
        /// data cannot be read from script.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Count;
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add((new int[0], MeshTopology.Triangles));
            }
        }

        static void Copy<T>(List<T> from, List<T> to)
        {
            to.Clear();
            to.AddRange(from);
        }
        public void GetVertices(List<Vector3> vertices) => Copy(_vertices, vertices);
        public void GetNormals(List<Vector3> normals) => Copy(_normals, normals);
        public void GetTangents(List<Vector4> tangents) => Copy(_tangents, tangents);
        public void GetColors(List<Color> colors) => Copy(_colors, colors);
        public void GetUVs(int channel, List<Vector4> uvs) => Copy(_uvs[channel], uvs);
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToList();
        public void SetTangents(List<Vector4> inTangents) => _tangents = inTangents.ToList();
        public void SetColors(List<Color> inColors) => _colors = inColors.ToList();
        public void SetUVs(int channel, List<Vector4> uvs) => Copy(uvs, _uvs[channel]);
        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices, 0, inVertices.Count);
        public void SetVertices(List<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            _vertices = inVertices.GetRange(start, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        public int[] GetIndices(int submesh) => (int[])_subMeshes[submesh].indices.Clone();
        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].topology;
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            _subMeshes[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.FirstOrDefault(), Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Material : Object
    {
        internal Dictionary<string, object> properties = new();
        public Shader shader { get; set; }
        public Material(Shader shader) => this.shader = shader;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here; Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Size, format and mip setting are dropped, and SetPixels and Apply do nothing; a Unity
        /// Texture2D stores the pixels and uploads them to the GPU on Apply.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object { }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new();
        public void SetColor(string name, Color value) => values[name] = value;
    }

    public sealed class Light : Behaviour { }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only the flag changes and withChildren is ignored; Unity emits particles and also plays
        /// child systems when withChildren is true.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }

    public struct ScriptableRenderContext { }

    // Raised once a frame by StandIn.Engine.Step for the enabled cameras.
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering, endContextRendering;

        internal static void Render(List<Camera> cameras)
        {
            if (cameras.Count == 0) return;
            beginContextRendering?.Invoke(default, cameras);
            endContextRendering?.Invoke(default, cameras);
        }

        internal static void Reset() => beginContextRendering = endContextRendering = null;
    }
}
