/*
 * Drives a two-panel door that opens while a tracked actor stands near it and closes a set delay
 * after the last one leaves. Update scans for actors on a short timer, turns the time of the last
 * presence into an open or close target, moves a 0-to-1 open amount toward it, and places both
 * panels by blending between their closed and open local positions. A synthesized servo clip plays
 * when the direction changes. OpenNow, CloseNow and SetLocked jump the state at once, and locking
 * holds the door shut until it is unlocked.
 */
using UnityEngine;
using Sytedex.Agents;

namespace Sytedex.App
{
    // Automatic building entrance that opens for nearby actors; the door
    // motion and sound make the simulated workplace feel industrial/SciFi.
    public sealed class SciFiSlidingDoor : MonoBehaviour
    {
        [SerializeField] private Transform leftPanel;
        [SerializeField] private Transform rightPanel;
        /// <summary>
        /// Measured on the horizontal plane only, in world units from the door's pivot.
        /// </summary>
        [SerializeField] private float detectionRadius = 2.65f;
        [SerializeField] private float openSpeed = 4.8f;
        /// <summary>
        /// Seconds the door stays open after the last actor was detected.
        /// </summary>
        [SerializeField] private float closeDelay = 1.1f;
        [SerializeField] private bool locked;
        /// <summary>
        /// A closed position left at zero counts as unset, and Awake fills it from the panel's
        /// current local position.
        /// </summary>
        [SerializeField] private Vector3 leftClosedPosition;
        [SerializeField] private Vector3 rightClosedPosition;
        [SerializeField] private Vector3 leftOpenPosition;
        [SerializeField] private Vector3 rightOpenPosition;

        private float _openAmount;
        /// <summary>
        /// Negative infinity makes the closeDelay test fail from the start, so the door begins
        /// shut.
        /// </summary>
        private float _lastPresenceTime = Mathf.NegativeInfinity;
        private float _nextScanTime;
        private bool _wasOpening;
        private AudioSource _audioSource;
        private AudioClip _servoClip;
        private readonly System.Collections.Generic.List<Transform> _trackedActors = new System.Collections.Generic.List<Transform>();

        /// <summary>
        /// True only near the end of travel, above 0.95, not at the first movement.
        /// </summary>
        public bool IsOpen => _openAmount > 0.95f;
        public float OpenNormalized => _openAmount;
        public Transform LeftPanel => leftPanel;
        public Transform RightPanel => rightPanel;
        public bool IsLocked => locked;

        /// <summary>
        /// The panels' current local positions become the closed pose, so they must sit closed when
        /// this is called.
        /// </summary>
        public void Configure(Transform left, Transform right,
            Vector3 leftOpen, Vector3 rightOpen)
        {
            leftPanel = left;
            rightPanel = right;
            leftClosedPosition = left.localPosition;
            rightClosedPosition = right.localPosition;
            leftOpenPosition = leftOpen;
            rightOpenPosition = rightOpen;
        }

        private void Awake()
        {
            if (leftPanel != null && leftClosedPosition == Vector3.zero) leftClosedPosition = leftPanel.localPosition;
            if (rightPanel != null && rightClosedPosition == Vector3.zero) rightClosedPosition = rightPanel.localPosition;

            _audioSource = GetComponent<AudioSource>();
            if (_audioSource == null) _audioSource = gameObject.AddComponent<AudioSource>();
            // Fully 3D sound that falls off with distance from the door, reaching its limit at 9
            // units.
            _audioSource.spatialBlend = 1f;
            _audioSource.volume = 0.24f;
            _audioSource.maxDistance = 9f;
            _servoClip = CreateServoClip();
            RefreshActors();
        }

        private void Update()
        {
            // Actor scans are throttled to one every 0.18 seconds rather than every frame.
            if (Time.time >= _nextScanTime)
            {
                _nextScanTime = Time.time + 0.18f;
                // The list is rebuilt when empty or when any tracked actor was destroyed; if the
                // scene has no actors, this search repeats on every scan.
                if (_trackedActors.Count == 0 || _trackedActors.Exists(actor => actor == null))
                    RefreshActors();
                if (!locked && HasNearbyActor()) _lastPresenceTime = Time.time;
            }

            // For example, with an actor last seen at 10.0 seconds and a closeDelay of 1.1, the
            // door keeps opening until 11.1 seconds.
            var shouldOpen = !locked && Time.time - _lastPresenceTime <= closeDelay;
            var target = shouldOpen ? 1f : 0f;
            // Sound plays only when the direction flips while the panel is still more than 0.08
            // from its target, so a snap from CloseNow makes no sound afterwards.
            if (shouldOpen != _wasOpening && Mathf.Abs(_openAmount - target) > 0.08f)
                _audioSource.PlayOneShot(_servoClip, shouldOpen ? 0.9f : 0.65f);
            _wasOpening = shouldOpen;

            // At the default 4.8 per second, a full open or close takes about 0.21 seconds.
            _openAmount = Mathf.MoveTowards(_openAmount, target,
                openSpeed * Time.deltaTime);
            ApplyPose();
        }

        public void OpenNow()
        {
            if (locked) return;
            _lastPresenceTime = Time.time;
            _openAmount = 1f;
            ApplyPose();
        }

        public void CloseNow()
        {
            // Clearing the presence time makes the next Update close too, unless a scan finds an
            // actor again.
            _lastPresenceTime = Mathf.NegativeInfinity;
            _openAmount = 0f;
            ApplyPose();
        }

        public void SetLocked(bool value)
        {
            locked = value;
            // Locking also snaps the door shut; unlocking leaves it shut until an actor is
            // detected.
            if (locked) CloseNow();
        }

        private void ApplyPose()
        {
            // Smoothstep eases the panel motion at both ends.
            var t = _openAmount * _openAmount * (3f - 2f * _openAmount);
            if (leftPanel != null)
                leftPanel.localPosition = Vector3.Lerp(leftClosedPosition, leftOpenPosition, t);
            if (rightPanel != null)
                rightPanel.localPosition = Vector3.Lerp(rightClosedPosition, rightOpenPosition, t);
        }

        private bool HasNearbyActor()
        {
            var doorPosition = transform.position;
            var sqrRadius = detectionRadius * detectionRadius;
            foreach (var actor in _trackedActors)
            {
                if (actor == null) continue;
                // Height is zeroed so actors on a different floor level or with a raised pivot
                // still count.
                var offset = actor.position - doorPosition; offset.y = 0;
                if (offset.sqrMagnitude <= sqrRadius) return true;
            }
            return false;
        }

        private void RefreshActors()
        {
            _trackedActors.Clear();
            // Player controllers, character presenters and cleaning robots are the only things
            // that open the door.
            foreach (var controller in Object.FindObjectsByType<DesktopThirdPersonController>(FindObjectsSortMode.None))
                _trackedActors.Add(controller.transform);
            foreach (var presenter in Object.FindObjectsByType<CoolRankCharacterPresenter>(FindObjectsSortMode.None))
                _trackedActors.Add(presenter.transform);
            foreach (var robot in Object.FindObjectsByType<OfficeCleaningRobot>(FindObjectsSortMode.None))
                _trackedActors.Add(robot.transform);
        }

        private static AudioClip CreateServoClip()
        {
            const int rate = 22050;
            const float seconds = 0.48f;
            // 22050 * 0.48 gives 10584 mono samples.
            var count = Mathf.CeilToInt(rate * seconds);
            var samples = new float[count];

            for (var i = 0; i < count; i++)
            {
                var t = i / (float)rate;
                // A falling electric sweep under a sine envelope reads as a
                // SciFi airlock rather than an ordinary building door.
                var envelope = Mathf.Sin(Mathf.PI * t / seconds);
                var frequency = Mathf.Lerp(360f, 105f, t / seconds);
                var sweep = Mathf.Sin(2f * Mathf.PI * frequency * t) * 0.12f;
                // A low 82 Hz servo hum under the sweep.
                var servo = Mathf.Sin(2f * Mathf.PI * 82f * t) * 0.055f;
                // The sine envelope is zero at both ends, so the clip starts and stops without a
                // click, and its peak stays at or below 0.175.
                samples[i] = (sweep + servo) * envelope;
            }

            // A mono clip loaded entirely into memory, not streamed.
            var clip = AudioClip.Create("Sytedex Sliding Door Servo", count, 1,
                rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
