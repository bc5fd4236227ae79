using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Sytedex.Tests
{
    // A person's key taps and the frames between them, for the tests that play in-process.
    static class Play
    {
        // One of the player's input lines ("hold LeftShift+W 60", "scroll 960 620 10", ...), read by
        // the built player's own Perform, as a person gives it to the player.
        static readonly Action<string> s_perform = Assembly.LoadFrom(PlayerProcess.PlayerDll())
            .GetType("Sytedex.Player.Program").GetMethod("Perform").CreateDelegate<Action<string>>();

        public static void Line(string line) => s_perform(line);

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
