// Stand-in for Unity's XR Plug-in Management: there is no XR runtime here, so the manager has no
// active loader and initialising finds none.
namespace UnityEngine.XR.Management
{
    public abstract class XRLoader : ScriptableObject
    {
    }

    public sealed class XRManagerSettings : ScriptableObject
    {
        public XRLoader activeLoader => null;

        public void InitializeLoaderSync()
        {
        }

        public void StartSubsystems()
        {
        }

        public void StopSubsystems()
        {
        }

        public void DeinitializeLoader()
        {
        }
    }

    public class XRGeneralSettings : ScriptableObject
    {
        static readonly XRGeneralSettings Settings = new XRGeneralSettings { Manager = new XRManagerSettings() };

        public static XRGeneralSettings Instance => Settings;

        public XRManagerSettings Manager { get; private set; }
    }
}
