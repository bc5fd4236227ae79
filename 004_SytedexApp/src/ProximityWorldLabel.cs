/*
 * Fades a TextMesh in as a viewer comes near and hides it as they move away, turning it about the
 * vertical axis to follow the viewer while visible. The viewer is the controller's gameplay
 * camera, or the main camera otherwise, looked up at most twice a second while none is found.
 */
using UnityEngine;

namespace Sytedex.App
{
    [RequireComponent(typeof(TextMesh))]
    public sealed class ProximityWorldLabel : MonoBehaviour
    {
        [SerializeField]
        float fullOpacityDistance=2.7f;
        [SerializeField]
        float hiddenDistance=4.6f;
        TextMesh _text;
        Transform _viewer;
        Color _baseColor;
        float _nextLookup;

        public void Configure(float fullDistance=2.7f,float hideDistance=4.6f)
        {
            fullOpacityDistance=fullDistance;
            // Keeps the fade band at least 0.5 wide: Configure(3, 3.2) yields a hidden distance of
            // 3.5.
            hiddenDistance=Mathf.Max(fullDistance+0.5f,hideDistance);
        }

        void Awake()
        {
            _text=GetComponent<TextMesh>();
            _baseColor=_text.color;
            // Starts fully transparent so the label never pops in before the first distance check.
            ApplyAlpha(0f);
        }

        void LateUpdate()
        {
            if(_viewer==null&&Time.unscaledTime>=_nextLookup)
            {
                // Lookup is throttled with unscaled time, so it keeps retrying every half second
                // even while the game is paused.
                _nextLookup=Time.unscaledTime+0.5f;
                DesktopThirdPersonController controller=
                    FindFirstObjectByType<DesktopThirdPersonController>();
                _viewer=controller!=null&&controller.GameplayCamera!=null?controller.GameplayCamera.transform
                    :Camera.main!=null?Camera.main.transform:null;
            }
            if(_viewer==null)
            {
                ApplyAlpha(0f);
                return;
            }
            float distance=Vector3.Distance(_viewer.position,transform.position);
            // With the defaults, a distance of 3.65 is halfway between 2.7 and 4.6, giving raw
            // visibility 0.5 and a smoothed alpha of 0.5; anything inside 2.7 is fully opaque.
            float rawVisibility=1f-Mathf.InverseLerp(fullOpacityDistance,hiddenDistance,distance);
            ApplyAlpha(Mathf.SmoothStep(0f,1f,rawVisibility));
            if(rawVisibility>0.02f)
            {
                Vector3 direction=transform.position-_viewer.position;
                direction.y=0f;
                // Skips rotation when the viewer is almost directly above or below, where the
                // flattened direction is too short to normalize reliably.
                if(direction.sqrMagnitude>0.01f)
                transform.rotation=Quaternion.LookRotation(
                    direction.normalized,Vector3.up);
            }
        }

        void ApplyAlpha(float alpha)
        {
            if(_text==null)return;
            _text.color=new Color(
                _baseColor.r,_baseColor.g,_baseColor.b,alpha);
            Renderer renderer=_text.GetComponent<Renderer>();
            // The renderer is disabled at near-zero alpha so fully faded labels cost no draw.
            if(renderer!=null)renderer.enabled=alpha>0.015f;
        }
    }
}
