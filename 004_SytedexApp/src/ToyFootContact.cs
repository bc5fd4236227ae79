/*
 * Pins one foot to the floor while the body moves, as a small per-frame state machine. Resolve
 * takes the foot's raw world position and returns one of three things: the raw position while
 * unplanted, a fixed anchor while planted, or the raw position plus a shrinking offset with a
 * small lift after release, so the foot glides back to its animated pose instead of snapping.
 * Teleports larger than 0.8, being airborne, or the first call all reset it to follow the
 * animation.
 */
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>Keeps one foot attached to the floor while the body travels.</summary>
    public sealed class ToyFootContact
    {
        private bool _initialized;
        private bool _planted;
        private Vector3 _previousRoot;
        private Vector3 _previousLocal;
        private Vector3 _anchor;
        /// <summary>
        /// At release this is the anchor minus the raw position, and it fades to zero over
        /// _releaseDuration.
        /// </summary>
        private Vector3 _releaseOffset;
        private float _releaseSeconds;
        private float _releaseDuration;

        public bool IsPlanted => _planted;
        public int PlantCount { get; private set; }

        public void Reset()
        {
            _initialized = false;
            _planted = false;
            _releaseOffset = Vector3.zero;
            _releaseSeconds = _releaseDuration = 0;
            PlantCount = 0;
        }

        public Vector3 Resolve(Vector3 rawWorld, Vector3 root, Quaternion facing,
            bool grounded, float deltaTime)
        {
            var localToBody = Quaternion.Inverse(facing);
            var local = localToBody * (rawWorld - root);
            // Clamping dt keeps the speed division finite and caps the step after a long frame.
            float dt = Mathf.Clamp(deltaTime, 0.0001f, 0.1f);

            // This reinitializes on the first call, on a root jump larger than 0.8 in one frame,
            // or while airborne, and returns the unpinned raw foot.
            if (!_initialized || Vector3.Distance(root, _previousRoot) > .8f || !grounded)
            {
                _initialized = true;
                _planted = false;
                _releaseOffset = Vector3.zero;
                _previousRoot = root;
                _previousLocal = local;
                _releaseSeconds = _releaseDuration = 0;
                return rawWorld;
            }

            var horizontal = new Vector2(root.x - _previousRoot.x, root.z - _previousRoot.z);
            // Horizontal root speed: moving 0.05 in 0.02 s is 2.5, under the 3.25 stability limit.
            float speed = horizontal.magnitude / dt;
            float localTravel = local.z - _previousLocal.z;
            bool footNearFloor = local.y <= .135f;
            bool bodyStable = speed <= 3.25f;
            // A foot moving backward relative to the body, as in a stance phase, or a body that is
            // nearly still, allows a plant.
            bool foot = localTravel < -0.0001f || speed < .08f;
            bool newPlant = bodyStable && footNearFloor && foot;

            if (_planted)
            {
                bool overstretched = Vector3.Distance(rawWorld, _anchor) > .24f;
                // A planted foot releases when the body moves too fast, the foot lifts above
                // 0.135, the foot swings forward while the body moves, or the raw foot strays more
                // than 0.24 from the anchor.
                if (!bodyStable || !footNearFloor || (localTravel > .001f && speed > .08f) || overstretched)
                {
                    _planted = false;
                    _releaseOffset = _anchor - rawWorld;
                    _releaseSeconds = 0;
                    // Blend time is the offset length over 2.5, clamped to 0.06–0.12 s; a 0.2
                    // offset gives 0.08 s.
                    _releaseDuration = Mathf.Clamp(_releaseOffset.magnitude / 2.5f, .06f, .12f);
                }
            }
            else if (newPlant && _releaseSeconds >= _releaseDuration)
            {
                _planted = true;
                _anchor = rawWorld;
                // The anchor is kept at least 0.07 above the root height so the foot does not sink
                // into the floor.
                _anchor.y = Mathf.Max(root.y + .07f, rawWorld.y);
                PlantCount++;
            }

            float progress = Mathf.Clamp01(_releaseDuration <= 0 ? 1 :
                _releaseSeconds / _releaseDuration);
            float eased = Mathf.SmoothStep(0, 1, progress);
            // At progress 0 the whole offset applies; the arc reaches 0.045 only when the offset
            // is at least 0.05, so a 0.025 offset lifts half as high.
            var releaseWorld = _releaseOffset * (1 - eased);
            // A small vertical arc lifts the foot while it eases back after release.
            releaseWorld += Vector3.up * (Mathf.Sin(progress * Mathf.PI) * .045f
                * Mathf.Clamp01(_releaseOffset.magnitude / .05f));
            // Time advances after the offset is computed, so the first frame after a release still
            // shows the full offset.
            _releaseSeconds += dt;
            _previousRoot = root;
            _previousLocal = local;
            // While planted, the raw animation is ignored and the foot stays at the anchor.
            return _planted ? _anchor : rawWorld + releaseWorld;
        }
    }
}
