// Stand-in for the Unity engine, not the engine: the object registry and the frame loop in the
// engine's order (Awake/OnEnable, Start, FixedUpdate, Update, coroutines, Invoke timers, LateUpdate,
// then pending Destroys). Engine is what the host calls to build, load and run a scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>What the host calls: build a scene, load it, run frames, and start again clean.</summary>
    public static class Engine
    {
        /// <summary>Unloads everything; objects created from now on belong to a scene being built.</summary>
        public static void Reset() => World.Reset();
        /// <summary>Loads the built scene: Awake and OnEnable for every object, after all its fields are set.</summary>
        public static void LoadScene() => World.Load();
        /// <summary>Runs one frame of 1/60 s.</summary>
        public static void RunFrame() => World.Frame();
        /// <summary>Marks an object and its children as an asset (a prefab): never found, started or updated.</summary>
        public static void MakePrefab(GameObject prefab) => World.MakeAsset(prefab);
    }

    internal static class World
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static bool loaded;

        internal static void Reset()
        {
            foreach (var go in objects) { go.destroyed = true; foreach (var c in go.components) c.destroyed = true; }
            objects.Clear(); behaviours.Clear(); pendingDestroy.Clear(); coroutines.Clear(); invokes.Clear();
            loaded = false;
            Time.Reset();
            // Each Reset reseeds Random with 1, so every scene built afterwards replays the same
            // random sequence; Unity seeds it differently at each start.
            Random.InitState(1);
            InputSystem.InputDevices.Reset();
            EventSystems.EventSystem.current = null;
        }

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void MakeAsset(GameObject go)
        {
            go.isAsset = true;
            foreach (Transform child in go.transform) MakeAsset(child.gameObject);
        }

        internal static bool InScene(GameObject go) => go != null && !go.destroyed && !go.isAsset;

        internal static IEnumerable<T> Find<T>() where T : Object =>
            objects.Where(go => InScene(go) && go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).Where(c => !c.destroyed).ToList();

        internal static void Load()
        {
            loaded = true;
            foreach (var go in objects.ToList()) Wake(go);
        }

        internal static void Track(Component c)
        {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
        }

        internal static void Added(Component c)
        {
            Track(c);
            Wake(c.gameObject);
        }

        /// <summary>Awake (once) and OnEnable, paired per component, for an object that is live in the loaded scene.</summary>
        internal static void Wake(GameObject go)
        {
            if (!loaded || !InScene(go) || !go.activeInHierarchy) return;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.destroyed) continue;
                if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
                if (mb.enabled && !mb.live && !mb.destroyed && go.activeInHierarchy) { mb.live = true; Send(mb, "OnEnable"); }
            }
        }

        private static void Sleep(GameObject go)
        {
            foreach (var mb in go.components.OfType<MonoBehaviour>().Where(m => m.live).ToList()) { mb.live = false; Send(mb, "OnDisable"); }
        }

        private static IEnumerable<GameObject> Hierarchy(GameObject go) =>
            new[] { go }.Concat(go.transform.children.SelectMany(t => Hierarchy(t.gameObject))).ToList();

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (wasActive == go.activeInHierarchy) return;
            foreach (var g in Hierarchy(go))
            {
                if (go.activeInHierarchy) Wake(g);
                else { Sleep(g); coroutines.RemoveAll(c => c.owner.gameObject == g); }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b is not MonoBehaviour mb || !mb.awoken || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.live) { mb.live = true; Send(mb, "OnEnable"); }
            else if (!mb.enabled && mb.live) { mb.live = false; Send(mb, "OnDisable"); }
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            return m;
        }

        /// <summary>Calls an engine message if the script has it; an exception is logged and the loop goes on, as in the engine.</summary>
        internal static object Send(MonoBehaviour mb, string message)
        {
            var m = Method(mb.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Frame()
        {
            Time.BeginFrame();
            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-6f)
            {
                Time.BeginFixedStep();
                Each("FixedUpdate");
                Time.EndFixedStep();
            }
            RunStarts();
            Each("Update");
            StepCoroutines();
            foreach (var due in invokes.Where(i => i.at <= Time.time).ToList())
            {
                invokes.Remove(due);
                if (due.owner) Send(due.owner, due.method);
            }
            Each("LateUpdate");
            foreach (var o in pendingDestroy.ToList()) DestroyNow(o);
            pendingDestroy.Clear();
        }

        private static List<MonoBehaviour> Live() =>
            behaviours.Where(mb => mb.live && !mb.destroyed && InScene(mb.gameObject) && mb.gameObject.activeInHierarchy).ToList();

        /// <summary>Calls a message on every started, enabled behaviour of an active object, skipping those switched off on the way.</summary>
        private static void Each(string message)
        {
            foreach (var mb in Live()) if (mb.started && mb.live && !mb.destroyed && mb.gameObject.activeInHierarchy) Send(mb, message);
        }

        private static void RunStarts()
        {
            // Unity runs an IEnumerator Start as a coroutine, but here the enumerator that Send
            // returns is discarded, so the body of such a Start never runs.
            foreach (var mb in Live())
                if (!mb.started && mb.live && !mb.destroyed) { mb.started = true; Send(mb, "Start"); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.Where(c => c.owner == (object)owner)) co.done = true;
            coroutines.RemoveAll(c => c.owner == (object)owner);
        }

        private static void Step(Coroutine co)
        {
            co.steppedFrame = Time.frameCount;
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more || co.done) { co.done = true; coroutines.Remove(co); return; }
            co.wait = co.routine.Current;
            if (co.wait is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
        }

        private static void StepCoroutines()
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.done || co.steppedFrame == Time.frameCount) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; coroutines.Remove(co); continue; }
                // In Unity, yielding a Coroutine or a nested IEnumerator waits until that routine
                // finishes, but here any yield other than WaitForSeconds and WaitUntil resumes at
                // the next frame's coroutine step.
                bool ready = co.wait switch
                {
                    WaitForSeconds _ => Time.time >= co.resumeAt - 1e-5f,
                    WaitUntil until => until.predicate(),
                    _ => true
                };
                if (ready) Step(co);
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time) => invokes.Add((owner, method, Time.time + time));
        internal static void CancelInvoke(MonoBehaviour owner, string method) => invokes.RemoveAll(i => i.owner == (object)owner && i.method == method);

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || pendingDestroy.Contains(obj)) return;
            pendingDestroy.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var g in Hierarchy(go))
                {
                    // Only OnDisable is sent here; Unity also sends OnDestroy to each awoken
                    // behaviour of the destroyed objects, and this stub never does.
                    Sleep(g);
                    g.destroyed = true;
                    foreach (var c in g.components) c.destroyed = true;
                    objects.Remove(g);
                }
                go.transform.parent?.children.Remove(go.transform);
                behaviours.RemoveAll(mb => mb.destroyed);
                coroutines.RemoveAll(c => c.owner.destroyed);
            }
            else if (obj is Component c)
            {
                // Destroying a single component sends no message here, while Unity sends OnDisable
                // to an enabled behaviour and then OnDestroy.
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour mb) { behaviours.Remove(mb); coroutines.RemoveAll(co => co.owner == (object)mb); }
            }
            else obj.destroyed = true;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }
}
