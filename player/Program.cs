// The player (Unity's player executable has this part): loads a scene on the Unity stand-in, runs
// frames and passes a person's input to the game through the stand-in's Keyboard, Mouse and IMGUI.
// Usage: Sytedex.Player SCENE [--data-dir DIR] [--input FILE] [game flags such as -sytedex-playtest]
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Sytedex.Player
{
    public static class Program
    {
        // The game's automated runs end themselves with Application.Quit, so they run on after the
        // input ends (and read no standard input when no --input file is given).
        static readonly string[] AutomatedRunFlags =
        {
            "-sytedex-playtest", "-sytedex-checkpoint-read", "-sytedex-walkthrough", "-sytedex-locomotion-test",
            "-sytedex-performance-test", "-sytedex-input-floor-test", "-sytedex-stage2-playtest",
            "-sytedex-stage2-resume", "-sytedex-stage2-arcade", "-sytedex-stage2-guidance"
        };

        public static int Main(string[] args)
        {
            // The game reads its own flags from Environment.GetCommandLineArgs(), so all arguments stay
            // on the command line; the player only picks out its own.
            string dataDir = Environment.GetEnvironmentVariable("SYTEDEX_DATA_DIR");
            string inputPath = null;
            for (int i = 1; i < args.Length - 1; i++)
            {
                if (args[i] == "--data-dir") dataDir = args[++i];
                else if (args[i] == "--input") inputPath = args[++i];
            }
            if (args.Length == 0 || args[0].StartsWith("-", StringComparison.Ordinal) || !CampusScene.Names.Contains(args[0]))
            {
                Console.Error.WriteLine("usage: Sytedex.Player " + string.Join("|", CampusScene.Names) +
                    " [--data-dir DIR] [--input FILE] [game flags]");
                return 64;
            }
            if (string.IsNullOrEmpty(dataDir))
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                dataDir = string.IsNullOrEmpty(local) ? "PlayerData" : Path.Combine(local, "Sytedex");
            }

            bool automated = args.Any(AutomatedRunFlags.Contains);
            EngineHost.Initialize(dataDir);
            // Each frame is 1/60 s of game time, so a run repeats exactly and load can't stretch it.
            // The performance tour measures wall-clock frames, so it runs on the real clock.
            if (args.Contains("-sytedex-performance-test")) EngineHost.FixedDeltaTime = 0f;
            EngineHost.SceneBuilder = CampusScene.Build;
            EngineHost.ResourceProvider = CampusScene.Resource;
            EngineHost.LoadScene(args[0]);
            // The first frame is shown before any input, as a started game shows it.
            EngineHost.RunFrame();

            if (inputPath != null || !automated)
            {
                using (var input = inputPath != null ? File.OpenText(inputPath) : Console.In)
                {
                    string line;
                    while (!EngineHost.QuitRequested && (line = input.ReadLine()) != null)
                        Perform(line.Trim());
                }
            }
            while (automated && !EngineHost.QuitRequested)
                EngineHost.RunFrame();
            // Input ended with the game still running: the person closes the game.
            if (!EngineHost.QuitRequested)
            {
                Application.Quit();
                EngineHost.RunFrame();
            }
            return EngineHost.ExitCode;
        }

        // One action a line: key K [frames], hold K[+K...] frames, move X Y, click X Y,
        // scroll X Y LINES, send OBJECT METHOD [ARG], type TEXT, wait [frames], print, shot PATH.
        // Blank lines and lines starting with # are skipped.
        public static void Perform(string line)
        {
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return;
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = word[0].ToLowerInvariant();
            try
            {
                switch (verb)
                {
                    case "key":
                    case "hold":
                        // Keys joined by '+' (LeftShift+W) are held together.
                        Key[] keys = word[1].Split('+').Select(ParseKey).ToArray();
                        foreach (var key in keys) StandInInput.PressKey(key);
                        Frames(word.Length > 2 ? int.Parse(word[2]) : 1);
                        foreach (var key in keys) StandInInput.ReleaseKey(key);
                        Frames(1);
                        break;
                    case "move":
                        StandInInput.MoveMouse(new Vector2(float.Parse(word[1]), float.Parse(word[2])));
                        Frames(1);
                        break;
                    case "click":
                        StandInInput.Click(new Vector2(float.Parse(word[1]), float.Parse(word[2])));
                        Frames(1);
                        break;
                    case "scroll":
                        StandInInput.MoveMouse(new Vector2(float.Parse(word[1]), float.Parse(word[2])));
                        StandInInput.Scroll(float.Parse(word[3]));
                        Frames(1);
                        break;
                    case "send":
                        // The web page's unityInstance.SendMessage(OBJECT, METHOD[, ARG]); ARG is the
                        // rest of the line.
                        string[] message = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                        var target = GameObject.Find(message[1]) ?? throw new ArgumentException("no object " + message[1]);
                        if (message.Length > 3) target.SendMessage(message[2], message[3].Trim());
                        else target.SendMessage(message[2]);
                        Frames(1);
                        break;
                    case "type":
                        StandInInput.Type(line.Substring(line.IndexOf(' ') + 1));
                        Frames(1);
                        break;
                    case "wait":
                        Frames(word.Length > 1 ? int.Parse(word[1]) : 1);
                        break;
                    case "print":
                        foreach (var (rect, text) in EngineHost.ScreenText())
                            Console.WriteLine($"screen: {rect.x:0},{rect.y:0} {rect.width:0}x{rect.height:0} | {text.Replace("\n", " / ")}");
                        break;
                    case "shot":
                        EngineHost.CaptureFrame(line.Substring(line.IndexOf(' ') + 1).Trim());
                        break;
                    default:
                        throw new FormatException("unknown action");
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.Error.WriteLine($"player: cannot perform \"{line}\": {e.Message}");
            }
        }

        // Key names as the Input System names them (E, W, Space, Enter, Escape, Tab, LeftShift,
        // ...); a single digit is the digit key.
        static Key ParseKey(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            return Enum.TryParse(name, true, out Key key) && key != Key.None ? key : throw new FormatException("unknown key " + name);
        }

        static void Frames(int count)
        {
            for (int i = 0; i < count && !EngineHost.QuitRequested; i++)
                EngineHost.RunFrame();
        }
    }
}
