// Stand-in for Unity's render pipeline types (UnityEngine.Rendering, Universal Render Pipeline) as
// the game uses them: camera settings are stored and a render request draws nothing.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipeline
    {
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption
    {
        Off,
        UsePipelineSettings
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows { get; set; } = true;
        public bool renderPostProcessing { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }
}
