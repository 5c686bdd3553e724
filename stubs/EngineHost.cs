// Stand-in for the Unity engine (not the engine): the host's part. It keeps the one scene, sends the
// messages by name and runs the player loop; the example and the tests drive it through EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour owner, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static double time;

        /// <summary>Empties the scene and goes back to edit mode at time 0.</summary>
        public static void Clear()
        {
            foreach (GameObject go in scene)
            {
                go.destroyed = true;
                foreach (Component c in go.components) c.destroyed = true;
            }
            scene.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            invokes.Clear();
            keysDown.Clear();
            time = 0;
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            Application.isPlaying = false;
            Graphics.drawn.Clear();
            Gizmos.drawn.Clear();
            Debug.messages.Clear();
            SceneManagement.SceneManager.Clear();
        }

        /// <summary>Turns a scene object into an asset, as saving it as a prefab does: it leaves the scene.</summary>
        public static GameObject MakePrefab(GameObject go)
        {
            foreach (GameObject g in go.Tree())
            {
                g.inScene = false;
                scene.Remove(g);
            }
            return go;
        }

        /// <summary>Enters play mode: the scene is woken afresh, as the engine reloads it.</summary>
        public static void Play()
        {
            foreach (MonoBehaviour b in Behaviours())
                if (b.awake && b.enabled && b.go.activeInHierarchy) Send(b, "OnDisable");
            Application.isPlaying = true;
            time = 0;
            Time.time = 0f;
            Time.frameCount = 0;
            foreach (MonoBehaviour b in Behaviours()) b.awake = b.started = false;
            foreach (GameObject go in scene.ToArray())
                if (go.transform.parent == null) Wake(go);
        }

        public static void PressKey(KeyCode key) => keysDown.Add(key);

        public static void Validate(Component c) => Send(c, "OnValidate");

        /// <summary>The editor's Reset, sent when a component is added or reset in the Inspector.</summary>
        public static void ResetComponent(Component c) => Send(c, "Reset");

        /// <summary>One gizmo pass of the Scene view.</summary>
        public static void DrawGizmos()
        {
            Gizmos.drawn.Clear();
            foreach (MonoBehaviour b in Behaviours())
            {
                if (!b || !b.enabled || !b.go.activeInHierarchy) continue;
                Gizmos.color = Color.white;
                Gizmos.matrix = Matrix4x4.identity;
                Send(b, "OnDrawGizmos");
            }
        }

        /// <summary>One frame of the player loop.</summary>
        public static void RunFrame(float deltaTime)
        {
            time += deltaTime;
            Time.time = (float)time;
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            Graphics.drawn.Clear();
            SceneManagement.SceneManager.Advance();

            foreach (MonoBehaviour b in Behaviours())
            {
                if (!Live(b) || b.started || !b.awake) continue;
                b.started = true;
                Send(b, "Start");
            }
            if (Application.isPlaying) Physics.Step(deltaTime);
            Broadcast("Update");
            RunCoroutines();
            RunInvokes();
            foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled))
            {
                Camera.current = cam;
                Broadcast("OnRenderObject");
            }
            Camera.current = null;
            FlushDestroys();
            keysDown.Clear();
        }

        static MonoBehaviour[] Behaviours() =>
            scene.ToArray().SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>().ToArray();

        // In edit mode only [ExecuteAlways] and [ExecuteInEditMode] behaviours get messages.
        static bool Runs(Component c) =>
            c is MonoBehaviour && c.go.inScene &&
            (Application.isPlaying || c.GetType().IsDefined(typeof(ExecuteAlways), true) || c.GetType().IsDefined(typeof(ExecuteInEditMode), true));

        static bool Live(MonoBehaviour b) => b && b.enabled && b.go.activeInHierarchy && Runs(b);

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Behaviours())
                if (Live(b) && b.started) Send(b, message);
        }

        /// <summary>Calls the named message, private or not, as the engine does; an exception is logged and the loop goes on.</summary>
        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                // A Start that returns IEnumerator is only called here, so none of its body runs
                // and the enumerator is dropped; Unity instead runs such a Start as a coroutine.
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError($"{e.InnerException.GetType().Name}: {e.InnerException.Message} ({type.Name}.{message})");
            }
        }

        internal static void Wake(Component c)
        {
            if (!Runs(c)) return;
            var b = (MonoBehaviour)c;
            if (!b.awake)
            {
                b.awake = true;
                Send(b, "Awake");
            }
            if (b.enabled && b) Send(b, "OnEnable");
        }

        internal static void Wake(GameObject root)
        {
            foreach (GameObject go in root.Tree().Where(g => g.activeInHierarchy).ToArray())
                foreach (Component c in go.components.ToArray()) Wake(c);
        }

        internal static void Sleep(GameObject root)
        {
            foreach (GameObject go in root.Tree().Where(g => g.activeInHierarchy).ToArray())
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray())
                    if (b.awake && b.enabled) Send(b, "OnDisable");
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            // A yielded coroutine that has already ended holds nothing up: the caller goes on at once.
            do
            {
                try
                {
                    if (!co.routine.MoveNext())
                    {
                        co.done = true;
                        return;
                    }
                }
                catch (Exception e)
                {
                    co.done = true;
                    Debug.LogError($"{e.GetType().Name}: {e.Message} (coroutine of {co.owner.GetType().Name})");
                    return;
                }
                co.waitingOn = co.routine.Current;
            }
            while (co.waitingOn is Coroutine inner && inner.done);
            if (co.waitingOn is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                // A coroutine ends with its object, or when that object is deactivated.
                if (!co.owner || !co.owner.go.activeInHierarchy) co.done = true;
                if (co.done) continue;
                bool ready = co.waitingOn switch
                {
                    WaitForSeconds _ => Time.time >= co.resumeAt,
                    Coroutine inner => inner.done,
                    _ => co.lastFrame < Time.frameCount,
                };
                if (ready) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static void RunInvokes()
        {
            foreach (var call in invokes.ToArray())
            {
                // A call cancelled by an earlier one in this frame is gone from the list.
                if (Time.time < call.at || !invokes.Remove(call)) continue;
                if (call.owner && call.owner.go.activeInHierarchy) Send(call.owner, call.method);
            }
        }

        static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                Object obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) DestroyTree(go);
            else if (obj is Component c) DestroyComponent(c);
            else obj.destroyed = true;
        }

        static void DestroyTree(GameObject root)
        {
            if (root.activeInHierarchy) Sleep(root);
            foreach (GameObject go in root.Tree().ToArray())
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour b && b.awake) Send(b, "OnDestroy");
                    c.destroyed = true;
                }
                go.destroyed = true;
                scene.Remove(go);
            }
            root.transform.parent?.children.Remove(root.transform);
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b && b.awake)
            {
                if (b.enabled && b.go.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c.destroyed = true;
            c.go.components.Remove(c);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Only two keys exist in this stub, whereas Unity's KeyCode has a member for each key and
    /// mouse or joystick button.
    /// </summary>
    public enum KeyCode { C, X }

    public static class Input
    {
        /// <summary>True in the frame for which the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => EngineHost.keysDown.Contains(key);
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>Everything logged since the scene was cleared, as printed.</summary>
        public static readonly List<string> messages = new List<string>();

        /// <summary>
        /// A null message throws here when ToString is called on it, whereas Unity logs it as Null.
        /// </summary>
        public static void Log(object message) => Write(message.ToString());
        /// <summary>
        /// The level shows only as a text prefix in this stub; Unity keeps warnings and errors as
        /// separate log types and adds no text to the message.
        /// </summary>
        public static void LogWarning(object message) => Write("Warning: " + message);
        public static void LogError(object message) => Write("Error: " + message);

        static void Write(string line)
        {
            messages.Add(line);
            Console.WriteLine(line);
        }
    }
}
