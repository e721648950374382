// Stand-in for the Unity engine's player loop: message calls by name (Awake, OnEnable, Update,
// OnGUI, ...), Invoke timers, the frame clock and the main-thread queue. Engine.Tick is the
// stand-in call that the example host and the tests use to advance one frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Repeat;
        }

        internal static readonly List<GameObject> s_objects = new();
        internal static readonly List<Invocation> s_invokes = new();
        internal static readonly List<(Object Target, float Due)> s_pendingDestroy = new();
        private static readonly object s_printLock = new();

        /// <summary>Work that other threads hand to the main thread; drained once a tick.</summary>
        public static readonly ConcurrentQueue<Action> MainThreadQueue = new();

        public static void Print(string line)
        {
            lock (s_printLock)
            {
                System.Console.Out.WriteLine(line);
                System.Console.Out.Flush();
            }
        }

        public static void Tick(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            RunInvokes();
            foreach (Behaviour behaviour in LiveBehaviours())
            {
                Call(behaviour, "Update");
            }

            GUI.BeginFrame();
            foreach (Behaviour behaviour in LiveBehaviours())
            {
                Call(behaviour, "OnGUI");
            }

            GUI.EndFrame();
            Input.EndFrame();
            foreach (var pending in s_pendingDestroy.Where(p => p.Due <= Time.time).ToList())
            {
                s_pendingDestroy.Remove(pending);
                Object.Destroy(pending.Target);
            }

            while (MainThreadQueue.TryDequeue(out Action action))
            {
                Guard(action);
            }
        }

        private static List<Behaviour> LiveBehaviours() =>
            s_objects.Where(o => o.m_live).SelectMany(o => o.m_components).OfType<Behaviour>()
                .Where(b => b.enabled && b.m_awoken && !b.m_destroyed).ToList();

        private static void RunInvokes()
        {
            for (int guard = 0; guard < 1000; guard++)
            {
                Invocation due = s_invokes.Where(i => i.Due <= Time.time).OrderBy(i => i.Due).FirstOrDefault();
                if (due == null)
                {
                    return;
                }

                if (due.Repeat > 0f)
                {
                    due.Due += due.Repeat;
                }
                else
                {
                    s_invokes.Remove(due);
                }

                if (due.Target == null)
                {
                    s_invokes.Remove(due);
                    continue;
                }

                if (due.Target.gameObject.m_live && due.Target.enabled)
                {
                    Call(due.Target, due.Method);
                }
            }
        }

        internal static void Schedule(MonoBehaviour target, string method, float time, float repeat) =>
            s_invokes.Add(new Invocation { Target = target, Method = method, Due = Time.time + time, Repeat = repeat });

        internal static void Wake(Component component)
        {
            if (!component.m_awoken)
            {
                component.m_awoken = true;
                Call(component, "Awake");
            }

            if (component is Behaviour { enabled: true } && !component.m_destroyed)
            {
                Call(component, "OnEnable");
            }
        }

        internal static void Call(object target, string method)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (info != null)
                {
                    Guard(() => info.Invoke(target, null));
                    return;
                }
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex;
                Print("[Exception] " + inner);
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Unlike Unity, where the clock follows real frame time, the time here moves only by the
        /// dt passed to each Engine.Tick, and deltaTime is exactly that dt.
        /// </summary>
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }
    }
}
