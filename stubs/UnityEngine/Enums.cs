// Stand-ins for small Unity enums and flag types the scripts name.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        KeypadEnter = 271
    }

    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        WebGLPlayer = 17
    }

    /// <summary>
    /// Unlike Unity, this stub has no Confined member.
    /// </summary>
    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0
    }

    [System.Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Below = 4
    }
}
