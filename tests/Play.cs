using UnityEngine;
using UnityEngine.InputSystem;

namespace Sytedex.Tests
{
    // A person's key taps and the frames between them, for the tests that play in-process.
    static class Play
    {
        public static void Press(Key key)
        {
            StandInInput.PressKey(key);
            Frames(1);
            StandInInput.ReleaseKey(key);
            Frames(1);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.RunFrame();
        }
    }
}
