/*
 * Records wall-clock frame times for a timed camera tour and writes a JSON performance report when
 * the tour ends. It runs only when the performance flag is on the command line. Start reads the
 * options, refuses runs that lack a real graphics device or that use a fixed capture clock, and
 * sets the timing baseline. Each Update adds a frame sample, samples allocated memory about once a
 * second, and moves the player camera to the next locked view every 30 seconds. RecordView closes
 * each view's statistics. Finish builds the report from all samples, and OnApplicationQuit calls
 * it if the app quits before the tour finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sytedex.Scenario;
using Sytedex.Social;
using UnityEngine;
using UnityEngine.Profiling;

namespace Sytedex.App
{
    // Direct Play-Mode performance harness. It measures wall-clock frames after
    // the startup window and deliberately never changes Time.timeScale.
    // It is activated only when the performance command-line flag is passed.
    public sealed class RuntimePerformanceProbe : MonoBehaviour
    {
        /// <summary>
        /// One entry per visit to a view: view is the index into Positions, frames is how many
        /// samples that visit recorded, and p95Ms is their nearest-rank 95th percentile.
        /// </summary>
        [Serializable] public sealed class RouteSample { public int view; public int frames; public double p95Ms; }

        [Serializable] public sealed class Report
        {
            public string utc, gpu, scene, quality, mode;
            public int width, height, frames, encounters, movingNpcs, collisionStops;
            public double elapsedSeconds, meanMs, medianMs, p95Ms, p99Ms, maxMs, averageFps;
            public long initialAllocatedBytes, peakAllocatedBytes, finalAllocatedBytes;
            public int over33Ms, over50Ms;
            public bool captureClockDisabled, completed;
            public RouteSample[] views;
        }

        /// <summary>
        /// Frame times in milliseconds, in arrival order; Update stops appending at 300000 samples.
        /// </summary>
        readonly List<double> _frames = new List<double>(240000);
        /// <summary>
        /// _nextMemory starts at 0, so the first Update samples memory at once and then about once
        /// per realtime second.
        /// </summary>
        double _started, _last, _nextMemory;
        long _initialMemory, _peakMemory, _finalMemory;
        /// <summary>
        /// _routeIndex starts at -1, so the first Update always counts as a view change, and
        /// RecordView records nothing for it; _viewStart is where the current view's samples begin
        /// in _frames.
        /// </summary>
        int _viewStart = 0, _routeIndex = -1;
        bool _finished;
        string _output;
        DesktopThirdPersonController _player;
        float _duration = 1800f;
        readonly List<RouteSample> _routes = new List<RouteSample>();
        // Locked clean/light views only. These are deterministic repeatable
        // comparisons of the intended playable layout, not showcase camera motion.
        static readonly Vector3[] Positions = {
            new Vector3(0, 0, 1), new Vector3(-12, 0, 19),
            new Vector3(-22, 0, 18), new Vector3(20, 0, 18), new Vector3(0, 0, 28),
            new Vector3(0, 0, 4)
        };

        void Start()
        {
            var args = Environment.GetCommandLineArgs();
            // Destroy(this) removes only this component, so without the flag the probe costs
            // nothing after the first frame.
            if (!args.Contains("-sytedex-performance-test")) { Destroy(this); return; }
            // The loop stops one short of the end so that args[i + 1], the value after a flag,
            // always exists.
            for (var i = 0; i < args.Length - 1; i++)
            {
                // For example "5" becomes 30 seconds and "10000" becomes 7200; an unparseable
                // value keeps the 1800-second default.
                if (args[i] == "-sytedex-performance-seconds" &&
                    float.TryParse(args[i + 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var seconds))
                    _duration = Mathf.Clamp(seconds, 30f, 7200f);
                if (args[i] == "-sytedex-performance-output") _output = args[i + 1];
            }
            // A positive captureDeltaTime makes Unity advance time by a fixed step per frame, so
            // realtime deltas would no longer show real frame cost.
            if (Time.captureDeltaTime > 0f ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Debug.LogError("[Sytedex][Performance] Requires a real graphics device and wall-frame timing.");
                // No output path, so Update and OnApplicationQuit write no report.
                _output = null;
                // Exit code 2 marks the refused run; returning here skips the timing baseline
                // entirely.
                Application.Quit(2);
                return;
            }
            if (_output == null) _output = Path.Combine(Application.persistentDataPath, "performance.json");
            _player = FindFirstObjectByType<DesktopThirdPersonController>();
            // Keeps frames coming when the window loses focus, so the tour does not stall.
            Application.runInBackground = true;
            // Both are set to the same instant, so the first Update's delta runs from Start.
            _started = _last = Time.realtimeSinceStartupAsDouble;
            _initialMemory = Profiler.GetTotalAllocatedMemoryLong();
            Debug.Log("[Sytedex][Performance] Real-time diagnostic tour started; no fixed simulation clock.");
        }

        void Update()
        {
            if (_finished || string.IsNullOrEmpty(_output)) return;
            var now = Time.realtimeSinceStartupAsDouble;
            var elapsed = now - _started;
            var frameMs = (now - _last) * 1000d;
            _last = now;
            // Samples are kept only after the 10-second startup window, while time is not paused,
            // for positive deltas, and below the cap.
            if (elapsed > 10d && Time.timeScale > 0f && frameMs > 0 && _frames.Count < 300000)
                _frames.Add(frameMs);
            if (now >= _nextMemory)
            {
                _nextMemory = now + 1;
                _finalMemory = Profiler.GetTotalAllocatedMemoryLong();
                _peakMemory = Math.Max(_peakMemory, _finalMemory);
            }
            // Each view lasts 30 seconds and the six views repeat every 180; for example, 95
            // seconds elapsed gives 95/30 = 3, so view 3.
            var routeIndex = (int)(elapsed / 30d) % Positions.Length;
            if (routeIndex != _routeIndex)
            {
                RecordView();
                _routeIndex = routeIndex;
                // The player is moved only on a view change, and view 1 passes 330 instead of 0 as
                // the second argument.
                if (_player != null) _player.SetVisualQaView(Positions[routeIndex], routeIndex == 1 ? 330 : 0, 8f);
            }
            // Finish sets _finished, so every later Update returns early.
            if (elapsed >= _duration) Finish(elapsed, true);
        }

        void OnApplicationQuit()
        {
            // A quit before the tour ends still writes a report, marked not completed; Finish then
            // does not call Quit again.
            if (!_finished && !string.IsNullOrEmpty(_output))
                Finish(Time.realtimeSinceStartupAsDouble - _started, false);
        }

        void Finish(double elapsed, bool complete)
        {
            // Set first so the OnApplicationQuit raised by Application.Quit(0) below does not
            // write a second report.
            _finished = true;
            // Closes the view that was running when the tour ended.
            RecordView();
            // One sorted copy feeds the median, the percentiles and the max, which is the last
            // element.
            var sorted = _frames.OrderBy(x => x).ToArray();
            var mean = sorted.Length == 0 ? 0 : sorted.Average();
            var director = FindFirstObjectByType<SmallvilleSocialDirector>();
            // With no social director in the scene, the encounter, motion and collision counts
            // report 0.
            var report = new Report {
                utc = DateTime.UtcNow.ToString("O"), gpu = SystemInfo.graphicsDeviceName,
                scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                quality = QualitySettings.names[QualitySettings.GetQualityLevel()],
                width = Screen.width, height = Screen.height,
                mode = "offline diagnostic camera tour; natural NPC roaming; 10-second startup excluded",
                frames = sorted.Length, elapsedSeconds = elapsed, meanMs = mean, averageFps = mean > 0 ? 1000d / mean : 0,
                medianMs = Percentile(sorted, .50), p95Ms = Percentile(sorted, .95),
                p99Ms = Percentile(sorted, .99), maxMs = sorted.Length == 0 ? 0 : sorted[sorted.Length - 1],
                over33Ms = sorted.Count(x => x > 33.333), over50Ms = sorted.Count(x => x > 50d),
                initialAllocatedBytes = _initialMemory, peakAllocatedBytes = _peakMemory,
                finalAllocatedBytes = _finalMemory, captureClockDisabled = Time.captureDeltaTime == 0f,
                completed = complete, encounters = director?.CompletedEncounterCount ?? 0,
                movingNpcs = director?.ConfirmedMotionCount ?? 0,
                collisionStops = director?.CollisionStopCount ?? 0, views = _routes.ToArray()
            };
            try
            {
                // Creates the parent folder first; a relative output path is resolved against the
                // process working directory.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_output)));
                File.WriteAllText(_output, JsonUtility.ToJson(report, true));
            }
            catch (Exception error) { Debug.LogError("[Sytedex][Performance] Report failed: " + error.GetType().Name); }
            Debug.Log($"[Sytedex][Performance] COMPLETE frames={report.frames} " +
                $"mean={mean:F2}ms p95={report.p95Ms:F2}ms");
            if (complete) Application.Quit(0);
        }

        void RecordView()
        {
            if (_routeIndex >= 0 && _frames.Count > _viewStart)
            {
                // Only this view's samples, from _viewStart onward, are sorted, so each view's p95
                // is independent of earlier views.
                var values = _frames.Skip(_viewStart).OrderBy(x => x).ToArray();
                _routes.Add(new RouteSample { view = _routeIndex, frames = values.Length,
                    p95Ms = Percentile(values, .95) });
            }
            _viewStart = _frames.Count;
        }

        /// <summary>
        /// Nearest-rank percentile on an ascending array; for example, 200 samples at 0.95 pick
        /// index ceil(190) - 1 = 189, and 1 sample picks index 0. An empty or null array gives 0.
        /// </summary>
        public static double Percentile(double[] sorted, double fraction)
        {
            if (sorted == null || sorted.Length == 0) return 0;
            return sorted[Math.Max(0, Math.Min(sorted.Length - 1,
                (int)Math.Ceiling(sorted.Length * fraction) - 1))];
        }
    }
}
