// Stand-in for the engine's (Unity's) player loop, messages and coroutines. The Host class holds
// the host calls: the program that hosts the project's scripts advances frames and clears the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly HashSet<Behaviour> started = new HashSet<Behaviour>();

        /// <summary>
        /// Host call: one frame. Start (before a behaviour's first Update), Update, coroutines,
        /// animators, LateUpdate, then one OnGUI pass.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            foreach (Behaviour b in Enabled().ToList())
            {
                if (started.Add(b) && Send(b, "Start") is IEnumerator routine)
                    ((MonoBehaviour)b).StartCoroutine(routine);
            }
            foreach (Behaviour b in Running())
                Send(b, "Update");
            foreach (Coroutine c in coroutines.ToArray())
                c.Step();
            foreach (Animator a in Object.FindObjectsOfType<Animator>())
                a.ranLastFrame = a.enabled;
            foreach (Behaviour b in Running())
                Send(b, "LateUpdate");
            GUILayout.BeginPass();
            foreach (Behaviour b in Running())
                Send(b, "OnGUI");
            GUILayout.EndPass();
        }

        /// <summary>
        /// Host call: destroys every object in the scene and stops every coroutine.
        /// </summary>
        public static void Clear()
        {
            foreach (GameObject go in scene.Where(g => g.transform.parent == null).ToArray())
                Object.Destroy(go);
            coroutines.Clear();
            started.Clear();
        }

        /// <summary>
        /// Host call: the lines the last OnGUI pass drew.
        /// </summary>
        public static IReadOnlyList<string> GuiLines { get { return GUILayout.drawn; } }

        /// <summary>
        /// Host call: in the next OnGUI pass, the nth control labelled so in that window or area
        /// answers clicked once.
        /// </summary>
        public static void Click(string window, string label, int nth = 1)
        {
            GUILayout.clicks.Add(window + "|" + label + "|" + nth);
        }

        private static IEnumerable<Behaviour> Enabled()
        {
            return scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Behaviour>()).Where(b => b.enabled);
        }

        private static List<Behaviour> Running() { return Enabled().Where(started.Contains).ToList(); }

        /// <summary>
        /// Calls a message method by name, private ones too; an exception is logged, as the engine does.
        /// </summary>
        internal static object Send(Component c, string message)
        {
            if (c.destroyed)
                return null;
            for (Type t = c.GetType(); t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null)
                    continue;
                try
                {
                    return m.Invoke(c, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.Print("Exception", e.InnerException);
                    return null;
                }
            }
            return null;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            MoveNext();
            if (!done)
                Host.coroutines.Add(this);
        }

        internal void Step()
        {
            if (owner == null)
                done = true;
            else if (!Waiting())
                MoveNext();
            if (done)
                Host.coroutines.Remove(this);
        }

        private bool Waiting()
        {
            object current = routine.Current;
            if (current is WaitForSeconds)
                return Time.time < resumeAt;
            if (current is AsyncOperation)
                return !((AsyncOperation)current).isDone;
            return current is Coroutine && !((Coroutine)current).done;
        }

        private void MoveNext()
        {
            try
            {
                done = !routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.Print("Exception", e);
                done = true;
            }
            if (!done && routine.Current is WaitForSeconds)
                resumeAt = Time.time + ((WaitForSeconds)routine.Current).seconds;
        }
    }
}
