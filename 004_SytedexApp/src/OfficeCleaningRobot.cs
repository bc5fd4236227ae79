/*
 * Animates a robot and wanders it between fixed patrol points on the NavMesh. Start finds the
 * brush and beacon children, waits for a NavMesh, configures or adds a NavMeshAgent, and snaps the
 * robot onto a nearby low surface. Update spins the brushes and pulses the beacon every frame.
 * Once the agent is on the NavMesh, it alternates between following a path to a random reachable
 * point and pausing.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AI;

namespace Sytedex.App
{
    public sealed class OfficeCleaningRobot : MonoBehaviour
    {
        /// <summary>
        /// The fixed seed means every instance draws the same sequence of patrol choices and pause
        /// lengths.
        /// </summary>
        readonly System.Random _random = new System.Random(2050);
        NavMeshAgent _navigation;
        Transform _leftBrush, _rightBrush;
        Renderer _beacon;
        Material _beaconMaterial;
        /// <summary>
        /// Unscaled-time moment when the next patrol target may be chosen.
        /// </summary>
        float _nextDecision;
        bool _travelling;

        /// <summary>
        /// True only while following a path, so it reads false during pauses between targets.
        /// </summary>
        public bool IsNavigating => _navigation != null && _navigation.isOnNavMesh && _travelling;

        /// <summary>
        /// World-space candidate targets. Each one is resampled onto the NavMesh before use.
        /// </summary>
        static readonly Vector3[] PatrolPoints = {
            new Vector3(7.2f, 0f, 9.1f), new Vector3(2.5f, 0f, 9.1f),
            new Vector3(-7.3f, 0f, 9.1f), new Vector3(-11.45f, 0f, 9.75f),
            new Vector3(-13.55f, 0f, 8.35f), new Vector3(-7.45f, 0f, 7.05f),
            new Vector3(-7.8f, 0f, 4.2f), new Vector3(7.8f, 0f, 4.2f),
            new Vector3(7.45f, 0f, 7.05f), new Vector3(12.1f, 0f, -2.6f),
            new Vector3(14.8f, 0f, 2.6f), new Vector3(18f, 0f, -8f),
            new Vector3(24f, 0f, -3.5f), new Vector3(24f, 0f, 19.5f),
            new Vector3(8f, 0f, 21f), new Vector3(-14f, 0f, 21f),
            new Vector3(-23f, 0f, 7.5f), new Vector3(-17f, 0f, -8f),
            new Vector3(0f, 0f, -10.7f),
        };

        IEnumerator Start()
        {
            _leftBrush = transform.Find("MILO Left Brush");
            _rightBrush = transform.Find("MILO Right Brush");
            var beaconObject = transform.Find("MILO Status Beacon");
            _beacon = beaconObject ? beaconObject.GetComponent<Renderer>() : null;
            // Renderer.material returns a per-renderer copy, which OnDestroy destroys.
            if (_beacon) _beaconMaterial = _beacon.material;

            float deadline = Time.unscaledTime + 8f;
            // An empty triangulation means no NavMesh exists yet. After 8 unscaled seconds setup
            // continues regardless.
            while (NavMesh.CalculateTriangulation().vertices.Length == 0 && Time.unscaledTime < deadline)
                yield return null;

            _navigation = GetComponent<NavMeshAgent>();
            if (_navigation == null) _navigation = gameObject.AddComponent<NavMeshAgent>();
            // Guards the case where the agent could not be added, leaving _navigation null so
            // Update skips navigation.
            if (_navigation == null)
            {
                Debug.LogError("[Sytedex][MILO] Could not attach NavMeshAgent; patrol disabled.");
                yield break;
            }

            _navigation.speed = 0.72f;
            _navigation.acceleration = 2.8f;
            _navigation.angularSpeed = 300f;
            _navigation.radius = 0.44f;
            _navigation.height = 0.86f;
            _navigation.stoppingDistance = 0.12f;
            _navigation.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            _navigation.avoidancePriority = 80;
            _navigation.autoBraking = true;

            // Warps only if a NavMesh point lies within 2 units and below height 0.25. Otherwise
            // the robot keeps its current position.
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit start, 2f, NavMesh.AllAreas) &&
                start.position.y < 0.25f)
                _navigation.Warp(start.position);
            // First patrol choice comes 1.5 s after setup.
            _nextDecision = Time.unscaledTime + 1.5f;
        }

        void Update()
        {
            // Brushes spin at 360°/s in opposite directions on scaled time, so they stop when
            // timeScale is zero. The beacon uses unscaled time and keeps pulsing.
            float brushStep = 360f * Time.deltaTime;
            if (_leftBrush) _leftBrush.Rotate(Vector3.up, brushStep, Space.Self);
            if (_rightBrush) _rightBrush.Rotate(Vector3.up, -brushStep, Space.Self);
            if (_beaconMaterial && _beaconMaterial.HasProperty("_EmissionColor"))
            {
                // Intensity rises from 1.2 to 2.6 over 0.875 s (1.4 / 1.6), then falls back.
                float pulse = 1.2f + Mathf.PingPong(Time.unscaledTime * 1.6f, 1.4f);
                _beaconMaterial.SetColor("_EmissionColor", new Color(1.0f, 0.38f, 0.06f) * pulse);
            }

            if (_navigation == null || !_navigation.isOnNavMesh) return;
            // pathPending is checked first so remainingDistance is not read before the path is
            // computed. Arrival triggers within stoppingDistance + 0.06, which is 0.18 units.
            if (_travelling && !_navigation.pathPending && _navigation.remainingDistance <= _navigation.stoppingDistance + 0.06f)
            {
                _travelling = false;
                // Pauses for between 2.5 and 5.5 seconds before the next target.
                _nextDecision = Time.unscaledTime + 2.5f + (float)_random.NextDouble() * 3f;
            }
            if (_travelling || Time.unscaledTime < _nextDecision) return;

            Vector3 target = PatrolPoints[_random.Next(PatrolPoints.Length)];
            // A point with no NavMesh within 1.4 units, or one that samples at height 0.25 or
            // above, is skipped, and a new choice is made after 1 s.
            if (!NavMesh.SamplePosition(target, out NavMeshHit sample, 1.4f, NavMesh.AllAreas) || sample.position.y >= 0.25f)
            {
                _nextDecision = Time.unscaledTime + 1f;
                return;
            }

            var path = new NavMeshPath();
            // Partial or invalid paths are rejected the same way, with a retry after 1 s.
            if (!_navigation.CalculatePath(sample.position, path) || path.status != NavMeshPathStatus.PathComplete)
            {
                _nextDecision = Time.unscaledTime + 1f;
                return;
            }
            _navigation.SetPath(path);
            _travelling = true;
        }

        void OnDestroy()
        {
            // Frees the material copy made in Start.
            if (_beaconMaterial) Destroy(_beaconMaterial);
        }
    }
}
