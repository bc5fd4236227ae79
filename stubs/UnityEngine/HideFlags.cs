// Stand-in for Unity's HideFlags: editor visibility and saving of an object; nothing reads them here.
namespace UnityEngine
{
    public enum HideFlags
    {
        None,
        DontSave,
        HideAndDontSave
    }
}
