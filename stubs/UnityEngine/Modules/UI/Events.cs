// Stand-in for Unity's UnityEngine.Events (no inspector or UI input here): UnityEvent keeps the listeners
// added to it; nothing in the app raises one.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) listeners.Add(call); }
    }
}
