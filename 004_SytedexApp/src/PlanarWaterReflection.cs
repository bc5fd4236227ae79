/*
 * Renders a mirrored view of the main camera into a texture each LateUpdate and hands it to this
 * object's renderer through a property block. RenderReflection first checks whether a reflection
 * is needed at all, then lazily creates a hidden reflection camera and a sized texture. It mirrors
 * the source camera across the horizontal plane at this object's height, clips everything below
 * the surface with an oblique projection, and submits a single-camera URP request. The shader
 * receives "_ReflectionTex", "_ReflectionVP" and "_HasReflection"; ClearReflection sets
 * "_HasReflection" to 0 whenever a reflection cannot be produced, and OnDisable tears everything
 * down.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Sytedex.App
{
    [ExecuteAlways]
    public sealed class PlanarWaterReflection : MonoBehaviour
    {
        [SerializeField]
        int resolution=1024;
        /// <summary>
        /// Scratch array for the six frustum planes, reused so the visibility test allocates
        /// nothing per frame.
        /// </summary>
        readonly Plane[] _frustum=new Plane[6];
        Camera _reflectionCamera;
        RenderTexture _texture;
        /// <summary>
        /// Re-entrancy guard: set while a reflection render is in flight so a nested call returns
        /// immediately.
        /// </summary>
        bool _rendering;
        Renderer _surface;
        MaterialPropertyBlock _properties;
        public int RenderCount {get;private set;}
        public RenderTexture ReflectionTexture=>_texture;

        void LateUpdate()
        {
            if(Application.isPlaying && Camera.main!=null)
            RenderReflection(Camera.main);
        }

        public void RenderReflection(Camera source)
        {
            if(_rendering||source==null||!isActiveAndEnabled)return;
            // Stereo cameras and cameras more than 45 units away get the reflection switched off
            // in the shader instead of a stale texture.
            if(source.stereoEnabled){ClearReflection();return;}
            if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return;
            if(Vector3.Distance(source.transform.position,transform.position)>45f){ClearReflection();return;}
            Renderer surface=_surface!=null?_surface:(_surface=GetComponent<Renderer>());
            if(surface==null||!surface.enabled)return;
            // Frustum culling runs only in play mode, so edit-mode calls always render.
            if(Application.isPlaying)
            {
                GeometryUtility.CalculateFrustumPlanes(source,_frustum);
                if(!GeometryUtility.TestPlanesAABB(_frustum,surface.bounds))return;
            }
            if(_reflectionCamera==null)
            {
                GameObject cameraObject=new GameObject("Water Reflection Camera")
                {
                    hideFlags=HideFlags.HideAndDontSave
                };
                _reflectionCamera=cameraObject.AddComponent<Camera>();
                _reflectionCamera.enabled=false;
                UniversalAdditionalCameraData extra=cameraObject.AddComponent<UniversalAdditionalCameraData>();
                extra.renderPostProcessing=false;
                extra.renderShadows=true;
                extra.requiresColorOption=CameraOverrideOption.Off;
                extra.requiresDepthOption=CameraOverrideOption.Off;
            }
            // Height follows the source aspect: 1024 at 16:9 gives 576, while a very wide aspect
            // such as 10 gives 102 and is clamped up to 128.
            int height=Mathf.Max(128,Mathf.RoundToInt(resolution/source.aspect));
            if(_texture==null||_texture.height!=height||_texture.width!=resolution)
            {
                ReleaseTexture();
                _texture=new RenderTexture(resolution,height,24,RenderTextureFormat.ARGBHalf)
                {
                    name="Sytedex Planar Water",hideFlags=HideFlags.HideAndDontSave
                };
                _texture.Create();
            }
            _reflectionCamera.CopyFrom(source);
            // CopyFrom copies the source's enabled state, so it is forced off again; the camera
            // only renders through explicit requests.
            _reflectionCamera.enabled=false;
            _reflectionCamera.cameraType=CameraType.Reflection;
            _reflectionCamera.targetTexture=_texture;
            _reflectionCamera.useOcclusionCulling=false;
            float level=transform.position.y;
            Vector3 position=source.transform.position;
            // Mirrors height across the water level: with the surface at y=2 and the camera at
            // y=5, the reflection camera sits at y=-1.
            position.y=2f*level-position.y;
            _reflectionCamera.transform.position=position;
            Vector3 euler=source.transform.eulerAngles;
            // Pitch and roll are negated and yaw kept, which flips the view direction across the
            // horizontal plane.
            _reflectionCamera.transform.eulerAngles=new Vector3(-euler.x,euler.y,-euler.z);
            _reflectionCamera.ResetWorldToCameraMatrix();
            // The clip plane is lifted 0.025 above the surface and built in camera space as
            // (normal, -dot(point, normal)), so the oblique projection drops geometry below the
            // water.
            Vector3 cameraSpaceSurface=_reflectionCamera.worldToCameraMatrix.MultiplyPoint(transform.position+Vector3.up*0.025f);
            Vector3 cameraSpaceNormal=_reflectionCamera.worldToCameraMatrix.MultiplyVector(Vector3.up).normalized;
            _reflectionCamera.projectionMatrix=source.CalculateObliqueMatrix(new Vector4(
                cameraSpaceNormal.x,cameraSpaceNormal.y,cameraSpaceNormal.z,
                -Vector3.Dot(cameraSpaceSurface,cameraSpaceNormal)));
            try
            {
                _rendering=true;
                // The water renderer is hidden during the request so it is not drawn into its own
                // reflection; finally restores it even if the submit throws.
                surface.enabled=false;
                RenderPipeline.SubmitRenderRequest(_reflectionCamera,
                    new UniversalRenderPipeline.SingleCameraRequest{destination=_texture});
                _properties??=new MaterialPropertyBlock();
                surface.GetPropertyBlock(_properties);
                _properties.SetTexture("_ReflectionTex",_texture);
                // The GPU-adjusted view-projection lets the shader project world positions into
                // reflection texture space.
                _properties.SetMatrix("_ReflectionVP",
                    GL.GetGPUProjectionMatrix(_reflectionCamera.projectionMatrix,true)
                    *_reflectionCamera.worldToCameraMatrix);
                _properties.SetFloat("_HasReflection",1f);
                surface.SetPropertyBlock(_properties);
                RenderCount++;
            }
            finally
            {
                surface.enabled=true;
                _rendering=false;
            }
        }

        /// <summary>
        /// Because of ExecuteAlways this also runs in the editor, where objects must be removed
        /// with DestroyImmediate rather than Destroy.
        /// </summary>
        void OnDisable()
        {
            ClearReflection();
            ReleaseTexture();
            if(_reflectionCamera!=null)
            if(Application.isPlaying)Destroy(_reflectionCamera.gameObject);
            else DestroyImmediate(_reflectionCamera.gameObject);
        }

        void ClearReflection()
        {
            if(_surface==null)_surface=GetComponent<Renderer>();
            if(_surface==null)return;
            _properties??=new MaterialPropertyBlock();
            _surface.GetPropertyBlock(_properties);
            _properties.SetFloat("_HasReflection",0f);
            _surface.SetPropertyBlock(_properties);
        }

        void ReleaseTexture()
        {
            // Releases the GPU memory before destroying the asset, and nulls the field so the next
            // render recreates it.
            if(_texture==null)return;
            _texture.Release();
            if(Application.isPlaying)Destroy(_texture);
            else DestroyImmediate(_texture);
            _texture=null;
        }
    }
}
