using UnityEngine.XR.OpenXR.Features;

#if USE_OCULUS_XR_SDK
using UnityEngine.XR.OpenXR.Features.Interactions;
#endif

#if UNITY_EDITOR
using UnityEditor.XR.OpenXR.Features;
using UnityEditor.Build;
using UnityEngine;
#endif

namespace UnityEngine.XR.OpenXR.Features.MetaQuestSupport
{
	/// <summary>
	/// OpenXR Feature that provides integration for Meta Quest devices
	/// </summary>
#if UNITY_EDITOR
    [OpenXRFeature(UiName = "Meta Quest Support",
        BuildTargetGroups = new[] { BuildTargetGroup.Android },
        Company = "Meta",
        FeatureId = featureId,
        Desc = "Required for Meta Quest hardware devices.",
        DocumentationLink = "https://developer.oculus.com/documentation/unity/unity-openxr-getting-started/",
        OpenxrExtensionStrings = "XR_FB_color_space",
        Version = "3.1.0",
        Priority = -1,
        Category = FeatureCategory.Feature
        )]
#endif
	public partial class MetaQuestFeature : OpenXRFeature
	{
		public void OnBeforeSerialize()
		{
		}

		public void OnAfterDeserialize()
		{
		}
	}
}
