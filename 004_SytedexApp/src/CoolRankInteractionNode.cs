/*
 * Marks an object as something the player can use, and raises Activated when it is clicked with
 * the mouse, selected through XR interaction, or activated directly. Awake reuses or adds an
 * XRSimpleInteractable and builds a hidden rectangular outline under the object from two looped
 * LineRenderers, a wide dim halo and a narrow bright core. SetHighlighted shows or hides that
 * outline, and Update pulses its width while it is shown. OnDestroy removes the listener and
 * destroys the two materials built at runtime.
 */
using System;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace Sytedex.App
{
    public sealed class CoolRankInteractionNode : MonoBehaviour
    {
        [SerializeField] private CoolRankInteractionKind kind;
        [SerializeField] private string interactionId = string.Empty;
        [SerializeField] private string displayName = string.Empty;
        private UnityEngine.XR.Interaction.Toolkit.Interactables.XRSimpleInteractable _interactable;
        private UnityEngine.LineRenderer _focusHalo;
        private UnityEngine.LineRenderer _focusCore;
        private UnityEngine.Material _focusHaloMaterial;
        private UnityEngine.Material _focusCoreMaterial;
        private Color _focusColor;
        private bool _highlighted;

        public CoolRankInteractionKind Kind => kind;
        public string InteractionId => interactionId;
        public string DisplayName => displayName;
        public Vector3 InteractionPosition
        {
            get
            {
                // Uses the collider's world-space bounds centre when there is a collider, so the
                // point sits on the object's volume instead of at its pivot.
                var collider = GetComponent<Collider>();
                return collider != null ? collider.bounds.center : transform.position;
            }
        }

        /// <summary>
        /// Raised by all three entry points (mouse click, XR select, direct Activate call) with
        /// this node as the argument.
        /// </summary>
        public event Action<CoolRankInteractionNode> Activated;

        public void Configure(CoolRankInteractionKind value,string id,string label)
        {
            // Null id or label is stored as an empty string. The outline colour is picked from
            // kind once, in Awake, so a later Configure call does not recolour it.
            kind=value;interactionId=id??string.Empty;displayName=label??string.Empty;
        }

        private void Awake()
        {
            // Reuses an XRSimpleInteractable already on the object or adds one, so the node works
            // whether or not the prefab carries one.
            _interactable=GetComponent<UnityEngine.XR.Interaction.Toolkit.Interactables.XRSimpleInteractable>();
            if(_interactable==null)
                _interactable=gameObject.AddComponent<UnityEngine.XR.Interaction.Toolkit.Interactables.XRSimpleInteractable>();
            _interactable.selectEntered.AddListener(OnSelected);
            BuildFocusOutline();
        }

        private void Update()
        {
            // Skips the pulse unless the outline is shown and both lines were built.
            if(!_highlighted||_focusCore==null||_focusHalo==null)
                return;
            // Sine of unscaled time maps into 0..1, so the pulse keeps running while the game is
            // paused; a 5.2 rad/s rate gives one cycle about every 1.21 s.
            var pulse = 0.5f + 0.5f*Mathf.Sin(Time.unscaledTime*5.2f);
            // These ranges replace the widths set in CreateFocusLine once the first highlighted
            // frame runs, so change them here to alter the highlighted look.
            _focusCore.widthMultiplier=Mathf.Lerp(0.022f,0.034f,pulse);
            _focusHalo.widthMultiplier=Mathf.Lerp(0.060f,0.082f,pulse);
        }

        private void OnDestroy()
        {
            // Materials made with new Material are not released with the GameObject, so both are
            // destroyed here along with removing the select listener.
            if(_interactable!=null)
                _interactable.selectEntered.RemoveListener(OnSelected);
            if(_focusHaloMaterial!=null)
                Destroy(_focusHaloMaterial);
            if(_focusCoreMaterial!=null)
                Destroy(_focusCoreMaterial);
        }

        /// <summary>
        /// Unity calls this for mouse clicks on this object's collider, which gives desktop play
        /// the same path as XR selection.
        /// </summary>
        private void OnMouseDown() { Activate(); }

        private void OnSelected(SelectEnterEventArgs _) { Activate(); }

        public void Activate() { Activated?.Invoke(this); }

        public void SetHighlighted(bool highlighted)
        {
            // Repeated calls with the same value return early and leave the lines untouched.
            if(_highlighted==highlighted)
                return;
            _highlighted=highlighted;
            if(_focusHalo!=null)
                _focusHalo.enabled=highlighted;
            if(_focusCore!=null)
                _focusCore.enabled=highlighted;
        }

        public void SetTalking(bool talking)
        {
            // Searches inactive children too and only sets the "Talking" bool when an animator
            // with a controller exists.
            var animator = GetComponentInChildren<Animator>(true);
            if(animator!=null && animator.runtimeAnimatorController!=null)
                animator.SetBool("Talking",talking);
        }

        private void BuildFocusOutline()
        {
            // Takes the union of every child renderer's world bounds, inactive ones included, so
            // the outline surrounds the whole visible model.
            var renderers=GetComponentsInChildren<Renderer>(true);
            Bounds bounds;
            if(renderers.Length>0)
            {
                bounds=renderers[0].bounds;
                for(var i=1;i<renderers.Length;i++)
                    bounds.Encapsulate(renderers[i].bounds);
            }
            else
            {
                var collider=GetComponent<Collider>();
                // With no renderer or collider it falls back to a 0.7 by 0.2 by 0.7 box centred
                // 0.1 above the pivot.
                bounds=collider!=null?collider.bounds:new Bounds(transform.position+Vector3.up*0.1f,new Vector3(0.7f,0.2f,0.7f));
            }
            // Stakeholder, Discovery and Evidence each get their own hue; any other kind gets the
            // teal default.
            _focusColor=kind==CoolRankInteractionKind.Stakeholder?new Color(0.20f,0.92f,1.00f):
                kind==CoolRankInteractionKind.Discovery?new Color(0.72f,0.45f,1.00f):
                kind==CoolRankInteractionKind.Evidence?new Color(1.00f,0.72f,0.20f):new Color(0.34f,0.90f,0.83f);
            var localCenter=transform.InverseTransformPoint(bounds.center);
            var lossyScale=transform.lossyScale;
            // World extents are divided by the absolute lossy scale to give local half-sizes, with
            // a 0.001 floor against a zero scale and a 0.28 minimum. Example: extent 0.5 at scale
            // 2 gives 0.25, which is raised to 0.28.
            var halfX=Mathf.Max(0.28f,bounds.extents.x/Mathf.Max(0.001f,Mathf.Abs(lossyScale.x)));
            var halfZ=Mathf.Max(0.28f,bounds.extents.z/Mathf.Max(0.001f,Mathf.Abs(lossyScale.z)));
            // Converts the bottom of the bounds to local space and lifts it 0.035 so the outline
            // sits just above the floor.
            var localFloorY=transform.InverseTransformPoint(new Vector3(bounds.center.x,bounds.min.y,bounds.center.z)).y+0.035f;
            // Four corners in order around the rectangle; with loop enabled the line closes back
            // to the first corner.
            var corners=new[]
            {
                new Vector3(localCenter.x-halfX,localFloorY,localCenter.z-halfZ),
                new Vector3(localCenter.x-halfX,localFloorY,localCenter.z+halfZ),
                new Vector3(localCenter.x+halfX,localFloorY,localCenter.z+halfZ),
                new Vector3(localCenter.x+halfX,localFloorY,localCenter.z-halfZ)
            };
            // The halo uses the colour scaled to 0.55 and a wider line; the core uses the colour
            // scaled to 2.40, pushing channels above 1, on a narrower line drawn over it.
            _focusHalo=CreateFocusLine("Interaction Focus Halo",corners,_focusColor*0.55f,0.072f);
            _focusCore=CreateFocusLine("Interaction Focus Core",corners,_focusColor*2.40f,0.028f);
            // Both lines start hidden until SetHighlighted(true).
            _focusHalo.enabled=false;
            _focusCore.enabled=false;
        }

        private LineRenderer CreateFocusLine(string objectName,Vector3[] corners,Color color,float width)
        {
            var go=new GameObject(objectName);
            // Parented with local coordinates kept, so the corner positions stay relative to this
            // object as it moves.
            go.transform.SetParent(transform,false);
            var line=go.AddComponent<LineRenderer>();
            line.useWorldSpace=false;
            line.loop=true;
            line.positionCount=corners.Length;
            line.SetPositions(corners);
            line.widthMultiplier=width;
            line.numCornerVertices=4;
            line.numCapVertices=4;
            line.textureMode=LineTextureMode.Stretch;
            // View alignment keeps the line facing the camera, and the corner and cap vertices
            // round the joints.
            line.alignment=LineAlignment.View;
            line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows=false;
            // Tries the URP unlit shader first and falls back to Sprites/Default.
            var material=new Material(
                Shader.Find("Universal Render Pipeline/Unlit")??Shader.Find("Sprites/Default")){
                name=objectName+" Runtime Material"};
            // Sets whichever of the colour properties the chosen shader has, turning on emission
            // only where it exists.
            if(material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor",color);
            if(material.HasProperty("_Color"))
                material.SetColor("_Color",color);
            if(material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor",color);
            }
            line.material=material;
            // The name decides which field owns the material for cleanup: only the halo's name
            // contains "Halo".
            if(objectName.Contains("Halo",StringComparison.Ordinal))
                _focusHaloMaterial=material;
            else
                _focusCoreMaterial=material;
            return line;
        }
    }
}
