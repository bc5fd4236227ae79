// Stand-in for Unity's coroutine types: YieldInstruction, Coroutine, CustomYieldInstruction,
// WaitForEndOfFrame, WaitForSecondsRealtime and AsyncOperation. EngineLoop steps them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal bool AtEndOfFrame;
        internal object WaitFor;
        internal int LastStepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Waits in unscaled time, so it still ends while Time.timeScale is 0.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double _until = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0)
                {
                    _until = Time.realtimeSinceStartupAsDouble + waitTime;
                }
                if (Time.realtimeSinceStartupAsDouble < _until)
                {
                    return true;
                }
                _until = -1;
                return false;
            }
        }

        public override void Reset()
        {
            _until = -1;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}
