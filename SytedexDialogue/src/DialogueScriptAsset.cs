using UnityEngine;

namespace Sytedex.Dialogue
{
    /// <summary>An authored dialogue script asset, listed by ScenarioDefinition.</summary>
    public sealed class DialogueScriptAsset : ScriptableObject
    {
    }
}
