/*
 * Runs a desktop third-person mode for the player when no XR loader is active or the -no-xr switch
 * is given on a supported platform. Start decides whether that mode applies, raises tuning values
 * to minimums, disables XR movement behaviours found under this object, and prepares the animator,
 * goal ring and camera. Each Update turns keyboard and mouse input from the Input System into
 * velocity for a CharacterController, drives animator parameters and jump states, and rescans
 * nearby CoolRankInteractionNode objects on a throttled timer. LateUpdate then places the camera,
 * either the collision-resolved shoulder view or an eased view of the speaker while a conversation
 * holds focus, and OnGUI draws the interaction prompt and captions. Command-line switches replace
 * player input with a scripted walkthrough or a fixed-step locomotion diagnostic, and both end by
 * quitting the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Management;

namespace Sytedex.App
{
    /// <summary>
    /// An execution order of -100 makes Unity call this component's Start, Update and LateUpdate
    /// before those of scripts left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class DesktopThirdPersonController : MonoBehaviour
    {
        /// <summary>
        /// Only this camera's transform and field of view are written. Update and LateUpdate return
        /// at once while it is null.
        /// </summary>
        [SerializeField]
        private Camera gameplayCamera;

        /// <summary>
        /// Start reads the Animator and renderers under this object once, so assigning a different
        /// avatar afterwards through Configure does not refresh those cached references.
        /// </summary>
        [SerializeField]
        private GameObject playerAvatar;

        /// <summary>
        /// Start raises walkSpeed, runSpeed, acceleration, deceleration, jumpHeight and
        /// gravityStrength to at least these defaults, so inspector values below them have no
        /// effect in desktop mode.
        /// </summary>
        [SerializeField]
        private float walkSpeed = 3.2f;

        [SerializeField]
        private float runSpeed = 6.6f;

        /// <summary>
        /// Both rates are the largest change of planar velocity per second passed to MoveTowards.
        /// From rest, walking at 3.2 m/s is reached in 3.2 / 24 ≈ 0.13 s, and stopping from it
        /// takes 3.2 / 30 ≈ 0.11 s.
        /// </summary>
        [SerializeField]
        private float acceleration = 24.0f;

        [SerializeField]
        private float deceleration = 30.0f;

        /// <summary>
        /// Takeoff speed is sqrt(2 × gravityStrength × jumpHeight), here sqrt(2 × 22 × 1.25) ≈ 7.42
        /// m/s, so constant gravity brings the apex to exactly jumpHeight above the launch point.
        /// </summary>
        [SerializeField]
        private float jumpHeight = 1.25f;

        [SerializeField]
        private float gravityStrength = 22.0f;

        /// <summary>
        /// Used as a per-second Slerp factor. At 60 frames per second, 14 × 0.0167 ≈ 0.23 of the
        /// remaining turn is covered each frame, so turning eases out rather than running at a
        /// fixed angular speed.
        /// </summary>
        [SerializeField]
        private float rotationSpeed = 14.0f;

        /// <summary>
        /// Mouse delta is multiplied by this to give degrees. A delta of 100 turns yaw by 12
        /// degrees.
        /// </summary>
        [SerializeField]
        private float mouseSensitivity = 0.12f;

        /// <summary>
        /// Start raises this to at least 3.65, so the serialized 3.15 is replaced in desktop mode.
        /// </summary>
        [SerializeField]
        private float cameraDistance = 3.15f;

        [SerializeField]
        private float cameraHeight = 1.48f;

        /// <summary>
        /// Measured on the horizontal plane from the player's pivot to each node's
        /// InteractionPosition. A node exactly at this distance still qualifies.
        /// </summary>
        [SerializeField]
        private float interactionRadius = 2.35f;

        /// <summary>
        /// Radius of the sphere cast from the focus point toward the camera. Start raises it to at
        /// least 0.26.
        /// </summary>
        [SerializeField]
        private float cameraCollisionRadius = 0.22f;

        /// <summary>
        /// Shifts the camera to the right of the view direction. With the raised distance of 3.65,
        /// the camera sits sqrt(3.65² + 0.46²) ≈ 3.68 m from the focus point before collision
        /// shortens it.
        /// </summary>
        [SerializeField]
        private float cameraShoulderOffset = 0.46f;

        /// <summary>
        /// Starts as an empty array so SetAvatarVisible loops over nothing if it runs before Start
        /// fills the cache.
        /// </summary>
        private Renderer[] _avatarRenderers = Array.Empty<Renderer>();

        private CharacterController _characterController;
        private CoolRankVerticalSliceController _scenario;
        private Animator _animator;
        /// <summary>
        /// Cached once in Start so the optional MotionSpeed and MoveSpeed parameters are only
        /// written when the animator controller defines them.
        /// </summary>
        private bool _hasMotionSpeedParameter;
        private bool _hasMoveSpeedParameter;
        private SmallvilleSocialDirector _socialDirector;
        private DesktopAudioFeedback _audioFeedback;
        private readonly List<CoolRankInteractionNode> _interactionNodes = new List<CoolRankInteractionNode>();
        /// <summary>
        /// Reused result buffer for SphereCastNonAlloc. Only the first 16 hits of a cast are
        /// reported.
        /// </summary>
        private readonly RaycastHit[] _cameraHits = new RaycastHit[16];
        private float _yaw;
        /// <summary>
        /// Pitch in degrees, positive looking down. Start and SetVisualQaView clamp it to -6..34,
        /// while mouse look in Update allows -8..48.
        /// </summary>
        private float _pitch = 16.0f;
        private float _verticalVelocity;
        private Vector3 _planarVelocity;
        /// <summary>
        /// Jump animation state: BeginJumpAnimation sets these, and UpdateJumpAnimation clears
        /// _jumpInProgress on the first grounded frame after being airborne.
        /// </summary>
        private bool _jumpInProgress;
        private bool _jumpLoopPlayed;
        private float _jumpStartedAt;
        /// <summary>
        /// Unscaled time until which planar velocity stays at zero when there is no move input, set
        /// by a landing without held direction.
        /// </summary>
        private float _landingLockUntil;
        private bool _desktopActive;
        /// <summary>
        /// Unscaled time of the next interaction scan. It starts at 0 so the first active Update
        /// scans immediately.
        /// </summary>
        private float _nextInteractionScan;
        private CoolRankInteractionNode _nearbyInteraction;
        private CoolRankInteractionNode _dialogueTarget;
        private bool _dialogueFocus;
        /// <summary>
        /// Latched once the scenario has asked for a perspective summary during a conversation.
        /// Focus ends automatically only after that request has appeared and then cleared.
        /// </summary>
        private bool _sawPerspectivePrompt;
        private LineRenderer _goalRing;
        private Material _goalRingMaterial;
        private Texture2D _promptBackground;
        private GUIStyle _promptStyle;
        private bool _walkthroughActive;
        private bool _locomotionDiagnosticActive;
        private string _walkthroughCaption;
        /// <summary>
        /// Refreshed by every interaction scan. When true, it takes priority over a nearby node for
        /// both the E key and the prompt text.
        /// </summary>
        private bool _canJoinAmbient;

        /// <summary>
        /// Measures the largest horizontal drift of one foot while it is judged planted, for the
        /// locomotion diagnostic. With a null foot it is fed only through SamplePosition.
        /// </summary>
        private sealed class FootSlipTracker
        {
            private readonly Transform _foot;
            private Vector3 _previous;
            private Vector3 _plantAnchor;
            private bool _wasPlanted;
            private float _plantWindowSeconds;
            /// <summary>
            /// Starts at positive infinity so the first sample sets it. It is never reset, so it
            /// holds the lowest foot height relative to the root seen over the whole run.
            /// </summary>
            private float _minimumRelativeHeight = float.PositiveInfinity;

            public FootSlipTracker(Transform foot)
            {
                _foot = foot;
            }

            public float MaximumSlip { get; private set; }

            /// <summary>
            /// Reads the live foot transforms. With no foot it records nothing. With no other foot
            /// it compares against its own position, which makes the "not above the other foot"
            /// test always pass.
            /// </summary>
            public void Sample(float rootY, Transform otherFoot, float deltaTime)
            {
                if (_foot == null) return;
                SamplePosition(
                    _foot.position,
                    rootY,
                    otherFoot == null ? _foot.position : otherFoot.position,
                    deltaTime);
            }

            public void SamplePosition(
                Vector3 current,
                float rootY,
                Vector3 otherFoot,
                float deltaTime)
            {
                // Heights are taken relative to the root so the planted tests follow the body
                // rather than absolute world height.
                float relativeHeight = current.y - rootY;
                _minimumRelativeHeight = Mathf.Min(
                    _minimumRelativeHeight,
                    relativeHeight);
                // Vertical speed is only measured between two planted frames. On the first contact
                // frame it counts as 0, so a foot arriving quickly can still be judged planted.
                float verticalSpeed = _wasPlanted
                    ? Mathf.Abs(current.y - _previous.y)
                        / Mathf.Max(0.001f, deltaTime)
                    : 0.0f;
                // A foot is planted when it is at most 3.5 cm above the other foot, within 1.8 cm
                // of its lowest relative height so far, and moving vertically at no more than 0.25
                // m/s. Example: with the lowest height 0.010, a foot at 0.025 passes, while one at
                // 0.030 does not.
                bool planted =
                    current.y <= otherFoot.y + 0.035f
                    && relativeHeight <= _minimumRelativeHeight + 0.018f
                    && verticalSpeed <= 0.25f;
                if (planted && _wasPlanted)
                {
                    // Only X and Z enter the slip, so vertical settling of a planted foot is not
                    // counted. At a fixed 60 Hz a window lasts about six frames, so a steady 1 mm
                    // per frame creep reports roughly 6 mm rather than growing for the whole
                    // contact.
                    Vector2 delta = new Vector2(
                        current.x - _plantAnchor.x,
                        current.z - _plantAnchor.z);
                    MaximumSlip = Mathf.Max(
                        MaximumSlip,
                        delta.magnitude);
                    _plantWindowSeconds += Mathf.Max(0.0f, deltaTime);
                    // Split long sustained contacts into short independent
                    // windows. A slowly accumulated drift must not look like
                    // one weightless horizontal shuffle.
                    if (_plantWindowSeconds >= 0.1f)
                    {
                        _plantAnchor = current;
                        _plantWindowSeconds = 0.0f;
                    }
                }
                else if (planted)
                {
                    _plantAnchor = current;
                    _plantWindowSeconds = 0.0f;
                }
                else
                {
                    // A lifted foot ends the window. The next contact sets a fresh anchor before
                    // any slip is measured.
                    _plantWindowSeconds = 0.0f;
                }
                // These are stored after the checks so the next call compares against this frame.
                _previous = current;
                _wasPlanted = planted;
            }
        }

        public Camera GameplayCamera => gameplayCamera;
        public GameObject PlayerAvatar => playerAvatar;
        public float WalkSpeed => walkSpeed;
        public float RunSpeed => runSpeed;
        public float JumpHeight => jumpHeight;
        public float CameraDistance => cameraDistance;
        public float InteractionRadius => interactionRadius;
        /// <summary>
        /// Returns an empty string rather than null when no node is targeted.
        /// </summary>
        public string CurrentInteractionId =>
            _nearbyInteraction != null ? _nearbyInteraction.InteractionId : string.Empty;
        public bool IsDesktopActive => _desktopActive;
        public bool IsDialogueFocused => _dialogueFocus;

        /// <summary>
        /// Places the player and camera at a fixed pose without moving through physics. It does
        /// nothing unless desktop mode is active and a camera is assigned.
        /// </summary>
        public void SetVisualQaView(Vector3 position, float yaw, float pitch = 8.0f)
        {
            if (!_desktopActive || gameplayCamera == null) return;
            // Unity's CharacterController can override direct transform writes while enabled, so
            // it is switched off only around the write and then restored to its previous state.
            bool controllerWasActive =
                _characterController != null && _characterController.enabled;
            if (controllerWasActive) _characterController.enabled = false;
            transform.SetPositionAndRotation(
                position, Quaternion.Euler(0.0f, yaw, 0.0f));
            if (controllerWasActive) _characterController.enabled = true;
            // Velocities are cleared so the next Update neither carries momentum nor a fall into
            // the new pose. The camera is snapped now instead of waiting for LateUpdate.
            _yaw = yaw;
            _pitch = Mathf.Clamp(pitch, -6.0f, 34.0f);
            _verticalVelocity = 0.0f;
            _planarVelocity = Vector3.zero;
            SetAnimationSpeed(0.0f);
            SnapCameraToTarget();
        }

        /// <summary>
        /// Only assigns the fields. The avatar must be set before Start for its animator and
        /// renderers to be cached, whereas the camera is read every frame.
        /// </summary>
        public void Configure(Camera camera, GameObject avatar)
        {
            gameplayCamera = camera;
            playerAvatar = avatar;
        }

        /// <summary>
        /// Runs once: it resolves scene references, decides whether desktop mode applies, and then
        /// prepares tuning, input ownership, animator, interaction cache, ring and camera in that
        /// order.
        /// </summary>
        private void Start()
        {
            _characterController = GetComponent<CharacterController>();
            _scenario = FindFirstObjectByType<CoolRankVerticalSliceController>();
            _socialDirector = FindFirstObjectByType<SmallvilleSocialDirector>();
            // The generated avatar is retained beneath the player object. It is
            // a real selectable renderer and a valid collision/interaction
            // body, but its skeletal renderers remain hidden while the
            // procedurally animated capsule is the active camera presentation.
            // This avoids both the old "blue capsule" failure mode and selecting
            // an inactive skinned mesh through the editor object raycast.
            _animator = playerAvatar != null
                ? playerAvatar.GetComponentInChildren<Animator>(true) : null;
            // The true argument includes inactive children, so renderers that are switched off at
            // startup are still controlled by SetAvatarVisible.
            _avatarRenderers = playerAvatar != null
                ? playerAvatar.GetComponentsInChildren<Renderer>(true)
                : Array.Empty<Renderer>();
            // Desktop mode needs the editor, a Windows player or WebGL, together with either
            // -no-xr or no active XR loader. A macOS or Linux player therefore stays disabled even
            // with -no-xr. A missing XR settings instance also counts as no loader.
            _desktopActive = (Application.isEditor
                || Application.platform == RuntimePlatform.WindowsPlayer
                || Application.platform == RuntimePlatform.WebGLPlayer)
                && (HasArgument("-no-xr")
                    || XRGeneralSettings.Instance?.Manager?.activeLoader == null);
            if (!_desktopActive)
            {
                // When XR owns the session, the avatar is hidden and this component is disabled,
                // so none of its Update, LateUpdate or OnGUI work runs.
                if (playerAvatar != null) playerAvatar.SetActive(false);
                enabled = false;
                return;
            }
            // The issue16 stage is a dense, lit artifact rather than a bare
            // white console. Keep a near over-the-shoulder camera on the
            // third-person body, with a firmer shoulder shift and collision
            // distance so walls cannot swallow the actor when the stage is
            // crowded near the planning table and simulators.
            cameraDistance = Mathf.Max(cameraDistance, 3.65f);
            cameraHeight = Mathf.Max(cameraHeight, 1.58f);
            cameraCollisionRadius = Mathf.Max(cameraCollisionRadius, 0.26f);
            walkSpeed = Mathf.Max(walkSpeed, 3.2f);
            runSpeed = Mathf.Max(runSpeed, 6.6f);
            acceleration = Mathf.Max(acceleration, 24.0f);
            deceleration = Mathf.Max(deceleration, 30.0f);
            jumpHeight = Mathf.Max(jumpHeight, 1.25f);
            gravityStrength = Mathf.Max(gravityStrength, 22.0f);
            _pitch = Mathf.Clamp(_pitch, -6.0f, 34.0f);
            // Added when absent, so footstep and confirm sounds have a target. Later calls still
            // guard it with null checks.
            _audioFeedback = GetComponent<DesktopAudioFeedback>();
            if (_audioFeedback == null)
            {
                _audioFeedback = gameObject.AddComponent<DesktopAudioFeedback>();
            }

            // The XROrigin normally supplies VR input/locomotion. In desktop
            // fallback it can remain in the scene, but it must not also drive
            // the player object while SytedexAvatar owns the character.
            foreach (Behaviour behaviour in
                GetComponentsInChildren<Behaviour>(true))
            {
                // Matching by the simple type name means these XR types need not be referenced
                // here. Inactive children are included, and the behaviours stay disabled for the
                // session.
                string typeName = behaviour.GetType().Name;
                if (typeName == "TrackedPoseDriver"
                    || typeName == "ContinuousMoveProvider"
                    || typeName == "SnapTurnProvider")
                {
                    behaviour.enabled = false;
                }
            }

            // The spawn point is written straight to the transform.
            transform.position = new Vector3(0.0f, 0.0f, -4.5f);
            // Face the planning desk so the first frame establishes the
            // over-the-shoulder relationship to gameplay, instead of opening
            // with the camera framing the player's back.
            // Both the education stage and the close-up Lobby face the +Z
            // entry. Keep the protagonist's shoulder camera on that same facing
            // so mission prompts stay centered in play instead of behind it.
            _yaw = 180.0f;
            transform.rotation = Quaternion.Euler(0.0f, _yaw, 0.0f);
            if (_animator != null)
            {
                // Root motion is off so only the CharacterController moves the body. AlwaysAnimate
                // keeps the pose updating when it is off screen. Rebind followed by Update(0)
                // applies the initial parameters before the first rendered frame.
                _animator.enabled = true;
                _animator.applyRootMotion = false;
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _animator.updateMode = AnimatorUpdateMode.Normal;
                _animator.speed = 1.0f;
                _animator.Rebind();
                _animator.SetFloat("Speed", 0.0f);
                _hasMotionSpeedParameter = HasAnimatorParameter(
                    _animator, "MotionSpeed");
                _hasMoveSpeedParameter = HasAnimatorParameter(
                    _animator, "MoveSpeed");
                if (_hasMotionSpeedParameter)
                {
                    _animator.SetFloat("MotionSpeed", 1.0f);
                }
                if (_hasMoveSpeedParameter)
                {
                    _animator.SetFloat("MoveSpeed", 0.0f);
                }
                _animator.SetBool("Grounded", true);
                _animator.Update(0.0f);
            }
            // Nodes are gathered once here, so nodes created later are never scanned or found by
            // id.
            CacheInteractionNodes();
            BuildGoalRing();
            SnapCameraToTarget();
            // If both switches are given, the walkthrough runs and the diagnostic does not.
            if (HasArgument("-sytedex-walkthrough"))
            {
                StartCoroutine(RunRecordedWalkthrough());
            }
            else if (HasArgument("-sytedex-locomotion-test"))
            {
                StartCoroutine(RunLocomotionDiagnostic());
            }
            // Only capture the pointer when no full-screen mission surface is
            // visible. Scenario briefings use a free pointer to choose choices.
            bool briefingVisible = FindFirstObjectByType<
                    EpisodeSelectionMenu>()?.Visible == true;
            if (!briefingVisible
                && _scenario?.IsHudVisible != true)
            {
                // This is the only place in the component that locks and hides the pointer.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Each frame it runs one of several exclusive paths: paused, dialogue focus, scripted
        /// walkthrough, diagnostic, HUD open, or free movement. Camera placement is left to
        /// LateUpdate.
        /// </summary>
        private void Update()
        {
            if (!_desktopActive || _characterController == null || gameplayCamera == null)
                return;
            // While paused it returns before reading input, but LateUpdate still places the
            // camera.
            if (Time.timeScale <= 0.0f)
            {
                SetAnimationSpeed(0.0f);
                return;
            }

            var keyboard = Keyboard.current;
            // While a conversation holds focus, movement input is ignored. Only Escape or the end
            // of the perspective summary releases it.
            if (_dialogueFocus)
            {
                SetAnimationSpeed(0.0f);
                if (_scenario != null && _scenario.IsAwaitingPerspectiveSummary)
                {
                    _sawPerspectivePrompt = true;
                }
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                {
                    _scenario?.CancelActiveConversation();
                    EndDialogueFocus();
                }
                else if (_sawPerspectivePrompt
                    && (_scenario == null
                        || !_scenario.IsAwaitingPerspectiveSummary))
                {
                    EndDialogueFocus();
                }
                return;
            }
            // The walkthrough coroutine moves the body, so here only the interaction highlight and
            // prompt are kept current.
            if (_walkthroughActive)
            {
                if (Time.unscaledTime >= _nextInteractionScan)
                {
                    _nextInteractionScan = Time.unscaledTime + 0.08f;
                    RefreshInteractionTarget();
                }
                return;
            }
            // The diagnostic coroutine drives movement and animation itself, so ordinary input is
            // skipped entirely.
            if (_locomotionDiagnosticActive) return;
            // An open mission HUD freezes the player and drops the highlight so the prompt and
            // ring disappear.
            if (_scenario != null && _scenario.IsHudVisible)
            {
                SetAnimationSpeed(0.0f);
                ClearInteractionTarget();
                return;
            }

            var mouse = Mouse.current;
            // In WebGL, mouse movement only turns the view while the pointer is locked, so a free
            // cursor can move over the page without rotating the camera.
            if (mouse != null
                && (Application.platform != RuntimePlatform.WebGLPlayer
                    || Cursor.lockState == CursorLockMode.Locked))
            {
                Vector2 look = mouse.delta.ReadValue() * mouseSensitivity;
                _yaw += look.x;
                // Subtracting the vertical delta makes moving the mouse up lower the pitch and so
                // tilt the view up.
                _pitch = Mathf.Clamp(_pitch - look.y, -8.0f, 48.0f);
            }

            // Opposing keys cancel each other, for example W with S gives 0 on that axis.
            var move = Vector2.zero;
            if (keyboard != null)
            {
                if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) move.y += 1;
                if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) move.y -= 1;
                if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) move.x += 1;
                if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) move.x -= 1;
            }
            // A diagonal such as (1, 1) becomes about (0.707, 0.707), so diagonal movement is not
            // faster than straight movement.
            move = Vector2.ClampMagnitude(move, 1.0f);

            bool hasMoveInput = move.sqrMagnitude > 0.001f;
            // Input is rotated by the camera yaw, so W always moves away from the camera
            // regardless of the body's facing.
            Vector3 inputDirection = Quaternion.Euler(0.0f, _yaw, 0.0f)
                * new Vector3(move.x, 0.0f, move.y);
            bool running = keyboard != null && keyboard.leftShiftKey.isPressed;
            float speed = running ? runSpeed : walkSpeed;
            Vector3 targetVelocity = inputDirection * speed;
            // During the landing lock, with no input the velocity is held at zero instead of
            // decelerating. Any new input skips the lock at once.
            if (!hasMoveInput
                && Time.unscaledTime < _landingLockUntil)
            {
                _planarVelocity = Vector3.zero;
            }
            else
            {
                // Acceleration applies while input is held and deceleration applies once it is
                // released. MoveTowards never overshoots the target velocity.
                float responseRate = move.sqrMagnitude > 0.001f
                    ? acceleration : deceleration;
                _planarVelocity = Vector3.MoveTowards(
                    _planarVelocity, targetVelocity, responseRate * Time.deltaTime);
            }

            bool wasGrounded = _characterController.isGrounded;
            // A small constant downward speed while grounded keeps the controller pressed to the
            // floor, instead of letting gravity build up across frames spent standing.
            if (wasGrounded && _verticalVelocity < 0.0f)
            {
                _verticalVelocity = -2.0f;
            }
            if (wasGrounded
                && keyboard != null
                && keyboard.spaceKey.wasPressedThisFrame)
            {
                // A jump needs ground contact from before this frame's move, so pressing Space in
                // the air does nothing.
                _verticalVelocity = Mathf.Sqrt(2.0f * gravityStrength * jumpHeight);
                BeginJumpAnimation();
            }
            else if (!wasGrounded || _verticalVelocity > 0.0f)
            {
                // Character Controller ground contact may remain true while
                // moving upward; release that support before integrating the
                // jump's ascent and descent.
                _verticalVelocity -= gravityStrength * Time.deltaTime;
            }

            // Planar and vertical motion go through one Move call, so collisions resolve them
            // together and isGrounded afterwards reflects the combined step.
            _characterController.Move((_planarVelocity
                + Vector3.up * _verticalVelocity) * Time.deltaTime);
            bool grounded = _characterController.isGrounded;
            // Ground contact before and after the move lets UpdateJumpAnimation detect the exact
            // landing frame.
            UpdateJumpAnimation(
                wasGrounded,
                grounded,
                hasMoveInput,
                running);

            Vector3 planarVelocity = _planarVelocity;
            planarVelocity.y = 0.0f;
            // Facing only turns above 0.2 m/s (0.04 squared), so tiny residual velocity while
            // stopping does not spin the body.
            if (planarVelocity.sqrMagnitude > 0.04f)
            {
                Quaternion target = Quaternion.LookRotation(
                    planarVelocity.normalized, Vector3.up);
                transform.rotation = Quaternion.Slerp(
                    transform.rotation, target, rotationSpeed * Time.deltaTime);
            }

            float physicalSpeed = _planarVelocity.magnitude;
            // Below 0.08 m/s the blend value is 0. Running uses a fixed 1.65. Walking scales with
            // speed, for example 1.6 m/s ÷ 3.2 gives 0.5.
            float nominalSpeed = physicalSpeed < 0.08f
                ? 0.0f
                : running
                    ? 1.65f
                    : Mathf.Clamp(physicalSpeed / walkSpeed, 0.0f, 1.0f);
            // Cadence rises with speed within each gait. Walking at 3.2 m/s gives 1.08. Running at
            // 3.3 m/s gives speed01 0.5 and so 1.09.
            float gaitCadence = 1.0f;
            if (nominalSpeed > 0.0f)
            {
                float speed01 = running
                    ? Mathf.Clamp01(physicalSpeed / runSpeed)
                    : Mathf.Clamp01(physicalSpeed / walkSpeed);
                gaitCadence = running
                    ? Mathf.Lerp(1.04f, 1.14f, speed01)
                    : Mathf.Lerp(1.0f, 1.08f, speed01);
            }
            SetLocomotionAnimation(
                nominalSpeed, gaitCadence, physicalSpeed);
            if (_animator != null) _animator.SetBool("Grounded", grounded);

            // Footsteps play only while grounded and moving faster than 0.18 m/s, so drifting to a
            // stop or falling is silent.
            _audioFeedback?.SetWalking(
                _planarVelocity.magnitude > 0.18f && grounded,
                running);

            // The scan runs at most every 0.08 s of unscaled time, about 12.5 times per second,
            // rather than every frame.
            if (Time.unscaledTime >= _nextInteractionScan)
            {
                _nextInteractionScan = Time.unscaledTime + 0.08f;
                RefreshInteractionTarget();
            }

            if (keyboard != null && keyboard.eKey.wasPressedThisFrame)
            {
                // Joining an ambient encounter wins over a nearby node. On success, the frame ends
                // without activating the node.
                if (_canJoinAmbient
                    && _socialDirector != null
                    && _socialDirector.TryJoinEncounter(transform.position))
                {
                    _audioFeedback?.PlayConfirm();
                    _canJoinAmbient = false;
                    return;
                }
                if (_nearbyInteraction == null) return;
                _audioFeedback?.PlayConfirm();
                ActivateInteraction(_nearbyInteraction);
            }
        }

        /// <summary>
        /// Runs after every Update, so the camera follows this frame's final body position and,
        /// during focus, eases toward the speaker instead.
        /// </summary>
        private void LateUpdate()
        {
            if (!_desktopActive || gameplayCamera == null) return;
            if (_dialogueFocus)
            {
                UpdateDialogueCamera();
                return;
            }

            SnapCameraToTarget();
        }

        // Vertical Slice deliberately keeps the Stage 1 traversal state
        // single-place. The small smoothing pass in the older generalized
        // controller made walking, ledge walking, and the airborne apex read
        // as separate input modes even though they share one controller.
        private void SnapCameraToTarget()
        {
            // Example: with yaw 180, pitch 16 and the raised values, the camera is 3.65 m behind
            // the focus point along the pitched view, 0.46 m to its right, and aimed back at the
            // focus point 1.58 m above the pivot.
            Vector3 focus = transform.position + Vector3.up * cameraHeight;
            Quaternion cameraRotation = Quaternion.Euler(_pitch, _yaw, 0.0f);
            Vector3 desired = focus
                - cameraRotation * Vector3.forward * cameraDistance
                + cameraRotation * Vector3.right * cameraShoulderOffset;
            gameplayCamera.transform.position =
                ResolveCameraCollision(focus, desired);
            gameplayCamera.transform.rotation = Quaternion.LookRotation(
                focus - gameplayCamera.transform.position, Vector3.up);
            // The field of view is reset to 62 every frame, which immediately undoes the 58 eased
            // in during dialogue.
            gameplayCamera.fieldOfView = 62.0f;
            // Vertical Slice is a close third-person read, but a free camera
            // cannot safely occupy the body-sized space between its planning
            // desk and the pedestals. Hide only its own geometry in that
            // extreme close case; the backpack remains visible as retained
            // player identity/readiness.
            SetAvatarVisible(Vector3.Distance(
                gameplayCamera.transform.position, focus) >= 0.92f);
        }

        /// <summary>
        /// Casts a sphere from the target toward the desired position and returns the same
        /// direction, shortened to stop before the first blocking collider.
        /// </summary>
        private Vector3 ResolveCameraCollision(Vector3 target, Vector3 desiredPosition)
        {
            Vector3 offset = desiredPosition - target;
            float desiredDistance = offset.magnitude;
            // A zero-length offset has no direction to cast along, so the desired point is
            // returned unchanged.
            if (desiredDistance <= 0.001f) return desiredPosition;
            Vector3 direction = offset / desiredDistance;
            int hitCount = Physics.SphereCastNonAlloc(
                target, cameraCollisionRadius, direction,
                _cameraHits, desiredDistance,
                ~LayerMask.GetMask("Ignore Raycast"), QueryTriggerInteraction.Ignore);
            // Each hit pulls the camera to 0.12 m before it, but never nearer than 0.45 m.
            // Example: a wall hit at 1.0 m gives 0.88 m, and a hit at 0.5 m gives 0.45 m.
            float safeDistance = desiredDistance;
            for (int index = 0; index < hitCount; ++index)
            {
                RaycastHit hit = _cameraHits[index];
                if (hit.collider == null) continue;
                Transform hitTransform = hit.transform;
                // Hits on this player's own hierarchy, including the avatar, are ignored so the
                // body does not push the camera in.
                if (hitTransform.IsChildOf(transform)) continue;
                safeDistance = Mathf.Min(
                    safeDistance, Mathf.Max(0.45f, hit.distance - 0.12f));
            }
            return target + direction * safeDistance;
        }

        private void CacheInteractionNodes()
        {
            _interactionNodes.Clear();
            _interactionNodes.AddRange(FindObjectsByType<CoolRankInteractionNode>(
                FindObjectsSortMode.None));
        }

        /// <summary>
        /// Picks the nearest usable node within interactionRadius on the horizontal plane that is
        /// not behind the camera's view, then updates the highlight, ring and ambient-join flag.
        /// </summary>
        private void RefreshInteractionTarget()
        {
            CoolRankInteractionNode candidate = null;
            float bestDistance = interactionRadius;
            Vector3 source = transform.position;
            Vector3 forward = gameplayCamera.transform.forward;
            forward.y = 0.0f;
            // Height is dropped so the facing test ignores pitch. If the camera looks straight
            // down, the vector normalizes to zero and every node passes the facing test.
            forward.Normalize();

            foreach (CoolRankInteractionNode node in _interactionNodes)
            {
                if (node == null) continue;
                if (_scenario != null && !_scenario.CanInteract(node)) continue;
                Vector3 deltaToNode =
                    node.InteractionPosition - source;
                deltaToNode.y = 0.0f;
                float distance = deltaToNode.magnitude;
                // Each accepted node shrinks the radius to its own distance, so the closest one
                // wins. Equal distances go to the later node in the list. A node at the player's
                // exact position is skipped because it has no direction.
                if (distance > bestDistance || distance <= 0.001f) continue;
                Vector3 direction = deltaToNode / distance;
                // A dot product below -0.15 means the node lies more than about 98.6 degrees from
                // the camera's horizontal forward.
                if (Vector3.Dot(forward, direction) < -0.15f) continue;
                candidate = node;
                bestDistance = distance;
            }

            _canJoinAmbient = _socialDirector != null
                && _socialDirector.CanLearnerJoin(transform.position);
            SetInteractionTarget(candidate);
        }

        /// <summary>
        /// Does nothing when the target is unchanged. Otherwise it moves the highlight from the old
        /// node to the new one and redraws or hides the ring.
        /// </summary>
        private void SetInteractionTarget(CoolRankInteractionNode target)
        {
            if (_nearbyInteraction == target) return;
            if (_nearbyInteraction != null) _nearbyInteraction.SetHighlighted(false);
            _nearbyInteraction = target;
            if (_nearbyInteraction != null) _nearbyInteraction.SetHighlighted(true);
            UpdateGoalRing();
        }

        private void ClearInteractionTarget()
        {
            SetInteractionTarget(null);
        }

        /// <summary>
        /// Expects a non-null target. Clearing the scan target first hides the ring and the old
        /// highlight before the speaker is highlighted and marked as talking.
        /// </summary>
        private void BeginDialogueFocus(CoolRankInteractionNode target)
        {
            ClearInteractionTarget();
            _dialogueTarget = target;
            _dialogueFocus = true;
            _sawPerspectivePrompt = false;
            _dialogueTarget.SetHighlighted(true);
            _dialogueTarget.SetTalking(true);
            SetAvatarVisible(true);
            // The scenario HUD is opened here. Update then keeps the player frozen until Escape or
            // the end of the summary releases focus.
            _scenario?.SetHudVisible(true);

            // Halt the player and orient toward the speaker for the same
            // diegetic handoff a learner expects from social presence.
            Vector3 toTarget = _dialogueTarget.InteractionPosition - transform.position;
            toTarget.y = 0.0f;
            if (toTarget.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            }
        }

        /// <summary>
        /// Bypasses the distance and facing checks. The first node with an ordinally equal id
        /// decides the result: false when the scenario refuses it or when no id matches.
        /// </summary>
        public bool TryActivateInteractionById(string interactionId)
        {
            foreach (CoolRankInteractionNode node in _interactionNodes)
            {
                if (node == null
                    || !StringComparer.Ordinal.Equals(node.InteractionId, interactionId)) continue;
                if (_scenario != null && !_scenario.CanInteract(node)) return false;
                ActivateInteraction(node);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stakeholders enter dialogue focus before Activate runs. Other kinds are activated and
        /// then rescanned at once, so the highlight and prompt do not wait for the next 0.08 s
        /// scan.
        /// </summary>
        private void ActivateInteraction(CoolRankInteractionNode selected)
        {
            if (selected == null) return;
            if (selected.Kind == CoolRankInteractionKind.Stakeholder)
            {
                BeginDialogueFocus(selected);
            }
            selected.Activate();
            if (selected.Kind != CoolRankInteractionKind.Stakeholder)
            {
                RefreshInteractionTarget();
            }
        }

        /// <summary>
        /// Clears the talking and highlight state on the speaker and restores the normal shoulder
        /// camera in the same frame.
        /// </summary>
        private void EndDialogueFocus()
        {
            if (_dialogueTarget != null)
            {
                _dialogueTarget.SetTalking(false);
                _dialogueTarget.SetHighlighted(false);
            }
            _dialogueTarget = null;
            _dialogueFocus = false;
            _sawPerspectivePrompt = false;
            // Return directly to third-person without a position/yaw lerp
            // pass. The former brief yaw transition read as a spontaneous
            // rotation after the briefing had already closed.
            SnapCameraToTarget();
        }

        /// <summary>
        /// Eases the camera to a point behind and to the right of the speaker, measured from the
        /// player's head. Focus ends if the speaker object is gone.
        /// </summary>
        private void UpdateDialogueCamera()
        {
            if (_dialogueTarget == null)
            {
                EndDialogueFocus();
                return;
            }

            // Station 02 speakers are compact carried toys. Their authoritative
            // bubble anchor keeps the learner's over-the-shoulder conversation
            // centered on the person rather than on the carrier's feet.
            Vector3 playerHead = transform.position + Vector3.up * 1.40f;
            // By default the camera aims 0.35 m above the speaker's interaction point.
            Vector3 speakerFocus = _dialogueTarget.InteractionPosition
                + Vector3.up * 0.35f;
            if (CoolRankVerticalSliceController.IsStage02Scene)
            {
                ToyCharacterVisual speakerVisual = _dialogueTarget
                    .GetComponentInChildren<ToyCharacterVisual>();
                if (speakerVisual != null)
                {
                    speakerFocus = speakerVisual.BubbleAnchor
                        - Vector3.up * 0.22f;
                }
            }
            Vector3 toTarget = speakerFocus - playerHead;
            toTarget.y = 0.0f;
            Vector3 facing = toTarget.sqrMagnitude > 0.001f
                ? toTarget.normalized : transform.forward;
            // Crossing up with the facing direction gives the horizontal right-hand direction, so
            // the camera sits 1.9 m back along the facing, 0.65 m to the right and 0.28 m up from
            // the speaker focus.
            Vector3 right = Vector3.Cross(Vector3.up, facing);
            Vector3 desired = speakerFocus - facing * 1.9f
                + right * 0.65f + Vector3.up * 0.28f;
            desired = ResolveCameraCollision(playerHead, desired);

            // Exponential smoothing that is independent of frame rate. At 60 frames per second t ≈
            // 1 − e^(−0.133) ≈ 0.125, and at 30 frames per second about 0.23. Unscaled time keeps
            // it moving while the game is paused.
            float t = 1.0f - Mathf.Exp(-8.0f * Time.unscaledDeltaTime);
            gameplayCamera.transform.position = Vector3.Lerp(
                gameplayCamera.transform.position, desired, t);
            // Keep the body available for proximity, while perspective
            // separation suppresses a rigid avatar sliding across the screen.
            SetAvatarVisible(Vector3.Distance(
                gameplayCamera.transform.position, playerHead) > 1.2f);
            // The aim direction is turned 18 degrees about the vertical axis, so the speaker sits
            // off the centre of the frame instead of dead centre.
            Quaternion target = Quaternion.LookRotation(
                Quaternion.AngleAxis(-18.0f, Vector3.up)
                    * (speakerFocus - gameplayCamera.transform.position).normalized,
                Vector3.up);
            gameplayCamera.transform.rotation = Quaternion.Slerp(
                gameplayCamera.transform.rotation, target, t);
            // Eased toward 58 with the same factor. SnapCameraToTarget snaps it back to 62 when
            // focus ends.
            gameplayCamera.fieldOfView = Mathf.Lerp(
                gameplayCamera.fieldOfView, 58.0f, t);
        }

        /// <summary>
        /// Builds one hidden, world-space loop of 48 points. The material is only assigned when the
        /// Sprites/Default shader can be found.
        /// </summary>
        private void BuildGoalRing()
        {
            var ring = new GameObject("Context Interaction Goal Ring");
            _goalRing = ring.AddComponent<LineRenderer>();
            _goalRing.loop = true;
            _goalRing.useWorldSpace = true;
            _goalRing.positionCount = 48;
            _goalRing.startWidth = 0.035f;
            _goalRing.endWidth = 0.035f;
            _goalRing.startColor = new Color(0.20f, 0.95f, 1.0f, 0.95f);
            _goalRing.endColor = _goalRing.startColor;
            var ringShader = Shader.Find("Sprites/Default");
            if (ringShader != null)
            {
                _goalRingMaterial = new Material(ringShader)
                {
                    name = "Sytedex Goal Ring Runtime"
                };
                _goalRing.material = _goalRingMaterial;
            }
            _goalRing.enabled = false;
        }

        /// <summary>
        /// Shows the ring only while a node is targeted and redraws it around that node.
        /// </summary>
        private void UpdateGoalRing()
        {
            if (_goalRing == null) return;
            _goalRing.enabled = _nearbyInteraction != null;
            if (_nearbyInteraction == null) return;

            // The ring is centred on the node's transform rather than its InteractionPosition, and
            // is laid flat at world height 0.035 regardless of the floor height.
            Vector3 center = _nearbyInteraction.transform.position;
            center.y = 0.035f;
            float radius = _nearbyInteraction.Kind == CoolRankInteractionKind.Stakeholder
                ? 0.52f : 0.68f;
            for (int index = 0; index < _goalRing.positionCount; ++index)
            {
                // The 48 points are 7.5 degrees apart, and loop = true closes the last segment
                // back to the first.
                float angle = index / (float)_goalRing.positionCount * Mathf.PI * 2.0f;
                _goalRing.SetPosition(index, center + new Vector3(
                    Mathf.Cos(angle) * radius, 0.0f, Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Draws the walkthrough caption in the top-left corner and the interaction prompt near the
        /// bottom centre, both scaled with screen size.
        /// </summary>
        private void OnGUI()
        {
            if (_walkthroughActive && !string.IsNullOrEmpty(_walkthroughCaption))
            {
                EnsurePromptResources();
                // Scale follows the tighter of the two screen axes against 1600×900, clamped to
                // 0.75..1.4. For example, 1920×1080 gives 1.2 and 1280×720 gives 0.8.
                float captionScale = Mathf.Clamp(Mathf.Min(
                    Screen.width / 1600.0f,
                    Screen.height / 900.0f), 0.75f, 1.4f);
                var captionRect = new Rect(
                    34.0f * captionScale, 32.0f * captionScale,
                    530.0f * captionScale, 58.0f * captionScale);
                GUI.DrawTexture(captionRect, _promptBackground);
                _promptStyle.fontSize = Mathf.RoundToInt(21.0f * captionScale);
                LocalizedGUI.Label(captionRect, _walkthroughCaption, _promptStyle);
            }
            // The prompt is hidden when there is nothing to act on or while the mission HUD is
            // open.
            if (!_desktopActive
                || ((_nearbyInteraction == null && !_canJoinAmbient)
                    || (_scenario != null && _scenario.IsHudVisible)))
            {
                return;
            }
            EnsurePromptResources();

            float scale = Mathf.Clamp(Mathf.Min(
                Screen.width / 1600.0f, Screen.height / 900.0f), 0.75f, 1.4f);
            float width = 560.0f * scale;
            float height = 68.0f * scale;
            var rect = new Rect(
                (Screen.width - width) * 0.5f,
                Screen.height - height - 44.0f * scale,
                width, height);
            GUI.DrawTexture(rect, _promptBackground);
            // Label priority is the ambient join label, then the scenario's prompt for the node,
            // then the node's display name in upper case.
            string action = _canJoinAmbient && _socialDirector != null
                ? _socialDirector.LearnerJoinLabel
                : _scenario != null
                    ? _scenario.InteractionPromptFor(_nearbyInteraction)
                    : _nearbyInteraction.DisplayName.ToUpperInvariant();
            _promptStyle.fontSize = Mathf.RoundToInt(24.0f * scale);
            LocalizedGUI.Label(rect, $"[ E ]   {action}", _promptStyle);
        }

        /// <summary>
        /// Builds the 1×1 background texture and the label style on first use. The style is made
        /// inside OnGUI because GUI.skin is only available there.
        /// </summary>
        private void EnsurePromptResources()
        {
            if (_promptBackground == null)
            {
                // HideAndDontSave keeps the runtime texture out of the hierarchy and out of saved
                // scenes. OnDestroy destroys it explicitly.
                _promptBackground = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                {
                    name = "Sytedex Interaction Prompt",
                    hideFlags = HideFlags.HideAndDontSave
                };
                _promptBackground.SetPixel(
                    0, 0, new Color(0.02f, 0.09f, 0.12f, 0.86f));
                _promptBackground.Apply();
            }
            if (_promptStyle == null)
            {
                _promptStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(0.96f, 0.82f, 0.38f) }
                };
            }
        }

    /// <summary>
    /// Clears highlight and talking state on any node still marked, and destroys the ring object,
    /// its material and the prompt texture created at runtime.
    /// </summary>
    private void OnDestroy()
        {
            if (_nearbyInteraction != null) _nearbyInteraction.SetHighlighted(false);
            if (_dialogueTarget != null)
            {
                _dialogueTarget.SetHighlighted(false);
                _dialogueTarget.SetTalking(false);
            }
            if (_goalRing != null) Destroy(_goalRing.gameObject);
            if (_goalRingMaterial != null) Destroy(_goalRingMaterial);
            if (_promptBackground != null) Destroy(_promptBackground);
        }

        // Drive the visible legs, not only locomotion state: standing clips
        // must settle to zero, walking below the run threshold still gets a
        // smooth in-between gait, and the title's Mixamo forward-locomotion
        // clips contribute authored arm swing through its root-preserving
        // stepping layer while the controller remains responsible for world
        // movement.
        private void SetAnimationSpeed(float speed)
        {
            // The damping of 0.12 s smooths changes to the Speed parameter, so toggling input does
            // not pop between poses.
            if (_animator != null)
            {
                _animator.SetFloat("Speed", speed, 0.12f, Time.deltaTime);
            }
        }

        /// <summary>
        /// Writes the gait blend, playback speed and optional cadence parameters together. The
        /// controller moves the body, and this only shapes the animation.
        /// </summary>
        private void SetLocomotionAnimation(
            float speed,
            float cadence,
            float physicalSpeed)
        {
            SetAnimationSpeed(speed);
            if (_animator != null && !_jumpInProgress)
            {
                // The forward walk and travel clips carry only ~8 cm of
                // removed pelvic advance per cycle. Instead of separately
                // playing the Mixamo root's full Z travel for another 14%,
                // play the hips-removed source clip at a modest speed-
                // matched physical cadence while preserving its animated Y
                // bounce. This avoids both a root-motion/Character-Controller
                // double walk and a selectable/rendered avatar clone while
                // avoiding a collapsed-foot turbo. The 1.0 floor still keeps
                // authored cadence 0.87 above the 3.2 m/s Walk threshold, so
                // Run never begins from a slower visual gait.
                _animator.speed = Mathf.Clamp(physicalSpeed / 5.4f, 1f, 1.25f);
            }
            if (_animator != null && _hasMotionSpeedParameter)
            {
                // Procedural reference clips receive additional cadence from
                // their shared MotionSpeed blend branch. Native RP clips have
                // no matching state key and therefore no ghost parameter.
                _animator.SetFloat(
                    "MotionSpeed",
                    cadence,
                    0.10f,
                    Time.deltaTime);
            }
            if (_animator != null && _hasMoveSpeedParameter)
            {
                _animator.SetFloat(
                    "MoveSpeed", physicalSpeed, 0.08f, Time.deltaTime);
            }
        }

        /// <summary>
        /// A linear search of the controller's parameters. Used so optional parameters are not
        /// written when the controller lacks them, which Unity would otherwise report as missing.
        /// </summary>
        private static bool HasAnimatorParameter(
            Animator animator, string parameterName)
        {
            if (animator == null) return false;
            foreach (AnimatorControllerParameter parameter in
                animator.parameters)
            {
                if (parameter.name == parameterName) return true;
            }
            return false;
        }

        /// <summary>
        /// Records the jump start in unscaled time, resets the playback speed and cross-fades
        /// straight into JumpStart.
        /// </summary>
        private void BeginJumpAnimation()
        {
            _jumpInProgress = true;
            _jumpLoopPlayed = false;
            _jumpStartedAt = Time.unscaledTime;
            if (_animator == null) return;
            // Jump start/apex/land keep their authored timing; do not let
            // horizontal movement cadence scale the takeoff and impact.
            _animator.speed = 1f;

            // The trigger is cleared again after the direct cross-fade so it cannot stay set and
            // fire a later transition.
            _animator.ResetTrigger("Jump");
            _animator.SetTrigger("Jump");
            _animator.SetBool("Grounded", false);
            _animator.CrossFadeInFixedTime("JumpStart", 0.06f);
            _animator.ResetTrigger("Jump");
        }

        /// <summary>
        /// Keeps Grounded current on every call, then, during a jump, moves from the takeoff clip
        /// to the airborne loop and hands off to locomotion or a landing on the frame contact
        /// returns.
        /// </summary>
        private void UpdateJumpAnimation(
            bool wasGrounded, bool grounded, bool hasMoveInput, bool running)
        {
            if (_animator == null) return;
            _animator.SetBool("Grounded", grounded);
            if (!_jumpInProgress) return;

            // Keep the launch frame for a minimum beat so upward velocity does
            // not immediately replace takeoff with a full-amplitude fall pose.
            if (!grounded && !_jumpLoopPlayed
                && Time.unscaledTime - _jumpStartedAt >= 0.18f)
            {
                _jumpLoopPlayed = true;
                _animator.CrossFadeInFixedTime("JumpLoop", 0.08f);
            }

            if (grounded && !wasGrounded)
            {
                // Landing while holding direction at more than 0.3 m/s (0.09 squared) blends
                // straight back into locomotion. Otherwise the body stops, a 0.18 s landing lock
                // starts and JumpLand plays.
                if (hasMoveInput && _planarVelocity.sqrMagnitude > 0.09f)
                {
                    _animator.CrossFadeInFixedTime(
                        "Locomotion", running ? 0.08f : 0.11f);
                }
                else
                {
                    // No landing translation remains queued after the state is
                    // handed to Idle; held direction should resume walking.
                    _planarVelocity = Vector3.zero;
                    _landingLockUntil = Time.unscaledTime + 0.18f;
                    _animator.CrossFadeInFixedTime("JumpLand", 0.05f);
                }
                _jumpInProgress = false;
            }
        }

        /// <summary>
        /// Runs every LateUpdate and looks up the toy visual each time. When a built, enabled toy
        /// visual exists, skinned meshes stay hidden even when visible is true, and other renderers
        /// follow the flag.
        /// </summary>
        private void SetAvatarVisible(bool visible)
        {
            // A ready toy avatar owns the character visual. Keeping the
            // procedural avatar's meshes hidden avoids doubled skeletal bodies
            // once Vertical Slice achieves its product identity.
            ToyCharacterVisual toy = playerAvatar != null
                ? playerAvatar.GetComponentInChildren<ToyCharacterVisual>()
                : null;
            bool toyReady = toy != null && toy.enabled && toy.IsBuilt;
            foreach (Renderer renderer in _avatarRenderers)
            {
                if (renderer == null) continue;
                // Example: a request to show with a ready toy hides a SkinnedMeshRenderer but
                // shows a MeshRenderer. A request to hide hides both.
                bool shouldShow = visible
                    && !(toyReady && renderer is SkinnedMeshRenderer);
                renderer.enabled = shouldShow;
            }
        }

        /// <summary>
        /// Plays a fixed tour: a caption is set, the body walks between fixed floor points with
        /// timed pauses, the HUD is shown again at the end, and the application quits.
        /// </summary>
        private IEnumerator RunRecordedWalkthrough()
        {
            _walkthroughActive = true;
            // The mission HUD intentionally reopens before the learner's
            // first movement. A demonstration that begins immediately can
            // record an inert orientation scene, so expose the visible
            // mission briefing first, arm the walker, and then close that
            // modal surface before the authored campus tour.
            _walkthroughCaption = "SYTEDEX VR  //  AI ETHICS LEARNING WALKTHROUGH";
            // Realtime waits ignore timeScale, so the tour keeps its timing even when the game is
            // paused.
            yield return new WaitForSecondsRealtime(3.0f);
            _scenario?.SetHudVisible(false);
            yield return WalkthroughPause(
                "COMMONS  //  GENERATIVE AGENTS & SHARED EVIDENCE", 3.0f);
            yield return WalkTo(new Vector3(-3.6f, 0.0f, -0.2f), 2.15f);
            yield return WalkTo(new Vector3(-1.2f, 0.0f, 2.8f), 2.15f);
            yield return WalkthroughPause(
                "AMBIENT AGENT ENCOUNTER  //  SPEECH BUBBLES", 5.0f);
            yield return WalkTo(new Vector3(-4.65f, 0.0f, 5.05f), 2.15f);
            yield return WalkthroughPause("CORRIDOR  //  NPC ROUTES ARE RANDOMIZED PER SESSION", 2.0f);
            yield return WalkTo(new Vector3(-5.25f, 0.0f, 7.15f), 2.05f);
            yield return WalkTo(new Vector3(-5.25f, 0.0f, 9.45f), 1.7f);
            yield return WalkthroughPause(
                "RESIDENT OFFICE  //  PROXIMITY GREETING", 4.0f);
            yield return WalkTo(new Vector3(-5.25f, 0.0f, 7.15f), 1.9f);
            yield return WalkTo(new Vector3(-1.75f, 0.0f, 6.75f), 2.15f);
            yield return WalkTo(new Vector3(-1.75f, 0.0f, 9.45f), 1.7f);
            yield return WalkthroughPause(
                "OPERATIONS OFFICE  //  SIT, WORK, STAND & GREET", 4.0f);
            yield return WalkTo(new Vector3(-1.75f, 0.0f, 6.75f), 1.9f);
            yield return WalkTo(new Vector3(-7.7f, 0.0f, 6.65f), 2.3f);
            yield return WalkthroughPause("PANTRY  //  UNSCRIPTED NPC VISITS", 4.0f);
            yield return WalkTo(new Vector3(-4.65f, 0.0f, 5.05f), 2.2f);
            yield return WalkTo(new Vector3(1.75f, 0.0f, 6.75f), 2.3f);
            yield return WalkTo(new Vector3(1.75f, 0.0f, 9.45f), 1.7f);
            yield return WalkthroughPause(
                "AI ENGINEER OFFICE  //  DISTINCT DESKTERIOR", 4.0f);
            yield return WalkTo(new Vector3(1.75f, 0.0f, 6.75f), 1.9f);
            yield return WalkTo(new Vector3(4.75f, 0.0f, 5.05f), 2.2f);
            yield return WalkTo(new Vector3(5.25f, 0.0f, 9.45f), 2.05f);
            yield return WalkthroughPause(
                "OMBUDSPERSON OFFICE  //  APPEAL & REDRESS", 4.0f);
            yield return WalkTo(new Vector3(4.75f, 0.0f, 5.05f), 2.15f);
            yield return WalkTo(new Vector3(0.0f, 0.0f, 0.5f), 2.35f);
            _walkthroughCaption = "MISSION HUD  //  REASONING TRACE & PERSPECTIVE REVISION";
            _scenario?.SetHudVisible(true);
            // Holds the idle pose for the final six seconds with the HUD open.
            SetAnimationSpeed(0.0f);
            yield return new WaitForSecondsRealtime(6.0f);
            // Unity ignores Application.Quit in the editor, so the tour there simply ends here.
            Application.Quit();
        }

        /// <summary>
        /// Sets the caption and lets the Speed parameter settle to 0 for the given real-time
        /// duration.
        /// </summary>
        private IEnumerator WalkthroughPause(string caption, float seconds)
        {
            _walkthroughCaption = caption;
            SetAnimationSpeed(0.0f);
            yield return new WaitForSecondsRealtime(seconds);
        }

        /// <summary>
        /// Moves one frame at a time toward a floor point at the given speed and yields until the
        /// body is within 0.08 m horizontally.
        /// </summary>
        private IEnumerator WalkTo(Vector3 destination, float speed)
        {
            // The destination has Y = 0 and the body's height is zeroed before comparing, so only
            // horizontal distance decides arrival.
            while (Vector3.Distance(
                       new Vector3(transform.position.x, 0.0f, transform.position.z),
                       destination) > 0.08f)
            {
                Vector3 delta = destination - transform.position;
                delta.y = 0.0f;
                // Each step is capped at the remaining distance, so the last frame lands on the
                // point instead of overshooting.
                float step = Mathf.Min(speed * Time.unscaledDeltaTime, delta.magnitude);
                Vector3 heading = delta.normalized;
                if (heading.sqrMagnitude > 0.001f)
                {
                    // Easing the yaw toward the heading turns the shoulder camera with the walk,
                    // because SnapCameraToTarget still runs in LateUpdate.
                    _yaw = Mathf.LerpAngle(
                        _yaw,
                        Quaternion.LookRotation(heading).eulerAngles.y,
                        6.0f * Time.unscaledDeltaTime);
                    transform.rotation = Quaternion.Slerp(
                        transform.rotation,
                        Quaternion.LookRotation(heading),
                        10.0f * Time.unscaledDeltaTime);
                    // Scripted walkthrough movement is horizontal and queried
                    // against a floor at Y=0. Do not inherit the desktop
                    // controller's ordinary-CC gravity hold: on the elevated
                    // issue16 stage that would command a permanent downward
                    // move toward board level and cause thousands of contact
                    // errors while each encounter freezes the narrative.
                    _characterController.Move(
                        heading * step + Vector3.down * 0.02f);
                }
                // Speeds of 4 m/s or more use run blend values and slower speeds use walk values.
                // Every call in the tour uses 2.35 m/s or less, so it always walks.
                SetLocomotionAnimation(
                    speed >= 4.0f ? 1.65f : 0.92f,
                    speed >= 4.0f ? 1.12f : 1.02f,
                    speed);
                yield return null;
            }
            // The blend is set to zero on arrival, so pauses play idle.
            SetLocomotionAnimation(0.0f, 1.0f, 0.0f);
        }

        /// <summary>
        /// Drives fixed walk and run passes and a jump, measures distances, animator states and
        /// foot slip, logs the results, writes a CSV trace, and quits.
        /// </summary>
        private IEnumerator RunLocomotionDiagnostic()
        {
            _locomotionDiagnosticActive = true;
            Application.runInBackground = true;
            // This diagnostic advances one scripted displacement per rendered
            // frame. The former deltaTime capture froze if the hidden maximized
            // Player stopped receiving its frame callback and reported the
            // resulting absence of displacement as a release defect. A fixed
            // 60 FPS schedule yields an equal gait-cycle sample window on the
            // clean Linux Player, editor host, and the available macOS display
            // and cannot change the interactive controller cadence.
            Time.captureDeltaTime = 1.0f / 60.0f;
            _scenario?.SetHudVisible(false);
            // Let the finished runtime scene and its startup panels publish
            // frame zero before the diagnostic imposes a scripted gait pose.
            // Do not wait for opening effects, CoolRank title music, or
            // unrelated coroutines to become idle.
            yield return null;
            Vector3 start = transform.position;
            bool sawWalk = false;
            bool sawRun = false;
            bool sawJumpStart = false;
            bool sawJumpLoop = false;
            bool sawJumpLand = false;
            // Each animator-bone tracker is sampled against the opposite foot, so the left foot's
            // height check uses the right foot.
            var walkLeftFoot = new FootSlipTracker(
                _animator?.GetBoneTransform(HumanBodyBones.LeftFoot));
            var walkRightFoot = new FootSlipTracker(
                _animator?.GetBoneTransform(HumanBodyBones.RightFoot));
            Transform leftFoot = _animator?.GetBoneTransform(
                HumanBodyBones.LeftFoot);
            Transform rightFoot = _animator?.GetBoneTransform(
                HumanBodyBones.RightFoot);
            ToyCharacterVisual toy = playerAvatar
                .GetComponent<ToyCharacterVisual>();
            // These trackers have no transform and are fed the toy's raw foot positions through
            // SamplePosition.
            var rawWalkLeft = new FootSlipTracker(null);
            var rawWalkRight = new FootSlipTracker(null);
            var toyWalkLeft = new FootSlipTracker(toy?.LeftVisibleFoot);
            var toyWalkRight = new FootSlipTracker(toy?.RightVisibleFoot);
            var rawRunLeft = new FootSlipTracker(null);
            var rawRunRight = new FootSlipTracker(null);
            var toyRunLeft = new FootSlipTracker(toy?.LeftVisibleFoot);
            var toyRunRight = new FootSlipTracker(toy?.RightVisibleFoot);
            // Defaults to 1.2. A supplied value is clamped by CommandLineFloat to 0.25..5.
            float diagnosticWalkCadence = CommandLineFloat(
                "-sytedex-walk-cadence", 1.2f);
            // Repeat wraps the phase into 0..1, for example 1.5 becomes 0.5.
            float diagnosticPhase = Mathf.Repeat(
                CommandLineFloat("-sytedex-gait-phase", 0f), 1f);
            // The header has 17 columns: gait, seconds, and X, Y and Z for the root, the two raw
            // feet and the two visible feet, matching AppendMotionSample.
            var motionTrace = new StringBuilder(
                "phase,seconds,rootX,rootY,rootZ,rawLeftX,rawLeftY,rawLeftZ,"
                + "rawRightX,rawRightY,rawRightZ,leftX,leftY,leftZ,"
                + "rightX,rightY,rightZ\n");
            // With the controller disabled, the walk and run passes write the transform directly
            // and pass through colliders, so obstacles cannot shorten the measured distance.
            _characterController.enabled = false;
            transform.position = new Vector3(-1.75f, start.y, 6.75f);
            transform.rotation = Quaternion.LookRotation(Vector3.right);
            Vector3 walkStart = transform.position;
            SetLocomotionAnimation(0.92f, diagnosticWalkCadence, walkSpeed);
            // The gait cycle and content presentation update both land after
            // the phase is first committed. Discard those settling samples so
            // the walk and run gates measure the final supporting frames.
            for (int settle = 0; settle < 39; ++settle) yield return null;
            // Playing the state at the chosen normalized phase and then updating with zero time
            // fixes the starting pose before sampling begins.
            _animator.Play("Locomotion", 0, diagnosticPhase);
            _animator.Update(0.0f);
            toy?.ResetFootContacts();
            float walkElapsed = 0.0f;
            // 240 frames at 1/60 s simulate 4 s, so the expected walk distance is 3.2 × 4 = 12.8 m
            // at the default speed.
            for (int frame = 0; frame < 240; ++frame)
            {
                float frameSeconds = Time.deltaTime;
                walkElapsed += frameSeconds;
                transform.position += Vector3.right
                    * walkSpeed * frameSeconds;
                SetLocomotionAnimation(
                    0.92f, diagnosticWalkCadence, walkSpeed);
                yield return null;
                // Sampling after the yield reads the pose the animator produced for the frame just
                // advanced.
                walkLeftFoot.Sample(
                    transform.position.y, rightFoot, frameSeconds);
                walkRightFoot.Sample(
                    transform.position.y, leftFoot, frameSeconds);
                if (toy != null)
                {
                    rawWalkLeft.SamplePosition(
                        toy.RawLeftFootWorld, transform.position.y,
                        toy.RawRightFootWorld, frameSeconds);
                    rawWalkRight.SamplePosition(
                        toy.RawRightFootWorld, transform.position.y,
                        toy.RawLeftFootWorld, frameSeconds);
                    toyWalkLeft.Sample(
                        transform.position.y, toy.RightVisibleFoot,
                        frameSeconds);
                    toyWalkRight.Sample(
                        transform.position.y, toy.LeftVisibleFoot,
                        frameSeconds);
                    AppendMotionSample(
                        motionTrace, "walk", walkElapsed, toy);
                }
                // MoveSpeed is damped toward walkSpeed, so this counts walking only once it has
                // risen above 1.4.
                sawWalk |= AnimatorIsOrTransitioningTo("Locomotion")
                    && (!_hasMoveSpeedParameter
                        || _animator.GetFloat("MoveSpeed") > 1.4f);
            }
            float walkDistance = Vector3.Distance(
                walkStart, transform.position);

            // The run starts from the original spawn point, not from where the walk ended.
            transform.position = start;
            yield return null;
            Vector3 runStart = transform.position;
            SetLocomotionAnimation(1.65f, 1.25f, runSpeed);
            for (int settle = 0; settle < 24; ++settle) yield return null;
            _animator.Play("Locomotion", 0, diagnosticPhase);
            _animator.Update(0.0f);
            toy?.ResetFootContacts();
            var runLeftFoot = new FootSlipTracker(
                _animator?.GetBoneTransform(HumanBodyBones.LeftFoot));
            var runRightFoot = new FootSlipTracker(
                _animator?.GetBoneTransform(HumanBodyBones.RightFoot));
            float runElapsed = 0.0f;
            // At runSpeed 6.6, 240 frames of 1/60 s should cover 26.4 m.
            for (int frame = 0; frame < 240; ++frame)
            {
                float frameSeconds = Time.deltaTime;
                runElapsed += frameSeconds;
                transform.position += Vector3.right
                    * runSpeed * frameSeconds;
                SetLocomotionAnimation(1.65f, 1.25f, runSpeed);
                yield return null;
                runLeftFoot.Sample(
                    transform.position.y, rightFoot, frameSeconds);
                runRightFoot.Sample(
                    transform.position.y, leftFoot, frameSeconds);
                if (toy != null)
                {
                    rawRunLeft.SamplePosition(
                        toy.RawLeftFootWorld, transform.position.y,
                        toy.RawRightFootWorld, frameSeconds);
                    rawRunRight.SamplePosition(
                        toy.RawRightFootWorld, transform.position.y,
                        toy.RawLeftFootWorld, frameSeconds);
                    toyRunLeft.Sample(
                        transform.position.y, toy.RightVisibleFoot,
                        frameSeconds);
                    toyRunRight.Sample(
                        transform.position.y, toy.LeftVisibleFoot,
                        frameSeconds);
                    AppendMotionSample(
                        motionTrace, "run", runElapsed, toy);
                }
                // Counts running only once the damped MoveSpeed exceeds 4.6.
                sawRun |= AnimatorIsOrTransitioningTo("Locomotion")
                    && (!_hasMoveSpeedParameter
                        || _animator.GetFloat("MoveSpeed") > 4.6f);
            }
            float runDistance = Vector3.Distance(
                runStart, transform.position);

            // The controller is re-enabled so the jump goes through real collision and grounding.
            transform.position = start;
            _characterController.enabled = true;
            float launchY = transform.position.y;
            float peakY = launchY;
            // A local vertical velocity is used here, with the same takeoff formula as Update,
            // independent of _verticalVelocity.
            float jumpVelocity = Mathf.Sqrt(2.0f * gravityStrength * jumpHeight);
            // Keep the desired landing direction in progress through contact,
            // matching the minimum oblique/running jump contract.
            _planarVelocity = Vector3.back * walkSpeed;
            BeginJumpAnimation();
            // The jump is limited to 3 s of real time, so the diagnostic cannot hang if the body
            // never lands.
            float until = Time.realtimeSinceStartup + 3.0f;
            bool diagnosticWasGrounded = true;
            do
            {
                // The step is capped at 1/30 s so a long real frame cannot push the body through
                // the floor in a single move.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 1.0f / 30.0f);
                jumpVelocity -= gravityStrength * dt;
                _characterController.Move((_planarVelocity
                    + Vector3.up * jumpVelocity) * dt);
                peakY = Mathf.Max(peakY, transform.position.y);
                bool groundedNow = _characterController.isGrounded;
                UpdateJumpAnimation(
                    diagnosticWasGrounded, groundedNow, false, false);
                diagnosticWasGrounded = groundedNow;
                yield return null;
                if (_animator != null)
                {
                    var state = _animator.GetCurrentAnimatorStateInfo(0);
                    sawJumpStart |= state.IsName("JumpStart")
                        || AnimatorIsOrTransitioningTo("JumpStart");
                    sawJumpLoop |= state.IsName("JumpLoop")
                        || AnimatorIsOrTransitioningTo("JumpLoop");
                    sawJumpLand |= state.IsName("JumpLand")
                        || AnimatorIsOrTransitioningTo("JumpLand");
                }
            }
            // The loop continues while the body is still rising or not yet grounded.
            while (Time.realtimeSinceStartup < until
                   && (jumpVelocity > 0.0f
                       || !_characterController.isGrounded));

            // After contact ownership returns to Locomotion, zero the state
            // machine's consumed horizontal velocity. This distinguishes a
            // brief landing transition from continued planar slide.
            UpdateJumpAnimation(false, true, false, false);
            SetLocomotionAnimation(0.0f, 1.0f, 0.0f);
            Vector3 landingPosition = transform.position;
            // Either a landing inside the loop or the forced call above takes the no-input landing
            // branch and zeroes _planarVelocity, so these 30 frames should only apply the 0.02 m
            // downward hold.
            for (int frame = 0; frame < 30; ++frame)
            {
                float dt = Mathf.Min(Time.unscaledDeltaTime, 1.0f / 30.0f);
                // Apply a small slope-contact gravity hold while proving
                // that the resolved landing pose itself remains stationary.
                _characterController.Move(
                    _planarVelocity * dt + Vector3.down * 0.02f);
                yield return null;
                sawJumpLand |= AnimatorIsOrTransitioningTo("JumpLand");
            }
            // Horizontal and vertical drift after landing both count. Under 0.08 m is reported as
            // stable.
            float landingSlide = Vector3.Distance(
                landingPosition, transform.position);

            // Each gait reports the worse of its two feet.
            float walkSlip = Mathf.Max(
                walkLeftFoot.MaximumSlip,
                walkRightFoot.MaximumSlip);
            float runSlip = Mathf.Max(
                runLeftFoot.MaximumSlip,
                runRightFoot.MaximumSlip);
            Debug.Log(
                $"[Sytedex][LocomotionTest] walkDistance={walkDistance:F2}, "
                + $"runDistance={runDistance:F2}, jumpRise={peakY - launchY:F2}, "
                + $"walk={sawWalk}, run={sawRun}, jumpStart={sawJumpStart}, "
                + $"jumpLoop={sawJumpLoop}, jumpLand={sawJumpLand}, "
                + $"landingSlide={landingSlide:F3}, "
                + $"landingStable={landingSlide < 0.08f}, "
                + $"walkCadence={diagnosticWalkCadence:F2}, "
                + $"walkFootSlip={walkSlip:F3}, "
                + $"runFootSlip={runSlip:F3}");
            Debug.Log(
                $"[Sytedex][ToyMotion] rawWalk={Mathf.Max(rawWalkLeft.MaximumSlip, rawWalkRight.MaximumSlip):F3}, "
                + $"correctedWalk={Mathf.Max(toyWalkLeft.MaximumSlip, toyWalkRight.MaximumSlip):F3}, "
                + $"rawRun={Mathf.Max(rawRunLeft.MaximumSlip, rawRunRight.MaximumSlip):F3}, "
                + $"correctedRun={Mathf.Max(toyRunLeft.MaximumSlip, toyRunRight.MaximumSlip):F3}; "
                + $"fixedStep=60Hz; heading=travel");
            // Written to the persistent data folder, replacing any previous trace of the same
            // name.
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(
                    Application.persistentDataPath,
                    "ToyMotionDiagnostic.csv"),
                motionTrace.ToString());
            Debug.Log($"[Sytedex][ToyMotionProtocol] normalizedPhase={diagnosticPhase:F2}; samplesPerGait=240; settling=simulationFrames");

            // Setting captureDeltaTime back to 0 returns Time.deltaTime to real frame timing
            // before quitting.
            Time.captureDeltaTime = 0.0f;
            _locomotionDiagnosticActive = false;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit(0);
        }

        /// <summary>
        /// Expects a non-null toy with both visible foot transforms. The caller only invokes it
        /// inside a toy null check.
        /// </summary>
        private void AppendMotionSample(
            StringBuilder trace,
            string gait,
            float seconds,
            ToyCharacterVisual toy)
        {
            // Invariant culture keeps the decimal point as '.', so commas only ever separate
            // columns.
            trace.Append(gait)
                .Append(',')
                .Append(seconds.ToString("F5", CultureInfo.InvariantCulture));
            foreach (Vector3 value in new[]
            {
                transform.position,
                toy.RawLeftFootWorld,
                toy.RawRightFootWorld,
                toy.LeftVisibleFoot.position,
                toy.RightVisibleFoot.position
            })
            {
                trace.AppendFormat(
                    CultureInfo.InvariantCulture,
                    ",{0:F5},{1:F5},{2:F5}",
                    value.x,
                    value.y,
                    value.z);
            }
            trace.AppendLine();
        }

        /// <summary>
        /// True when layer 0 is already in the named state or is transitioning into it, so a state
        /// reached only during a blend is still counted.
        /// </summary>
        private bool AnimatorIsOrTransitioningTo(string stateName)
        {
            if (_animator == null) return false;
            AnimatorStateInfo current = _animator.GetCurrentAnimatorStateInfo(0);
            if (current.IsName(stateName)) return true;
            return _animator.IsInTransition(0)
                   && _animator.GetNextAnimatorStateInfo(0).IsName(stateName);
        }

        /// <summary>
        /// Matches whole command-line arguments, ignoring case, so "-NO-XR" counts and "-no-xr=1"
        /// does not.
        /// </summary>
        private static bool HasArgument(string target)
        {
            foreach (string value in Environment.GetCommandLineArgs())
            {
                if (string.Equals(value, target, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the value after the first occurrence of the name that parses as an
        /// invariant-culture float, clamped to 0.25..5, so "9" gives 5. The last argument is never
        /// read as a name, and the fallback is returned unclamped.
        /// </summary>
        private static float CommandLineFloat(string target, float fallback)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int index = 0; index < args.Length - 1; ++index)
            {
                if (!string.Equals(
                    args[index],
                    target,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (float.TryParse(
                    args[index + 1],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float value))
                {
                    return Mathf.Clamp(value, 0.25f, 5f);
                }
            }
            return fallback;
        }
    }
}
