// Stand-in for Unity's OpenXR plug-in feature base class: there is no XR runtime here.
namespace UnityEngine.XR.OpenXR.Features
{
    public abstract class OpenXRFeature : ScriptableObject
    {
    }
}
