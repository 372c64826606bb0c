// Stand-in for UnityEngine.Component / Behaviour / MonoBehaviour and coroutines (Unity engine): components on a GameObject, run by StandIn.Engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }

    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started, enabledNow;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name ?? ""; set { if (go != null) go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; StandIn.Engine.Enablement(this); } }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step(false);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in routines.ToArray()) c.Stop(); }
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { internal float s; public WaitForSeconds(float seconds) { s = seconds; } }
    public partial class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public bool isDone => done;
        internal void Finish() => done = true;
    }

    // A running coroutine: a stack of enumerators and what the top one waits for.
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        float until;
        int frame = -1;
        internal bool Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator root) { Owner = owner; stack.Push(root); }
        internal void Stop() { Done = true; stack.Clear(); Owner.routines.Remove(this); }

        // Resume if what it waits for is over; endOfFrame: the pass after OnGUI, where only WaitForEndOfFrame resumes.
        internal void Step(bool endOfFrame)
        {
            if (Done) return;
            if (endOfFrame != (wait is WaitForEndOfFrame) || (!endOfFrame && frame == Time.frameCount)) return;
            switch (wait)
            {
                case WaitForSeconds _ when Time.time < until: return;
                case AsyncOperation op when !op.isDone: return;
                case Coroutine co when !co.Done: return;
            }
            wait = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { StandIn.Engine.Error(Owner.GetType().Name + " coroutine", e); Stop(); return; }
                if (Done) return;
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator ie) { stack.Push(ie); continue; }
                wait = y; frame = Time.frameCount;
                if (y is WaitForSeconds ws) until = Time.time + ws.s;
                return;
            }
            Done = true;
            Owner.routines.Remove(this);
        }
    }
}
