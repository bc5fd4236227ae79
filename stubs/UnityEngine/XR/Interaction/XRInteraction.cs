// Stand-in for Unity's XR Interaction Toolkit as the game uses it: an XRSimpleInteractable with its
// selectEntered event. No interactor exists here, so nothing selects it; the last three namespaces
// are only named by the game's using directives.
using UnityEngine.Events;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public abstract class BaseInteractionEventArgs
    {
    }

    public class SelectEnterEventArgs : BaseInteractionEventArgs
    {
    }

    public sealed class SelectEnterEvent : UnityEvent<SelectEnterEventArgs>
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public abstract class XRBaseInteractable : MonoBehaviour
    {
        public SelectEnterEvent selectEntered { get; } = new SelectEnterEvent();
    }

    public class XRSimpleInteractable : XRBaseInteractable
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public abstract class XRBaseInteractor : MonoBehaviour
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Inputs.Readers
{
    public abstract class XRInputValueReader
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Filtering
{
    public interface IXRTargetFilter
    {
    }
}
