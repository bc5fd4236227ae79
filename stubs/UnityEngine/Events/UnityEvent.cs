// Stand-in for Unity's UnityEngine.Events as the game uses it: an event with one argument
// (UnityEvent<T0>) holding callbacks (UnityAction<T0>). Invoke calls the listeners in the order they
// were added.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in _listeners.ToArray()) call?.Invoke(arg0);
        }
    }
}
