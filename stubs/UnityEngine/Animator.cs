// Stand-in for Unity's Animator and its value types. No animation runs here: an Animator has no
// controller (runtimeAnimatorController is null), no states and no humanoid bones, and the
// parameters it is given are stored and read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate
    }

    public enum AnimatorUpdateMode
    {
        Normal
    }

    public enum HumanBodyBones
    {
        LeftUpperLeg,
        RightUpperLeg,
        LeftLowerLeg,
        RightLowerLeg,
        LeftFoot,
        RightFoot,
        Chest,
        UpperChest,
        Head,
        LeftUpperArm,
        RightUpperArm,
        LeftLowerArm,
        RightLowerArm,
        LeftHand,
        RightHand
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
    }

    public struct AnimatorStateInfo
    {
        // With no states there is never a current state to match.
        public bool IsName(string name) => false;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        readonly HashSet<string> _triggers = new HashSet<string>();

        // Stable across runs, unlike string.GetHashCode.
        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? string.Empty) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController => null;
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];
        public bool isHuman => false;
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public bool HasState(int layerIndex, int stateID) => false;

        public bool IsInTransition(int layerIndex) => false;

        /// <summary>
        /// A stored value is read back, and an unset name gives 0; Unity reads only the parameters
        /// its controller defines.
        /// </summary>
        public float GetFloat(string name) => name != null && _floats.TryGetValue(name, out var value) ? value : 0f;

        public void SetFloat(string name, float value)
        {
            if (name != null) _floats[name] = value;
        }

        // Damping is not modelled: the value is taken at once.
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);

        public void SetBool(string name, bool value)
        {
            if (name != null) _bools[name] = value;
        }

        public void SetTrigger(string name)
        {
            if (name != null) _triggers.Add(name);
        }

        public void ResetTrigger(string name)
        {
            if (name != null) _triggers.Remove(name);
        }

        /// <summary>
        /// Layer weights, Play, the cross-fades, Rebind and a manual Update do nothing here; in
        /// Unity they drive the controller's states, and this stub has none.
        /// </summary>
        public void SetLayerWeight(int layerIndex, float weight)
        {
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration)
        {
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration)
        {
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer)
        {
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration)
        {
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
        }

        public void Rebind()
        {
        }

        public void Update(float deltaTime)
        {
        }
    }
}
