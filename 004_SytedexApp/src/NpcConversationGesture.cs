/*
 * Layers procedural motion onto a humanoid Animator's pose each frame. Initialize resolves the
 * bones once, and the public setters only store targets and timestamps. Update eases the fold
 * weight and schedules random hand gestures, and LateUpdate turns that state into rotations
 * applied to the already animated bones. A nod needs only the head bone, while gestures and
 * folding also need the chest and both complete arm chains, which IsAvailable reports.
 */
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// Adds a relaxed "arms folded" conversation pose, a short affirmative
    /// head nod and brief one-hand gestures through LateUpdate, after every
    /// animation layer has been sampled. The folded pose is blended by weight.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NpcConversationGesture : MonoBehaviour
    {
        /// <summary>
        /// Weight change per second; at 6, a full fold from 0 to 1 takes about 0.17 s.
        /// </summary>
        [SerializeField, Range(1f, 12f)] private float blendSpeed = 6f;

        private Animator _animator;
        private Transform _chest;
        private Transform _head;
        private Transform _leftUpperArm;
        private Transform _leftLowerArm;
        private Transform _leftHand;
        private Transform _rightUpperArm;
        private Transform _rightLowerArm;
        private Transform _rightHand;
        /// <summary>
        /// _weight is the current fold blend in [0,1], and _targetWeight is only ever 0 or 1.
        /// </summary>
        private float _weight;
        private float _targetWeight;
        private bool _conversationalHands;
        /// <summary>
        /// A value of -1 keeps every Time.time &lt; end test false until a nod or gesture is
        /// started.
        /// </summary>
        private float _nodStartedAt = -1f;
        private float _nodEndsAt = -1f;
        private float _nextHandGestureAt;
        private float _handGestureStartedAt = -1f;
        private float _handGestureEndsAt = -1f;
        /// <summary>
        /// -1 selects the left arm and 1 the right.
        /// </summary>
        private int _handGestureSide = 1;

        public bool IsAvailable { get; private set; }
        public bool IsArmsFolded => _targetWeight > 0.5f;
        public bool IsNodding => _head != null && Time.time < _nodEndsAt;
        public bool AreConversationalHandsActive => _conversationalHands;
        public bool IsHandGesturePlaying => IsAvailable && Time.time < _handGestureEndsAt;

        public void Initialize(Animator animator)
        {
            _animator = animator;

            // Returns before resolving any bones, so the folded pose and hand gestures stay off.
            if (_animator == null || !_animator.isHuman)
            {
                IsAvailable = false;
                return;
            }

            // Falls back to Chest when the rig maps no UpperChest.
            _chest = _animator.GetBoneTransform(HumanBodyBones.UpperChest)
                     ?? _animator.GetBoneTransform(HumanBodyBones.Chest);
            _head = _animator.GetBoneTransform(HumanBodyBones.Head);
            _leftUpperArm = _animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            _leftLowerArm = _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            _leftHand = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _rightUpperArm = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            _rightLowerArm = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            _rightHand = _animator.GetBoneTransform(HumanBodyBones.RightHand);

            // The head is not required here, so a rig can nod without supporting folded arms or
            // gestures.
            IsAvailable = _chest != null
                          && _leftUpperArm != null && _leftLowerArm != null && _leftHand != null
                          && _rightUpperArm != null && _rightLowerArm != null && _rightHand != null;
        }

        public void SetArmsFolded(bool folded)
        {
            // A fold request on an unavailable rig is stored as 0.
            _targetWeight = folded && IsAvailable ? 1f : 0f;
        }

        public void TriggerNod(float duration = 0.82f)
        {
            if (_head == null) return;
            _nodStartedAt = Time.time;
            // A short duration is raised to at least 0.35 s, and calling again restarts the nod.
            _nodEndsAt = _nodStartedAt + Mathf.Max(0.35f, duration);
        }

        /// <summary>
        /// Turns short, one-hand gestures at random intervals on or off.
        /// </summary>
        public void SetConversationalHands(bool active)
        {
            _conversationalHands = active && IsAvailable;

            if (_conversationalHands)
            {
                // The first gesture starts 0.15 to 0.55 s after enabling; disabling clears the end
                // time, so a running gesture stops at once.
                _nextHandGestureAt = Time.time + Random.Range(0.15f, 0.55f);
            }
            else
            {
                _handGestureStartedAt = -1f;
                _handGestureEndsAt = -1f;
            }
        }

        private void Awake()
        {
            // Unity's null test, not ??, so a missing component falls back to the parent's.
            var animator = GetComponent<Animator>();
            Initialize(animator != null ? animator : GetComponentInParent<Animator>());
        }

        private void Update()
        {
            // Linear ramp: at 60 fps and speed 6, the weight moves 0.1 per frame.
            _weight = Mathf.MoveTowards(_weight, _targetWeight, blendSpeed * Time.deltaTime);

            // Each gesture lasts 0.48 to 0.72 s and the next one waits 1.4 to 2.8 s after it ends,
            // so starts are 1.88 to 3.52 s apart.
            if (_conversationalHands && Time.time >= _nextHandGestureAt)
            {
                _handGestureStartedAt = Time.time;
                _handGestureEndsAt = _handGestureStartedAt + Random.Range(0.48f, 0.72f);
                _handGestureSide = Random.value < 0.5f ? -1 : 1;
                _nextHandGestureAt = _handGestureEndsAt + Random.Range(1.4f, 2.8f);
            }
        }

        private void LateUpdate()
        {
            if (_head != null && Time.time < _nodEndsAt)
            {
                // The curve is 0 at progress 0, 0.5 and 1, about +7.07° at 0.25 and about -7.07°
                // at 0.75: one dip each way on the local X axis.
                float duration = Mathf.Max(0.01f, _nodEndsAt - _nodStartedAt);
                float progress = Mathf.Clamp01((Time.time - _nodStartedAt) / duration);
                float nod = Mathf.Sin(progress * Mathf.PI * 2f) * 10f * Mathf.Sin(progress * Mathf.PI);
                _head.localRotation *= Quaternion.Euler(nod, 0f, 0f);
            }

            if (IsAvailable && Time.time < _handGestureEndsAt)
            {
                float duration = Mathf.Max(0.01f, _handGestureEndsAt - _handGestureStartedAt);
                float progress = Mathf.Clamp01((Time.time - _handGestureStartedAt) / duration);
                // Peaks at mid-gesture, so a 0.6 s gesture reaches its full -7° forearm pitch at
                // 0.3 s.
                float bell = Mathf.Sin(progress * Mathf.PI);
                Transform arm = _handGestureSide < 0 ? _leftLowerArm : _rightLowerArm;
                Transform hand = _handGestureSide < 0 ? _leftHand : _rightHand;
                // Mirrors the Z and Y offsets so the left arm moves symmetrically to the right.
                float side = _handGestureSide < 0 ? -1f : 1f;
                arm.localRotation *= Quaternion.Euler(-7f * bell, 0f, 6f * side * bell);
                hand.localRotation *= Quaternion.Euler(0f, 9f * side * bell, 5f * side * bell);
            }

            // Once the blend has settled at zero, the folded pose costs nothing.
            if (!IsAvailable || _weight <= 0.001f) return;

            Vector3 chestRight = _chest.right;
            Vector3 chestUp = _chest.up;
            Vector3 chestForward = _chest.forward;
            Vector3 chest = _chest.position;

            // Targets are in world units along chest axes; each hand crosses to the opposite side
            // of the chest, slightly forward.
            Vector3 leftElbowTarget = chest - chestRight * 0.31f - chestUp * 0.20f;
            Vector3 rightElbowTarget = chest + chestRight * 0.31f - chestUp * 0.20f;
            Vector3 leftHandTarget = chest + chestRight * 0.18f - chestUp * 0.18f + chestForward * 0.10f;
            Vector3 rightHandTarget = chest - chestRight * 0.18f - chestUp * 0.10f + chestForward * 0.12f;

            // Upper arms go first so the forearm calls read the hand positions after the elbows
            // have moved.
            AimBoneAt(_leftUpperArm, _leftLowerArm.position, leftElbowTarget, _weight);
            AimBoneAt(_rightUpperArm, _rightLowerArm.position, rightElbowTarget, _weight);
            AimBoneAt(_leftLowerArm, _leftHand.position, leftHandTarget, _weight);
            AimBoneAt(_rightLowerArm, _rightHand.position, rightHandTarget, _weight);

            // Palms face back toward the chest, turned 18° each way, and are blended at only 72%
            // of the weight.
            Quaternion leftHandRotation = Quaternion.LookRotation(-chestForward, chestRight)
                                          * Quaternion.Euler(0f, 18f, 0f);
            Quaternion rightHandRotation = Quaternion.LookRotation(-chestForward, -chestRight)
                                           * Quaternion.Euler(0f, -18f, 0f);

            _leftHand.rotation = Quaternion.Slerp(_leftHand.rotation, leftHandRotation, _weight * 0.72f);
            _rightHand.rotation = Quaternion.Slerp(_rightHand.rotation, rightHandRotation, _weight * 0.72f);
        }

        /// <summary>
        /// Rotates the bone in world space so the direction toward its child swings toward the
        /// target, partially by weight (0.5 gives halfway).
        /// </summary>
        private static void AimBoneAt(Transform bone, Vector3 childPosition, Vector3 target, float weight)
        {
            Vector3 current = childPosition - bone.position;
            Vector3 desired = target - bone.position;
            // Skips near-zero vectors, for which no meaningful direction exists.
            if (current.sqrMagnitude < 0.0001f || desired.sqrMagnitude < 0.0001f) return;

            Quaternion aim = Quaternion.FromToRotation(current, desired) * bone.rotation;
            bone.rotation = Quaternion.Slerp(bone.rotation, aim, weight);
        }
    }
}
