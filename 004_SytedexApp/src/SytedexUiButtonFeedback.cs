/*
 * Gives a UI control scale and outline feedback driven by pointer, selection and submit events.
 * Each handler sets the hovered, selected or pressed flag, then RefreshTarget derives a target
 * scale and an outline alpha from those flags. Update eases the live scale toward the target every
 * frame on unscaled time and ends submit presses on a short timer. Disabling the component clears
 * all flags and snaps the scale back to 1.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Sytedex.App
{
    /// <summary>
    /// Adds restrained scale and focus-outline feedback to an interactive control.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SytedexUiButtonFeedback : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler,
        ISelectHandler, IDeselectHandler, ISubmitHandler
    {
        /// <summary>
        /// Hover grows the control by 1.4%, a press shrinks it by 1.8%, and keyboard selection
        /// grows it by 0.8%.
        /// </summary>
        private const float HoverScale = 1.014f;
        private const float PressedScale = 0.982f;
        private const float SelectedScale = 1.008f;
        /// <summary>
        /// Rate of the exponential approach used in Update.
        /// </summary>
        private const float ResponseSpeed = 22f;
        private RectTransform _rect;
        private Button _button;
        private Outline _focusOutline;
        private Vector3 _targetScale = Vector3.one;
        private bool _hovered;
        private bool _selected;
        private bool _pressed;
        /// <summary>
        /// Zero means no submit press is waiting to be released.
        /// </summary>
        private float _submitReleaseAt;

        public bool IsHovered => _hovered;
        public bool IsPressed => _pressed;

        private void Awake()
        {
            _rect = transform as RectTransform;
            _button = GetComponent<Button>();
            // An existing Outline is reused; otherwise one is added. It starts fully transparent.
            _focusOutline = GetComponent<Outline>();
            if (_focusOutline == null)
                _focusOutline = gameObject.AddComponent<Outline>();
            _focusOutline.effectColor =
                new Color(0.16f, 0.86f, 0.9f, 0f);
            _focusOutline.effectDistance = new Vector2(2f, -2f);
        }

        private void OnDisable()
        {
            _hovered = _selected = _pressed = false;
            // The scale is snapped rather than eased because Update does not run while the
            // component is disabled.
            _targetScale = Vector3.one;
            if (_rect != null)
                _rect.localScale = Vector3.one;
            UpdateOutline();
        }

        private void Update()
        {
            // A submit has no matching release event, so the press ends 0.14 s after it started.
            if (_submitReleaseAt > 0f && Time.unscaledTime >= _submitReleaseAt)
            {
                _submitReleaseAt = 0f;
                _pressed = false;
                RefreshTarget();
            }
            // A non-RectTransform object keeps its scale untouched, though the flags and outline
            // still update.
            if (_rect == null)
                return;

            // The blend is frame-rate independent: at 60 fps, dt ≈ 0.0167 gives 1 − e^−0.367 ≈
            // 0.31, so about 31% of the remaining gap closes each frame.
            var blend = 1f - Mathf.Exp(-ResponseSpeed * Time.unscaledDeltaTime);
            _rect.localScale = Vector3.Lerp(
                _rect.localScale, _targetScale, blend);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!IsInteractable())
                return;
            _hovered = true;
            RefreshTarget();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit and release always clear state, even on a control that turned non-interactable
            // while hovered.
            _hovered = false;
            _pressed = false;
            RefreshTarget();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!IsInteractable())
                return;
            _pressed = true;
            RefreshTarget();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _pressed = false;
            RefreshTarget();
        }

        public void OnSelect(BaseEventData eventData)
        {
            _selected = true;
            RefreshTarget();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _selected = false;
            _pressed = false;
            RefreshTarget();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (!IsInteractable())
                return;
            _pressed = true;
            _submitReleaseAt = Time.unscaledTime + 0.14f;
            RefreshTarget();
        }

        /// <summary>
        /// A control with no Button component is always treated as interactable.
        /// </summary>
        private bool IsInteractable()
            => _button == null || _button.IsInteractable();

        private void RefreshTarget()
        {
            // Pressed beats hovered, which beats selected; with none set the scale returns to 1.
            var scale = _pressed
                ? PressedScale
                : _hovered ? HoverScale
                : _selected ? SelectedScale : 1f;
            _targetScale = Vector3.one * scale;
            UpdateOutline();
        }

        private void UpdateOutline()
        {
            if (_focusOutline == null)
                return;
            // A press shows the strongest outline, and hover or selection a slightly fainter one;
            // otherwise the outline is invisible.
            var alpha = _pressed ? 0.94f
                : _hovered || _selected ? 0.72f : 0f;
            _focusOutline.effectColor =
                new Color(0.16f, 0.86f, 0.9f, alpha);
        }
    }
}
