/*
 * ScriptableObject asset storing one mesh array and one material array.
 */
using UnityEngine;

namespace Sytedex.App
{
    public sealed class GardenBotanicalPalette : ScriptableObject
    {
        public Mesh[] meshes;
        public Material[] materials;
    }
}
