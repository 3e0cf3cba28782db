// Stand-in for the Unity engine's animation (Animator parameters and current state, controllers,
// clips): parameters are stored and read back, with plain bodies that let the mod run here.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
    }

    public class Animator : Behaviour
    {
        Dictionary<int, float> _parameters = new();
        AnimatorStateInfo _state;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized => isActiveAndEnabled;

        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public float GetFloat(int id) => _parameters.TryGetValue(id, out var value) ? value : 0;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetFloat(int id, float value) => _parameters[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public bool GetBool(int id) => GetFloat(id) != 0;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => SetFloat(id, value ? 1 : 0);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetInteger(int id, int value) => SetFloat(id, value);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        /// <summary>
        /// The trigger stays set until ResetTrigger, while in Unity a trigger clears itself once a
        /// transition consumes it.
        /// </summary>
        public void SetTrigger(int id) => SetBool(id, true);
        public void ResetTrigger(int id) => SetBool(id, false);

        // The named state becomes current at once; there are no transitions.
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Play(StringToHash(stateName.Contains(".") ? stateName : "Base Layer." + stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            _state = new AnimatorStateInfo { fullPathHash = stateNameHash };
        public bool IsInTransition(int layerIndex) => false;
        /// <summary>
        /// One state serves every layer, whatever layerIndex is, while Unity keeps a current state
        /// per layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _state;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public sealed class Avatar : Object { }
}
