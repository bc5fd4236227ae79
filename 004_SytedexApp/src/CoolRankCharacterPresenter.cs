/*
 * Starts the child Animator's idle state at a per-instance normalized time offset, while keeping
 * the object's transform unchanged.
 */
using UnityEngine;

namespace Sytedex.App
{
    public sealed class CoolRankCharacterPresenter : MonoBehaviour
    {
        [SerializeField, Range(0f, 1f)]
        private float idleOffset;

        public void Configure(float normalizedOffset)
        {
            // Wraps the offset into 0 to 1, so 1.25 becomes 0.25 and -0.25 becomes 0.75.
            idleOffset = Mathf.Repeat(normalizedOffset, 1f);
        }

        private void Start()
        {
            var animator = GetComponentInChildren<Animator>(true);
            if (animator == null || animator.runtimeAnimatorController == null) return;
            var position = transform.position;
            var rotation = transform.rotation;
            animator.enabled = true;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.applyRootMotion = false;
            animator.updateMode = AnimatorUpdateMode.Normal;
            animator.Rebind();
            animator.SetLayerWeight(0, 1f);
            animator.Play("Base Layer.Idle", 0, idleOffset);
            // Evaluates the animator 0.1 seconds immediately, so the offset pose is applied at
            // startup.
            animator.Update(0.1f);
            // Restores the transform captured before the rebind and evaluation.
            transform.SetPositionAndRotation(position, rotation);
        }
    }
}
