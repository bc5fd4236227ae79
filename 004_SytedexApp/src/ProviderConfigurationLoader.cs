using Sytedex.Dialogue;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// Scene component that chooses the structured provider for Stage 1 stakeholder replies and
    /// argument challenges. No configured structured provider ships with the game, so it supplies
    /// none and the controller uses the built-in offline mock.
    /// </summary>
    public sealed class ProviderConfigurationLoader : MonoBehaviour
    {
        public IStructuredDialogueProvider CreateProvider() => null;
    }
}
