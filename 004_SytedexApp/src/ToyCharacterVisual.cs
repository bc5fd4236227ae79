/*
 * Replaces a humanoid character's skinned meshes with a toy figure made of simple mesh parts that
 * copy the Animator's bone pose every frame. EnsureBuilt creates all parts once under a DontSave
 * child and hides every SkinnedMeshRenderer underneath. UpdatePose then reads bone positions into
 * the root's frame, squashes them per axis, and places and stretches each part between them. In
 * play mode both feet go through ToyFootContact so they stay pinned to the floor, and the knees
 * are re-solved so the legs still reach the pinned feet. OnDisable and Configure tear the parts
 * down; OnDisable also re-enables the skinned renderers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sytedex.App
{
    /// <summary>
    /// Toy renderer that follows the bones of a humanoid Animator.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(10000)]
    public sealed class ToyCharacterVisual : MonoBehaviour
    {
        /// <summary>
        /// Building waits until roundedBox and clothing are assigned, whether from the inspector or
        /// through Configure.
        /// </summary>
        [SerializeField] private Mesh roundedBox;
        [SerializeField] private Mesh sphere;
        [SerializeField] private Mesh cylinder;
        [SerializeField] private Material clothing, trousers, skin, hair, ink, accent;
        [SerializeField] private bool glasses, longHair;

        private Animator _animator;
        /// <summary>
        /// _visual is the root of every generated part, and whether it is null is the built flag
        /// that IsBuilt reports.
        /// </summary>
        private Transform _visual, _head, _body, _hips;
        private CharacterController _controller;
        /// <summary>
        /// Positions in _visual's local space as drawn. They begin as raw squashed bone points; in
        /// play mode the feet are replaced by contact-resolved points and the knees by solved ones,
        /// and PresentedPoint reads them back.
        /// </summary>
        private Vector3 _leftFoot, _rightFoot, _leftKnee, _rightKnee;
        private readonly List<Limb> _limbs = new List<Limb>();
        private readonly List<Foot> _feet = new List<Foot>();
        /// <summary>
        /// A box stretched between two bones each frame, with Width used for both its x and z
        /// scale.
        /// </summary>
        private sealed class Limb { public HumanBodyBones From; public HumanBodyBones To; public float Width; public Transform Part; }
        /// <summary>
        /// A box placed at one bone and shifted by Forward along _visual's local z; the hands use
        /// this type as well.
        /// </summary>
        private sealed class Foot { public HumanBodyBones Bone; public float Forward; public Transform Part; }
        public Transform LeftVisibleFoot { get; private set; }
        public Transform RightVisibleFoot { get; private set; }
        /// <summary>
        /// The squashed foot position in world space before any pinning, recomputed on every
        /// UpdatePose.
        /// </summary>
        public Vector3 RawLeftFootWorld { get; private set; }
        public Vector3 RawRightFootWorld { get; private set; }
        private readonly ToyFootContact _leftContact = new ToyFootContact();
        private readonly ToyFootContact _rightContact = new ToyFootContact();
        public bool LeftFootPlanted => _leftContact.IsPlanted;
        public bool RightFootPlanted => _rightContact.IsPlanted;
        /// <summary>
        /// 0.34 above the head part once built; before that, 1.5 above the root.
        /// </summary>
        public Vector3 BubbleAnchor => _head != null
            ? _head.position + Vector3.up * 0.34f
            : transform.position + Vector3.up * 1.5f;
        public bool IsBuilt => _visual != null;

        /// <summary>
        /// After a reset, the next Resolve on each contact reinitializes and returns the raw foot,
        /// so nothing stays pinned across the reset.
        /// </summary>
        public void ResetFootContacts()
        {
            _leftContact.Reset();
            _rightContact.Reset();
        }

        public void Configure(Mesh boxMesh, Mesh sphereMesh, Mesh cylinderMesh,
            Material bodyMaterial, Material legMaterial, Material skinMaterial,
            Material hairMaterial, Material inkMaterial, Material accentMaterial,
            bool wearsGlasses, bool hasLongHair)
        {
            roundedBox = boxMesh; sphere = sphereMesh; cylinder = cylinderMesh;
            clothing = bodyMaterial; trousers = legMaterial; skin = skinMaterial;
            hair = hairMaterial; ink = inkMaterial; accent = accentMaterial;
            glasses = wearsGlasses; longHair = hasLongHair;
            // Clear is required here because EnsureBuilt returns early while _visual exists, so
            // the new meshes and materials would not be used otherwise.
            Clear();
            EnsureBuilt();
            UpdatePose();
        }

        private void OnEnable() => EnsureBuilt();

        /// <summary>
        /// ExecuteAlways makes this run in edit mode too, so the toy pose follows the Animator in
        /// the editor.
        /// </summary>
        private void LateUpdate()
        {
            EnsureBuilt();
            UpdatePose();
        }

        public void EnsureBuilt()
        {
            if (_visual != null || roundedBox == null || clothing == null) return;
            // Inactive children are searched too, and the controller can sit on this object or on
            // any parent.
            _animator = GetComponentInChildren<Animator>(true);
            _controller = GetComponentInParent<CharacterController>();
            // GetBoneTransform with HumanBodyBones needs a human avatar, so generic rigs are left
            // untouched and unbuilt.
            if (_animator == null || !_animator.isHuman) return;
            // Hides every skinned mesh under this object so only the toy parts show; OnDisable
            // enables them all again.
            foreach (var hair in GetComponentsInChildren<SkinnedMeshRenderer>(true)) hair.enabled = false;

            _visual = new GameObject("Toy Character Visual").transform;
            // DontSave keeps parts generated in edit mode out of the saved scene or prefab.
            _visual.gameObject.hideFlags = HideFlags.DontSave;
            _visual.SetParent(transform, false);
            var rootScale = transform.lossyScale;
            // Cancels the root's scale so part sizes are in world units: for example, a root scale
            // of (2, 2, 2) gives the visual (0.5, 0.5, 0.5).
            _visual.localScale = new Vector3(1 / rootScale.x, 1 / rootScale.y, 1 / rootScale.z);

            // The body's y scale set here is only a starting value; UpdatePose overwrites it every
            // frame from the hip-to-shoulder distance.
            _body = Part("Rounded jacket", roundedBox, clothing, _visual, new Vector3(.48f, .40f, .28f));
            _hips = Part("Trouser block", roundedBox, trousers, _visual, new Vector3(.38f, .15f, .25f));
            // An empty pivot, so the shell, hair, eyes and cheeks all move together when
            // UpdatePose moves _head.
            _head = new GameObject("Toy Head").transform;
            _head.SetParent(_visual, false);
            Part("Head shell", cylinder, skin, _head, new Vector3(.43f, .20f, .43f));
            Part("Hair cap", roundedBox, hair, _head, new Vector3(.45f, .12f, .43f))
                .localPosition = new Vector3(0, .19f, -.025f);
            Part("Hair sweep", roundedBox, hair, _head, new Vector3(.26f, .09f, .22f))
                .localPosition = new Vector3(-.09f, .24f, .04f);
            if (longHair)
                Part("Bob hair back", roundedBox, hair, _head, new Vector3(.46f, .31f, .14f))
                    .localPosition = new Vector3(0, .04f, -.18f);
            // side takes the values -1 and then 1, mirroring the x offset for the left and right
            // eye, shine, glasses and cheek.
            for (int side = -1; side <= 1; side += 2)
            {
                var eye = new Vector3(side * .09f, .015f, .205f);
                Part("Eye", sphere, ink, _head, new Vector3(.043f, .054f, .018f)).localPosition = eye;
                Part("Eye shine", sphere, accent, _head, Vector3.one * .012f)
                    .localPosition = eye + new Vector3(-.007f, .012f, .010f);
                if (glasses) Part("Glasses frame", roundedBox, ink, _head, new Vector3(.14f, .105f, .014f))
                    .localPosition = eye - new Vector3(0, 0, .006f);
                var cheek = Part("Cheek", sphere, skin, _head, new Vector3(.07f, .04f, .02f));
                cheek.localPosition = new Vector3(side * .15f, -.06f, .18f);
            }
            Part("Smile", roundedBox, ink, _head, new Vector3(.095f, .022f, .017f)).localPosition = new Vector3(0, -.09f, .211f);
            // The zipper and badge are children of _body, so their local offsets are multiplied by
            // the body's scale and they stretch with it as UpdatePose resizes the torso.
            Part("Jacket zipper", roundedBox, accent, _body, new Vector3(.027f, .72f, .025f)).localPosition = new Vector3(0, 0, .505f);
            Part("Role badge", roundedBox, accent, _body, new Vector3(.19f, .17f, .04f))
                .localPosition = new Vector3(.29f, .17f, .51f);
            // Each limb starts at unit scale; its real size and rotation are set every frame in
            // UpdatePose.
            AddLimb(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, .15f, clothing);
            AddLimb(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, .14f, clothing);
            AddLimb(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, .15f, clothing);
            AddLimb(HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, .14f, clothing);
            AddLimb(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, .185f, trousers);
            AddLimb(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, .17f, trousers);
            AddLimb(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, .185f, trousers);
            AddLimb(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, .17f, trousers);
            // Feet are pushed 0.045 forward of the ankle bone; hands get no offset.
            AddFoot(HumanBodyBones.LeftFoot, trousers, new Vector3(.20f, .14f, .32f), .045f);
            AddFoot(HumanBodyBones.RightFoot, trousers, new Vector3(.20f, .14f, .32f), .045f);
            // Hands reuse the Foot list for placement, but only the two foot bones set
            // LeftVisibleFoot and RightVisibleFoot.
            AddFoot(HumanBodyBones.LeftHand, skin, new Vector3(.17f, .18f, .16f), 0);
            AddFoot(HumanBodyBones.RightHand, skin, new Vector3(.17f, .18f, .16f), 0);
        }

        public void UpdatePose()
        {
            // Nothing to pose until EnsureBuilt has succeeded.
            if (_visual == null || _animator == null) return;
            // Hip and shoulder are midpoints of the upper legs and upper arms, already squashed by
            // Point.
            var hip = (Point(HumanBodyBones.LeftUpperLeg) + Point(HumanBodyBones.RightUpperLeg)) * .5f;
            var shoulder = (Point(HumanBodyBones.LeftUpperArm) + Point(HumanBodyBones.RightUpperArm)) * .5f;
            _head.localPosition = Point(HumanBodyBones.Head) + Vector3.up * .07f;
            // The torso sits 53% of the way from hip to shoulder, and its height is that distance
            // plus 0.08, never below 0.32; a distance of 0.30 gives a height of 0.38.
            _body.localPosition = Vector3.Lerp(hip, shoulder, .53f);
            _body.localScale = new Vector3(.48f, Mathf.Max(.32f, Vector3.Distance(hip, shoulder) + .08f), .28f);
            _hips.localPosition = hip;
            // These raw values are what gets drawn in edit mode; play mode overrides them below.
            _leftFoot = Point(HumanBodyBones.LeftFoot); _rightFoot = Point(HumanBodyBones.RightFoot);
            _leftKnee = Point(HumanBodyBones.LeftLowerLeg); _rightKnee = Point(HumanBodyBones.RightLowerLeg);
            // _visual shares the root's position and rotation and cancels its scale, so this maps
            // the squashed local point back to world space.
            RawLeftFootWorld = _visual.TransformPoint(_leftFoot);
            RawRightFootWorld = _visual.TransformPoint(_rightFoot);
            if (Application.isPlaying)
            {
                // A missing or disabled controller counts as grounded, so planting still works
                // without physics.
                bool grounded = _controller == null || !_controller.enabled || _controller.isGrounded;
                float dt = Time.deltaTime;
                var facing = transform.rotation;
                // Contacts work in world space; their result is converted back into _visual's
                // local space for placement.
                _leftFoot = _visual.InverseTransformPoint(_leftContact.Resolve(
                    RawLeftFootWorld, transform.position, facing, grounded, dt));
                _rightFoot = _visual.InverseTransformPoint(_rightContact.Resolve(
                    RawRightFootWorld, transform.position, facing, grounded, dt));
                // Takes the raw hip, knee and foot plus the resolved foot, and bends the knee so
                // the thigh and shin lengths still meet the pinned foot.
                _leftKnee = SolveKnee(Point(HumanBodyBones.LeftUpperLeg), _leftKnee,
                    Point(HumanBodyBones.LeftFoot), _leftFoot);
                _rightKnee = SolveKnee(Point(HumanBodyBones.RightUpperLeg), _rightKnee,
                    Point(HumanBodyBones.RightFoot), _rightFoot);
            }
            foreach (var limb in _limbs)
            {
                // PresentedPoint makes the thigh and shin meet the resolved knee and foot rather
                // than the raw bones.
                var a = PresentedPoint(limb.From); var b = PresentedPoint(limb.To);
                var delta = b - a;
                limb.Part.localPosition = (a + b) * .5f;
                // A segment shorter than 0.01 keeps identity rotation instead of normalizing a
                // near-zero vector; otherwise the mesh's up axis is turned along the segment.
                limb.Part.localRotation = delta.sqrMagnitude < .0001f
                    ? Quaternion.identity : Quaternion.FromToRotation(Vector3.up, delta.normalized);
                // Length plus 0.025 of overlap, at least 0.08; a 0.30 segment becomes 0.325 long.
                limb.Part.localScale = new Vector3(limb.Width,
                    Mathf.Max(.08f, delta.magnitude + .025f), limb.Width);
            }
            // Feet and hands follow their presented points, so feet use the pinned positions in
            // play mode.
            foreach (var foot in _feet)
                foot.Part.localPosition = PresentedPoint(foot.Bone) + Vector3.forward * foot.Forward;
        }

        private Vector3 PresentedPoint(HumanBodyBones bone)
        {
            // Only the two feet and two knees have overridden positions; every other bone is read
            // fresh from the Animator.
            return bone == HumanBodyBones.LeftFoot ? _leftFoot :
                   bone == HumanBodyBones.RightFoot ? _rightFoot :
                   bone == HumanBodyBones.LeftLowerLeg ? _leftKnee :
                   bone == HumanBodyBones.RightLowerLeg ? _rightKnee : Point(bone);
        }

        private static Vector3 SolveKnee(Vector3 hip, Vector3 knee, Vector3 rawFoot, Vector3 foot)
        {
            // If the foot was not moved by contact resolution (within 0.001), the animated knee is
            // kept unchanged.
            if ((rawFoot - foot).sqrMagnitude < .000001f) return knee;
            // Segment lengths come from the raw pose, so thigh and shin keep their animated
            // lengths.
            float upper = Vector3.Distance(hip, knee), lower = Vector3.Distance(knee, rawFoot);
            var axis = (foot - hip).normalized;
            const float margin = .001f;
            // Clamping the hip-to-foot distance keeps the triangle solvable: the leg can never be
            // asked to reach past upper plus lower.
            float distance = Mathf.Clamp(Vector3.Distance(hip, foot), margin, upper + lower - margin);
            // Law of cosines gives how far along the hip-to-foot axis the knee projects. With
            // upper 0.4, lower 0.4 and distance 0.6, along is 0.3 and the knee sits sqrt(0.16 -
            // 0.09) ≈ 0.265 off the axis.
            float along = (upper * upper - lower * lower + distance * distance) / (2 * distance);
            // The bend direction comes from the animated knee, so the leg keeps bending the same
            // way; if the knee lies on the axis, the normalized vector is zero and world forward
            // is used instead.
            var side = Vector3.ProjectOnPlane(knee - hip, axis).normalized;
            if (side.sqrMagnitude < .01f) side = Vector3.ProjectOnPlane(Vector3.forward, axis).normalized;
            // Max(0, …) stops a negative square root when along exceeds upper.
            return hip + axis * along + side * Mathf.Sqrt(Mathf.Max(0, upper * upper - along * along));
        }

        private Vector3 Point(HumanBodyBones bone)
        {
            var bodyPoint = _animator.GetBoneTransform(bone);
            // A missing bone falls back to a fixed point 0.8 up, so parts collapse there instead
            // of throwing.
            if (bodyPoint == null) return Vector3.up * .8f;
            // Rotates into the root's facing but ignores the root's scale, matching _visual's
            // inverse scale.
            var local = Quaternion.Inverse(transform.rotation) * (bodyPoint.position - transform.position);
            // Squashes the pose into toy proportions: narrower, shorter and shallower, lifted
            // 0.035. A bone 1.0 above the root ends up at 0.755.
            return new Vector3(local.x * .92f, local.y * .72f + .035f, local.z * .85f);
        }

        private void AddLimb(HumanBodyBones from, HumanBodyBones to, float width, Material material)
        {
            // Each limb part is named after its starting bone and created at unit scale.
            _limbs.Add(new Limb { From = from, To = to, Width = width,
                Part = Part(from.ToString(), roundedBox, material, _visual, Vector3.one) });
        }

        private void AddFoot(HumanBodyBones bone, Material material, Vector3 size, float forward)
        {
            var part = Part(bone.ToString(), roundedBox, material, _visual, size);
            _feet.Add(new Foot { Bone = bone, Forward = forward, Part = part });
            // Exposes the visible foot parts so other code can read where the feet are drawn.
            if (bone == HumanBodyBones.LeftFoot) LeftVisibleFoot = part;
            if (bone == HumanBodyBones.RightFoot) RightVisibleFoot = part;
        }

        private static Transform Part(string name, Mesh mesh, Material material,
            Transform parent, Vector3 scale)
        {
            var go = new GameObject(name);
            // Every part is DontSave for the same reason as the container, and each one casts and
            // receives shadows.
            go.hideFlags = HideFlags.DontSave;
            go.transform.SetParent(parent, false);
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return go.transform;
        }

        private void OnDisable()
        {
            // Tears down the parts and lists; the next OnEnable or LateUpdate rebuilds them.
            Clear();
            foreach (var hair in GetComponentsInChildren<SkinnedMeshRenderer>(true)) hair.enabled = true;
        }

        private void Clear()
        {
            if (_visual != null)
            {
                // Destroy is used in play mode and DestroyImmediate in edit mode, because Destroy
                // cannot be used outside play mode.
                if (Application.isPlaying) Destroy(_visual.gameObject);
                else DestroyImmediate(_visual.gameObject);
            }
            // Clearing the lists stops a later rebuild from adding duplicate limbs that point at
            // destroyed transforms.
            _visual = null; _limbs.Clear(); _feet.Clear();
        }

        /// <summary>Returns the speech bubble anchor for an actor, or a point at the fallback height above it.</summary>
        public static Vector3 SpeechAnchor(Transform actor, float fallbackHeight)
        {
            // Uses the toy anchor whenever the actor carries this component, built or not;
            // otherwise it falls back to the given height above the actor.
            var visual = actor != null ? actor.GetComponent<ToyCharacterVisual>() : null;
            return visual != null ? visual.BubbleAnchor : actor.position + Vector3.up * fallbackHeight;
        }
    }
}
