// Stand-in for the Unity engine, which cannot run here: only the parts of UnityEngine,
// UnityEngine.Events and UnityEngine.Networking that the SDK calls, and a plain frame loop
// (Engine) that a program calls to do the host's part. Not a rebuild of the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType
    {
        BeforeSceneLoad
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is ignored in this stub: Engine.Start calls every marked method at the
        /// same point, while Unity uses it to choose when the method runs.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }

    public class Object
    {
        public string name { get; set; }

        public static void DontDestroyOnLoad(Object target)
        {
            // there are no scenes to unload here
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.name = name;
            component.gameObject = this;
            Engine.behaviours.Add(component);
            Engine.SendMessage(component, "Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        public GameObject gameObject { get; internal set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Step(); // runs to its first yield at once
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            coroutine.done = true;
        }
    }

    public class Coroutine
    {
        private IEnumerator routine;
        private int resumeFrame;
        private float resumeTime;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal void Step()
        {
            if (done || Engine.frame < resumeFrame || Time.realtimeSinceStartup < resumeTime)
            {
                return;
            }
            if (!routine.MoveNext())
            {
                done = true;
                return;
            }
            resumeFrame = Engine.frame + 1; // yield return null waits one frame
            WaitForSeconds wait = routine.Current as WaitForSeconds;
            // Here WaitForSeconds counts real time and still waits at least one frame, while
            // Unity's counts scaled game time; any other yielded value, such as a nested
            // IEnumerator, only waits one frame, where Unity would run the nested routine to its
            // end first.
            resumeTime = wait == null ? 0 : Time.realtimeSinceStartup + wait.seconds;
        }
    }

    public class WaitForSeconds
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        private static Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Mathf
    {
        public static float Ceil(float f)
        {
            return (float)Math.Ceiling(f);
        }
    }

    public static class Application
    {
        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }
    }

    /// <summary>
    /// The host's loop, which Unity runs: not a Unity API.
    /// </summary>
    public static class Engine
    {
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static int frame;

        // calls each [RuntimeInitializeOnLoadMethod] of the game's assemblies, as Unity does at start
        public static void Start()
        {
            string engineName = typeof(Engine).Assembly.GetName().Name;
            List<Assembly> assemblies = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            foreach (Assembly assembly in assemblies.ToArray())
            {
                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                {
                    if (File.Exists(Path.Combine(AppContext.BaseDirectory, reference.Name + ".dll")) && !assemblies.Exists(a => a.GetName().Name == reference.Name))
                    {
                        assemblies.Add(Assembly.Load(reference));
                    }
                }
            }
            foreach (Assembly assembly in assemblies)
            {
                if (!Array.Exists(assembly.GetReferencedAssemblies(), r => r.Name == engineName))
                {
                    continue;
                }
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                        {
                            method.Invoke(null, null);
                        }
                    }
                }
            }
        }

        // runs frames for the given time, or until the condition holds
        public static void Run(float seconds, Func<bool> until = null)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end && (until == null || !until()))
            {
                frame++;
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        SendMessage(behaviour, "Start");
                    }
                    SendMessage(behaviour, "Update");
                }
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                {
                    foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
                    {
                        coroutine.Step();
                    }
                    behaviour.coroutines.RemoveAll(c => c.done);
                }
                Thread.Sleep(5);
            }
        }

        public static void Quit()
        {
            // Only OnApplicationQuit is sent in this stub; Unity also calls OnDisable and
            // OnDestroy on each object as it quits.
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                SendMessage(behaviour, "OnApplicationQuit");
            }
        }

        // Unity's message methods are private and found by name
        internal static void SendMessage(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(behaviour, null);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    /// <summary>
    /// Only listeners added at run time exist in this stub; Unity's UnityEvent also calls
    /// persistent listeners set up in the editor.
    /// </summary>
    public abstract class UnityEventBase<TAction> where TAction : Delegate
    {
        protected TAction calls;

        public void AddListener(TAction call)
        {
            calls = (TAction)Delegate.Combine(calls, call);
        }

        public void RemoveListener(TAction call)
        {
            calls = (TAction)Delegate.Remove(calls, call);
        }
    }

    public class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke() { calls?.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0) { calls?.Invoke(arg0); }
    }

    public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>>
    {
        public void Invoke(T0 arg0, T1 arg1) { calls?.Invoke(arg0, arg1); }
    }

    public class UnityEvent<T0, T1, T2> : UnityEventBase<UnityAction<T0, T1, T2>>
    {
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { calls?.Invoke(arg0, arg1, arg2); }
    }

    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase<UnityAction<T0, T1, T2, T3>>
    {
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) { calls?.Invoke(arg0, arg1, arg2, arg3); }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text;
    }

    // reads a local file, as a request for a file: path does in Unity
    public class UnityWebRequest
    {
        private string path;
        public bool isDone;
        public string error;
        public DownloadHandler downloadHandler = new DownloadHandler();

        public static UnityWebRequest Get(string path)
        {
            return new UnityWebRequest { path = path };
        }

        /// <summary>
        /// Reads the file at once and returns nothing, so isDone is already true on return; Unity's
        /// SendWebRequest returns an async operation that completes on a later frame.
        /// </summary>
        public void SendWebRequest()
        {
            if (File.Exists(path))
            {
                downloadHandler.text = File.ReadAllText(path);
            }
            else
            {
                error = "Cannot find file: " + path;
            }
            isDone = true;
        }
    }
}
