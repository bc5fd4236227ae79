// Stand-in for Unity's SceneManagement: Scene, LoadSceneMode and SceneManager. A scene's root
// objects come from EngineHost.SceneBuilder; loads complete at the start of the next frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are tracked here as a name and a handle, and LoadSceneMode has only Single. LoadScene
    /// and LoadSceneAsync only record the pending name. ProcessPendingLoad then calls
    /// EngineLoop.DestroySceneObjects, makes a scene with the next handle active and asks
    /// EngineHost.SceneBuilder to build it. After that it runs the sceneLoaded handlers, runs the
    /// AfterSceneLoad initialize methods on the first load only, and marks the async operation
    /// done.
    /// </summary>
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }
        internal int handle { get; }

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public enum LoadSceneMode
    {
        Single = 0
    }

    public class SceneManager
    {
        static Scene s_active;
        static int s_nextHandle;
        static string s_pending;
        static AsyncOperation s_pendingOperation;
        static bool s_firstLoadDone;

        internal static readonly Scene DontDestroyScene = new Scene("DontDestroyOnLoad", -1);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            s_pending = sceneName;
            s_pendingOperation = null;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            s_pending = sceneName;
            s_pendingOperation = new AsyncOperation();
            return s_pendingOperation;
        }

        internal static void Reset()
        {
            s_active = default;
            s_nextHandle = 0;
            s_pending = null;
            s_pendingOperation = null;
            s_firstLoadDone = false;
            sceneLoaded = null;
        }

        internal static void ProcessPendingLoad()
        {
            if (s_pending == null)
            {
                return;
            }
            string name = s_pending;
            var operation = s_pendingOperation;
            s_pending = null;
            s_pendingOperation = null;
            // Unlike Unity, where a scene missing from the build settings is only logged and the
            // current scene stays, here the old scene's objects are destroyed, a new active scene
            // is made and the sceneLoaded handlers still run even when SceneBuilder reports the
            // name unknown.
            EngineLoop.DestroySceneObjects();
            s_active = new Scene(name, ++s_nextHandle);
            bool known = EngineHost.SceneBuilder?.Invoke(name) ?? false;
            if (!known)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
            }
            // A failing handler is logged and the others still run, as in Unity.
            foreach (var handler in sceneLoaded?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    ((Action<Scene, LoadSceneMode>)handler)(s_active, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            if (!s_firstLoadDone)
            {
                s_firstLoadDone = true;
                RunInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad);
            }
            if (operation != null)
            {
                operation.isDone = true;
            }
        }

        // The game's [RuntimeInitializeOnLoadMethod] statics, found in every assembly that uses
        // the engine (referenced ones are loaded first so none is missed).
        static void RunInitializeMethods(RuntimeInitializeLoadType loadType)
        {
            foreach (var method in InitializeMethods())
            {
                var attr = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attr.loadType != loadType)
                {
                    continue;
                }
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        static List<MethodInfo> InitializeMethods()
        {
            var engine = typeof(SceneManager).Assembly;
            var seen = new HashSet<string>();
            var assemblies = new List<Assembly>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                if (a.IsDynamic || !seen.Add(a.FullName) || a == engine)
                {
                    continue;
                }
                bool usesEngine = false;
                foreach (var r in a.GetReferencedAssemblies())
                {
                    if (r.Name == engine.GetName().Name)
                    {
                        usesEngine = true;
                    }
                }
                if (!usesEngine)
                {
                    continue;
                }
                assemblies.Add(a);
                foreach (var r in a.GetReferencedAssemblies())
                {
                    if (seen.Contains(r.FullName))
                    {
                        continue;
                    }
                    try
                    {
                        queue.Enqueue(Assembly.Load(r));
                    }
                    catch (Exception)
                    {
                        // An optional reference that is not deployed cannot hold game scripts we run.
                    }
                }
            }
            var methods = new List<MethodInfo>();
            foreach (var a in assemblies)
            {
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (var t in types)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0)
                        {
                            methods.Add(m);
                        }
                    }
                }
            }
            return methods;
        }
    }
}
