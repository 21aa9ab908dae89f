// Stand-in for the host: the engine's player loop. It keeps the live objects, calls Unity's messages
// (Awake, Start, Update, LateUpdate, OnGUI, OnDestroy, OnApplicationQuit) on every MonoBehaviour that has
// them, destroys at the end of the frame and advances Time. The host program drives it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class Engine
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly List<UnityEngine.Object> _live = new List<UnityEngine.Object>();
        private static readonly List<UnityEngine.Object> _doomed = new List<UnityEngine.Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>Messages that throw are written here; the frame goes on, as in the engine.</summary>
        public static Action<string, Exception> Failed = (where, e) => System.Console.Error.WriteLine("[Error  : Unity] " + where + ": " + e);

        internal static IEnumerable<UnityEngine.Object> Live
        {
            get { lock (_live) return _live.ToList(); }
        }

        internal static double Realtime => _clock.Elapsed.TotalSeconds;

        internal static void Track(UnityEngine.Object o)
        {
            lock (_live) _live.Add(o);
        }

        internal static void DestroyLater(UnityEngine.Object o)
        {
            lock (_doomed) if (!_doomed.Contains(o)) _doomed.Add(o);
        }

        internal static void DestroyNow(UnityEngine.Object o)
        {
            if (!o) return;
            // Unity refuses to destroy a Transform on its own and logs an error; this stub
            // destroys the Transform's whole GameObject instead.
            if (o is Transform t)
            {
                // A transform goes with its object.
                if (t.gameObject) DestroyNow(t.gameObject);
                return;
            }
            if (o is GameObject g)
            {
                foreach (var child in g.transform.m_children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in g.m_components.Where(c => !(c is Transform)).ToList()) DestroyNow(c);
                g.transform.SetParent(null, false);
                Forget(g.transform);
            }
            else if (o is Component c)
            {
                // Unity sends OnDisable before OnDestroy to an enabled behaviour, and sends
                // OnDestroy only where the object was once active; this stub sends no OnDisable
                // and sends OnDestroy to every behaviour it destroys.
                if (c is MonoBehaviour b) Send(b, "OnDestroy");
                c.gameObject?.m_components.Remove(c);
            }
            Forget(o);
        }

        private static void Forget(UnityEngine.Object o)
        {
            o.m_destroyed = true;
            lock (_live) _live.Remove(o);
        }

        internal static void Awaken(MonoBehaviour b) => Send(b, "Awake");

        // Instantiate: the object, its components (fields copied) and its children.
        internal static UnityEngine.Object Clone(UnityEngine.Object original, Transform parent)
        {
            if (original is GameObject g) return CloneObject(g, parent, true);
            if (original is Component c) return CloneObject(c.gameObject, parent, true).GetComponent(c.GetType());
            var copy = (UnityEngine.Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy);
            copy.name = original.name + "(Clone)";
            Track(copy);
            return copy;
        }

        private static GameObject CloneObject(GameObject g, Transform parent, bool top)
        {
            var copy = new GameObject(top ? g.name + "(Clone)" : g.name) { layer = g.layer, hideFlags = g.hideFlags };
            copy.SetActive(g.activeSelf);
            copy.transform.localPosition = g.transform.localPosition;
            copy.transform.localRotation = g.transform.localRotation;
            copy.transform.localScale = g.transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            var awake = new List<MonoBehaviour>();
            foreach (var c in g.m_components.Where(c => c && !(c is Transform)))
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                CopyFields(c, made);
                copy.Attach(made);
                made.m_destroyed = false;
                Track(made);
                if (made is MonoBehaviour b) { b.m_started = false; awake.Add(b); }
            }
            foreach (var child in g.transform.m_children.ToList()) CloneObject(child.gameObject, copy.transform, false);
            if (copy.activeInHierarchy) foreach (var b in awake) Awaken(b);
            return copy;
        }

        /// <summary>
        /// Unity's Instantiate copies only serialized fields and points references inside the
        /// copied hierarchy at the copies; this stub copies every instance field, serialized or
        /// not, and references still point at the originals.
        /// </summary>
        private static void CopyFields(object from, object to)
        {
            for (var type = from.GetType(); type != null && type != typeof(UnityEngine.Object); type = type.BaseType)
                foreach (var f in type.GetFields(Any | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly || f.DeclaringType.Namespace?.StartsWith("UnityEngine") != true)
                        // A dictionary is never serialized, so each copy keeps its own (a view's handlers are its own).
                        if (f.Name != "m_gameObject" && !typeof(System.Collections.IDictionary).IsAssignableFrom(f.FieldType)) f.SetValue(to, f.GetValue(from));
        }

        private static MethodInfo Message(Type type, string name)
        {
            lock (_messages)
            {
                if (_messages.TryGetValue((type, name), out var found)) return found;
                MethodInfo method = null;
                for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return _messages[(type, name)] = method;
            }
        }

        /// <summary>Calls one of Unity's messages on a behaviour, if it has it.</summary>
        public static void Send(MonoBehaviour b, string message)
        {
            var method = Message(b.GetType(), message);
            if (method == null) return;
            try
            {
                // Unity runs an IEnumerator Start as a coroutine; here the returned enumerator is
                // dropped, so such a body never runs.
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Failed(b.GetType().FullName + "." + message, e.InnerException ?? e);
            }
        }

        private static List<MonoBehaviour> Running() =>
            Live.OfType<MonoBehaviour>().Where(b => b && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy).ToList();

        /// <summary>One frame: Time moves on, then Start, Update, coroutines, Invoke, LateUpdate, OnGUI (a layout pass, then
        /// the event, for a pressed key, a click and the repaint) and the end-of-frame destroys.</summary>
        public static void Frame()
        {
            Time.Advance(Realtime);
            foreach (var b in Running().Where(b => !b.m_started))
            {
                b.m_started = true;
                Send(b, "Start");
            }
            foreach (var b in Running()) if (b) Send(b, "Update");
            foreach (var b in Running()) if (b) Send(b, "LateUpdate");
            foreach (var e in Person.GuiEvents())
            {
                Event.current = e;
                Person.Pass(e);
                foreach (var b in Running()) if (b) Send(b, "OnGUI");
            }
            Person.EndFrame();
            EndOfFrame();
        }

        private static void EndOfFrame()
        {
            List<UnityEngine.Object> doomed;
            lock (_doomed)
            {
                doomed = _doomed.ToList();
                _doomed.Clear();
            }
            foreach (var o in doomed) DestroyNow(o);
        }

        /// <summary>The end: OnApplicationQuit on every behaviour, then everything is destroyed (OnDestroy).</summary>
        public static void Quit()
        {
            foreach (var b in Live.OfType<MonoBehaviour>().Where(b => b).ToList()) Send(b, "OnApplicationQuit");
            foreach (var g in Live.OfType<GameObject>().Where(g => g && g.transform.parent == null).ToList()) DestroyNow(g);
            EndOfFrame();
        }
    }
}
