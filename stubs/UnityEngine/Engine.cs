// Stand-in for the Unity engine (UnityEngine): the host's frame loop and the coroutine scheduler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Host only, not a Unity type. One RunFrame call is one frame.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Update on active live behaviours, then one step of every coroutine. Both lists are
        // snapshot first, so what is added during the frame starts next frame.
        public static void RunFrame()
        {
            var live = behaviours.ToArray();
            var routines = coroutines.ToArray();
            foreach (var b in live)
                if (b && b.gameObject.activeSelf) Call(b, "Update");
            foreach (var co in routines) co.Step();
            behaviours.RemoveAll(b => !b);
            coroutines.RemoveAll(c => c.done);
        }

        internal static void CallOnAll(string method)
        {
            foreach (var b in behaviours.ToArray())
                if (b) Call(b, method);
        }

        // Calls a parameterless instance method of any visibility, declared on the type or a base type.
        // Exceptions are logged, as the engine does for its messages.
        internal static void Call(object target, string method)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        AsyncOperation waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // Runs until the routine yields something that waits: null or a plain object (one frame) or
        // an AsyncOperation (until isDone). A yielded IEnumerator runs first, inside the same step.
        internal void Step()
        {
            if (done) return;
            if (waitFor != null)
            {
                if (!waitFor.isDone) return;
                waitFor = null;
            }
            while (stack.Count > 0)
            {
                if (!owner) break;
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is AsyncOperation op) waitFor = op;
                return;
            }
            done = true;
            stack.Clear();
        }
    }
}
