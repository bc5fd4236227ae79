/*
 * Brings up OpenXR on a desktop build only when a runtime is registered, and otherwise leaves the
 * app in desktop preview. Start gives up if the -no-xr argument is present or no runtime file is
 * found. Otherwise it initializes the XR loader synchronously and starts its subsystems. The
 * _startedSubsystems flag records that last step, so OnDestroy stops subsystems and deinitializes
 * the loader only when Start got that far. Runtime detection checks the XR_RUNTIME_JSON
 * environment variable first and then the machine-wide OpenXR registry entry, read through
 * RegGetValue.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.XR.Management;

namespace Sytedex.App
{
    /// <summary>
    /// Starts XR subsystems only when an active OpenXR runtime is found.
    /// Without one the app continues in desktop preview mode.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class DesktopXrRuntimeInitializer : MonoBehaviour
    {
        /// <summary>
        /// Set only after StartSubsystems returns, so any early return in Start means teardown is
        /// skipped.
        /// </summary>
        private bool _startedSubsystems;

        private void Start()
        {
            // HasArgument matches whole arguments and ignores case, so -NO-XR disables XR but
            // -no-xr=1 does not.
            if (HasArgument("-no-xr") || !HasActiveOpenXrRuntime())
            {
                Debug.Log("[Sytedex][XR] No active OpenXR runtime; continuing in desktop preview mode.");
                return;
            }

            var manager = XRGeneralSettings.Instance?.Manager;
            if (manager == null)
            {
                Debug.LogWarning("[Sytedex][XR] XR Manager settings are unavailable.");
                return;
            }

            manager.InitializeLoaderSync();
            // A null activeLoader means no loader initialized; returning here leaves
            // _startedSubsystems false.
            if (manager.activeLoader == null)
            {
                Debug.LogWarning("[Sytedex][XR] OpenXR loader could not initialize; continuing on desktop.");
                return;
            }

            manager.StartSubsystems();
            _startedSubsystems = true;
            Debug.Log("[Sytedex][XR] Desktop OpenXR runtime initialized.");
        }

        private void OnDestroy()
        {
            if (!_startedSubsystems)
            {
                return;
            }

            XRManagerSettings manager = XRGeneralSettings.Instance?.Manager;
            manager?.StopSubsystems();
            manager?.DeinitializeLoader();
        }

        private static bool HasArgument(string target)
        {
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                if (string.Equals(argument, target, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasActiveOpenXrRuntime()
        {
            string explicitRuntime = Environment.GetEnvironmentVariable("XR_RUNTIME_JSON");
            // The override counts only when it names an existing file; otherwise detection falls
            // through to the registry.
            if (!string.IsNullOrWhiteSpace(explicitRuntime) && System.IO.File.Exists(explicitRuntime))
            {
                return true;
            }

            try
            {
                var path = new StringBuilder(1024);
                // RegGetValue takes the buffer size in bytes: 1024 UTF-16 chars times 2 bytes
                // gives 2048.
                uint size = (uint)(path.Capacity * sizeof(char));
                const int HkeyLocalMachine = unchecked((int)0x80000002);
                string runtime = RegGetValue(
                    new IntPtr(HkeyLocalMachine),
                    @"SOFTWARE\Khronos\OpenXR\1",
                    "ActiveRuntime",
                    2,
                    out _,
                    path,
                    ref size) == 0 ? path.ToString() : string.Empty;
                return !string.IsNullOrWhiteSpace(runtime) && System.IO.File.Exists(runtime);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Sytedex][XR] Could not inspect the OpenXR runtime registry: " + exception.Message);
                return false;
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegGetValue(
            IntPtr hkey,
            string subKey,
            string value,
            uint flags,
            out uint valueType,
            StringBuilder data,
            ref uint dataSize);
    }
}
