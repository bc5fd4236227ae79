// Stand-in for Unity's player loop: the object registry, the MonoBehaviour messages in Unity's
// order (Awake, OnEnable, Start, Update, coroutines, LateUpdate, OnGUI, end of frame, OnDisable,
// OnDestroy), deferred destruction, scene loads and the main-thread SynchronizationContext.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static partial class EngineLoop
    {
        // Hooks the input/IMGUI/render stand-in fills in its own file.
        static partial void BeforeUpdate();
        static partial void DispatchGui(List<MonoBehaviour> guiBehaviours);
        static partial void RenderFrame();
        static partial void AfterFrame();

        // Set by the render stand-in if it wants to finish a primitive (mesh, material).
        internal static Action<GameObject, PrimitiveType> PrimitiveCreated;

        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static bool s_behavioursDirty;
        static long s_sequence;
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<Object> s_pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_executionOrder = new Dictionary<Type, int>();
        static MainThreadContext s_context = new MainThreadContext();
        internal static Thread MainThread = Thread.CurrentThread;

        internal static void Reset()
        {
            // Objects of an earlier run turn to null without any message.
            foreach (var go in s_objects)
            {
                foreach (var c in go._components)
                {
                    c.MarkDestroyed();
                }
                go.MarkDestroyed();
            }
            s_objects.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_pendingDestroy.Clear();
            s_behavioursDirty = false;
            s_context = new MainThreadContext();
            MainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(s_context);
        }

        internal static Type EngineType(string fullName) => typeof(EngineLoop).Assembly.GetType(fullName);

        // ---- registry -------------------------------------------------------------------------

        internal static void Register(GameObject go)
        {
            s_objects.Add(go);
        }

        internal static IEnumerable<GameObject> SceneObjects()
        {
            foreach (var go in s_objects.ToArray())
            {
                if (!go.IsDestroyed)
                {
                    yield return go;
                }
            }
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject))
            {
                foreach (var go in SceneObjects())
                {
                    if (includeInactive || go.activeInHierarchy)
                    {
                        yield return go;
                    }
                }
                yield break;
            }
            foreach (var go in SceneObjects())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (var c in go._components.ToArray())
                {
                    if (!c.IsDestroyed && type.IsInstanceOfType(c))
                    {
                        yield return c;
                    }
                }
            }
        }

        static int ExecutionOrder(Type t)
        {
            if (!s_executionOrder.TryGetValue(t, out int order))
            {
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                order = attr?.order ?? 0;
                s_executionOrder[t] = order;
            }
            return order;
        }

        // Live behaviours in execution order, then creation order.
        static List<MonoBehaviour> Behaviours()
        {
            if (s_behavioursDirty)
            {
                s_behaviours.RemoveAll(b => b.IsDestroyed);
                var sorted = s_behaviours.OrderBy(b => ExecutionOrder(b.GetType())).ThenBy(b => b._sequence).ToList();
                s_behaviours.Clear();
                s_behaviours.AddRange(sorted);
                s_behavioursDirty = false;
            }
            return new List<MonoBehaviour>(s_behaviours);
        }

        // ---- messages -------------------------------------------------------------------------

        static MethodInfo FindMessage(Type type, string name, bool withArgument)
        {
            var key = (type, withArgument ? name + "/1" : name);
            if (s_messages.TryGetValue(key, out var cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition)
                    {
                        continue;
                    }
                    int count = m.GetParameters().Length;
                    if (count == 0 || (withArgument && count == 1))
                    {
                        if (found == null || m.GetParameters().Length > found.GetParameters().Length)
                        {
                            found = m;
                        }
                    }
                }
            }
            s_messages[key] = found;
            return found;
        }

        internal static bool HasMessage(MonoBehaviour b, string name) => FindMessage(b.GetType(), name, false) != null;

        static object Invoke(MonoBehaviour b, string name)
        {
            var m = FindMessage(b.GetType(), name, false);
            if (m == null)
            {
                return null;
            }
            return InvokeMethod(b, m, null);
        }

        static object InvokeMethod(object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        // For the IMGUI stand-in: calls a behaviour's OnGUI once.
        internal static void InvokeOnGui(MonoBehaviour b)
        {
            if (!b.IsDestroyed)
            {
                Invoke(b, "OnGUI");
            }
        }

        // For the input stand-in: a click on a collider sends OnMouseDown to its GameObject.
        internal static void SendMouseDown(Collider collider)
        {
            if (collider == null || !collider.gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (var b in collider.gameObject.GetComponents<MonoBehaviour>())
            {
                if (b.isActiveAndEnabled)
                {
                    Invoke(b, "OnMouseDown");
                }
            }
        }

        internal static void SendMessage(GameObject go, string methodName, object value, bool hasValue)
        {
            bool received = false;
            if (go.activeInHierarchy)
            {
                foreach (var b in go.GetComponents<MonoBehaviour>())
                {
                    var m = FindMessage(b.GetType(), methodName, hasValue);
                    if (m == null)
                    {
                        continue;
                    }
                    received = true;
                    InvokeMethod(b, m, m.GetParameters().Length == 1 ? new[] { value } : null);
                }
            }
            if (!received)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        // ---- lifecycle ------------------------------------------------------------------------

        internal static void ComponentAdded(Component c)
        {
            if (c is not MonoBehaviour b)
            {
                return;
            }
            b._sequence = ++s_sequence;
            s_behaviours.Add(b);
            s_behavioursDirty = true;
            if (b.gameObject.activeInHierarchy)
            {
                Awake(b);
                // Awake may have disabled the behaviour or deactivated its object.
                if (b.enabled && !b.IsDestroyed && b.gameObject.activeInHierarchy)
                {
                    Enable(b);
                }
            }
        }

        static void Awake(MonoBehaviour b)
        {
            if (b._awoken)
            {
                return;
            }
            b._awoken = true;
            Invoke(b, "Awake");
        }

        static void Enable(MonoBehaviour b)
        {
            if (b._enableSent || b.IsDestroyed)
            {
                return;
            }
            b._enableSent = true;
            Invoke(b, "OnEnable");
        }

        static void Disable(MonoBehaviour b)
        {
            if (!b._enableSent)
            {
                return;
            }
            b._enableSent = false;
            Invoke(b, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (behaviour is not MonoBehaviour b || b.IsDestroyed || b.gameObject == null || !b._awoken || !b.gameObject.activeInHierarchy)
            {
                return;
            }
            if (b.enabled)
            {
                Enable(b);
            }
            else
            {
                Disable(b);
            }
        }

        // Called after activeSelf or the parent changed; sends the messages for the subtree.
        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive)
            {
                return;
            }
            foreach (var node in Subtree(go))
            {
                if (node != go && !node.activeSelf)
                {
                    continue;
                }
                foreach (var b in node.GetComponents<MonoBehaviour>())
                {
                    if (!node.activeInHierarchy && now)
                    {
                        continue;
                    }
                    if (now)
                    {
                        Awake(b);
                        if (b.enabled && !b.IsDestroyed && node.activeInHierarchy)
                        {
                            Enable(b);
                        }
                    }
                    else
                    {
                        Disable(b);
                        StopAllCoroutines(b);
                    }
                }
            }
        }

        static List<GameObject> Subtree(GameObject go)
        {
            var list = new List<GameObject>();
            var stack = new Stack<Transform>();
            stack.Push(go.transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                list.Add(t.gameObject);
                for (int i = t._children.Count - 1; i >= 0; i--)
                {
                    stack.Push(t._children[i]);
                }
            }
            return list;
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj == null || s_pendingDestroy.Contains(obj))
            {
                return;
            }
            s_pendingDestroy.Add(obj);
        }

        static void FlushDestroyed()
        {
            while (s_pendingDestroy.Count > 0)
            {
                var batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var o in batch)
                {
                    DestroyNow(o);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                var nodes = Subtree(go);
                foreach (var node in nodes)
                {
                    foreach (var b in node.GetComponents<MonoBehaviour>())
                    {
                        Disable(b);
                        StopAllCoroutines(b);
                    }
                }
                foreach (var node in nodes)
                {
                    foreach (var c in node._components.ToArray())
                    {
                        if (c is MonoBehaviour b && b._awoken && !b.IsDestroyed)
                        {
                            Invoke(b, "OnDestroy");
                        }
                        c.MarkDestroyed();
                    }
                    node.MarkDestroyed();
                    s_objects.Remove(node);
                }
                go.transform.DetachFromParent();
                s_behavioursDirty = true;
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (obj is Component component)
            {
                if (component is MonoBehaviour b)
                {
                    Disable(b);
                    StopAllCoroutines(b);
                    if (b._awoken)
                    {
                        Invoke(b, "OnDestroy");
                    }
                    s_behavioursDirty = true;
                }
                component.MarkDestroyed();
                component.gameObject?._components.Remove(component);
                return;
            }
            obj.MarkDestroyed();
        }

        // ---- clone ----------------------------------------------------------------------------

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, original.GetType(), typeof(Object));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var clone = CloneTree(source, parent);
            clone.name = source.name + "(Clone)";
            if (position.HasValue)
            {
                clone.transform.position = position.Value;
            }
            if (rotation.HasValue)
            {
                clone.transform.rotation = rotation.Value;
            }
            ActivationChanged(clone, false);
            if (original is Component oc)
            {
                int index = source._components.IndexOf(oc);
                return index >= 0 && index < clone._components.Count ? clone._components[index] : null;
            }
            return clone;
        }

        static GameObject CloneTree(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name, false, null);
            go.SetActiveSilently(false);
            go.transform.CopyLocalFrom(source.transform);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            foreach (var c in source._components)
            {
                if (c is Transform || c.IsDestroyed)
                {
                    continue;
                }
                var copy = go.AddComponentSilently(c.GetType());
                // The copy takes every non-readonly instance field as it stands, private and
                // unserialized ones included, and references into the source hierarchy still point
                // at the source objects; Unity's Instantiate copies serialized fields only and
                // points in-hierarchy references at the clones.
                CopyFields(c, copy, c.GetType(), typeof(Component));
                if (copy is MonoBehaviour b)
                {
                    b._awoken = false;
                    b._started = false;
                    b._enableSent = false;
                    b._sequence = ++s_sequence;
                    s_behaviours.Add(b);
                    s_behavioursDirty = true;
                }
            }
            foreach (var child in source.transform._children.ToArray())
            {
                var c = CloneTree(child.gameObject, go.transform);
                c.SetActiveSilently(child.gameObject.activeSelf);
            }
            go.SetActiveSilently(source.activeSelf);
            return go;
        }

        static void CopyFields(object from, object to, Type type, Type stopAt)
        {
            // The walk stops before Behaviour, so the source's enabled flag is not carried over by
            // this copy, unlike Unity's Instantiate, which keeps a disabled component disabled.
            for (Type t = type; t != null && t != stopAt && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly)
                    {
                        f.SetValue(to, f.GetValue(from));
                    }
                }
            }
        }

        // ---- coroutines -----------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c != null)
            {
                c.Done = true;
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_coroutines)
            {
                if (c.Owner == owner)
                {
                    c.Done = true;
                }
            }
        }

        // Runs a coroutine to its next wait.
        static void Step(Coroutine c)
        {
            c.LastStepFrame = Time.frameCount;
            c.WaitFor = null;
            while (!c.Done)
            {
                if (c.Owner == null)
                {
                    c.Done = true;
                    return;
                }
                var top = c.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.Done = true;
                    return;
                }
                if (!moved)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0)
                    {
                        c.Done = true;
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case null:
                        return;
                    case WaitForEndOfFrame:
                        c.AtEndOfFrame = true;
                        return;
                    case Coroutine:
                    case AsyncOperation:
                        c.WaitFor = current;
                        return;
                    case IEnumerator nested:
                        c.Stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }

        static void RunCoroutines()
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.Done || c.AtEndOfFrame || c.LastStepFrame == Time.frameCount)
                {
                    continue;
                }
                if (c.WaitFor is Coroutine other && !other.Done)
                {
                    continue;
                }
                if (c.WaitFor is AsyncOperation op && !op.isDone)
                {
                    continue;
                }
                Step(c);
            }
            s_coroutines.RemoveAll(c => c.Done);
        }

        static void RunEndOfFrameCoroutines()
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.Done || !c.AtEndOfFrame)
                {
                    continue;
                }
                c.AtEndOfFrame = false;
                Step(c);
            }
            s_coroutines.RemoveAll(c => c.Done);
        }

        // ---- the frame ------------------------------------------------------------------------

        static bool Runs(MonoBehaviour b) => !b.IsDestroyed && b._enableSent && b.gameObject.activeInHierarchy;

        internal static void RunFrame()
        {
            if (SynchronizationContext.Current != s_context)
            {
                SynchronizationContext.SetSynchronizationContext(s_context);
            }
            Time.BeginFrame();
            BeforeUpdate();
            SceneManager.ProcessPendingLoad();
            // RunFrame sends no FixedUpdate message; Unity runs FixedUpdate and its physics step
            // before Update.
            RunStarts();
            foreach (var b in Behaviours())
            {
                if (Runs(b) && b._started)
                {
                    Invoke(b, "Update");
                }
            }
            RunCoroutines();
            s_context.Drain();
            FlushDestroyed();
            foreach (var b in Behaviours())
            {
                if (Runs(b) && b._started)
                {
                    Invoke(b, "LateUpdate");
                }
            }
            var gui = new List<MonoBehaviour>();
            foreach (var b in Behaviours())
            {
                if (Runs(b) && HasMessage(b, "OnGUI"))
                {
                    gui.Add(b);
                }
            }
            DispatchGui(gui);
            RenderFrame();
            RunEndOfFrameCoroutines();
            FlushDestroyed();
            AfterFrame();
            if (Application.QuitPending && !EngineHost.QuitRequested)
            {
                Shutdown();
            }
        }

        static void RunStarts()
        {
            // Start may add components whose Start then runs in the same pass.
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (var b in Behaviours())
                {
                    if (!Runs(b) || b._started)
                    {
                        continue;
                    }
                    b._started = true;
                    any = true;
                    if (Invoke(b, "Start") is IEnumerator routine && !b.IsDestroyed && b.gameObject.activeInHierarchy)
                    {
                        StartCoroutine(b, routine);
                    }
                }
                FlushDestroyed();
                if (!any)
                {
                    break;
                }
            }
        }

        // Application.Quit: OnApplicationQuit, then every object is torn down.
        static void Shutdown()
        {
            foreach (var b in Behaviours())
            {
                if (!b.IsDestroyed && b._awoken)
                {
                    Invoke(b, "OnApplicationQuit");
                }
            }
            foreach (var go in SceneObjects().ToList())
            {
                if (!go.IsDestroyed && go.transform.parent == null)
                {
                    DestroyNow(go);
                }
            }
            PlayerPrefs.Save();
            EngineHost.QuitRequested = true;
            EngineHost.ExitCode = Application.QuitCode;
        }

        // Scene load: every root not kept by DontDestroyOnLoad goes.
        internal static void DestroySceneObjects()
        {
            foreach (var go in SceneObjects().ToList())
            {
                if (!go.IsDestroyed && go.transform.parent == null && !go.KeptAcrossLoads)
                {
                    DestroyNow(go);
                }
            }
            FlushDestroyed();
        }

        internal static void DrainContext() => s_context?.Drain();

        // The main-thread context: async continuations queue here and run inside the frame.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                _queue.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim(false))
                {
                    _queue.Enqueue((s =>
                    {
                        try
                        {
                            d(s);
                        }
                        finally
                        {
                            done.Set();
                        }
                    }, state));
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            // Runs what was queued before the drain began; later posts wait for the next one.
            public void Drain()
            {
                int count = _queue.Count;
                for (int i = 0; i < count && _queue.TryDequeue(out var item); i++)
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
