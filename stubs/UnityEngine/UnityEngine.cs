// Stand-in for the Unity engine, not the engine itself: only the members that the two plugins call,
// plus the frame step, scene load and resources through which a host (example/, tests/) drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Copies the hierarchy into the scene, fields carried over, then calls each Awake.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var made = new List<Component>();
            GameObject copy = Engine.Copy(original, original.name + "(Clone)", null, made);
            made.ForEach(Engine.Awake);
            return copy;
        }

        /// <summary>
        /// Done at the end of the frame in which the delay is over.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            Engine.destroys.Add((obj, Engine.time + t));
        }

        public static T FindAnyObjectByType<T>() where T : Object =>
            Engine.objects.SelectMany(o => o.components).OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool live;

        public GameObject(string name) : this(name, true) { }

        /// <summary>
        /// A live object is in the scene; an asset's is not, and its components get no lifecycle.
        /// </summary>
        internal GameObject(string name, bool live)
        {
            this.name = name;
            this.live = live;
            transform = new Transform { gameObject = this };
            if (live)
                Engine.objects.Add(this);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => o.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            if (live)
                Engine.Awake(component);
            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) =>
            transform.Descend().Select(t => t.gameObject.GetComponent<T>()).FirstOrDefault(c => c != null);
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Direct children only.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

        public void SetParent(Transform newParent)
        {
            parent = newParent;
            newParent.children.Add(this);
        }

        internal IEnumerable<Transform> Descend() => new[] { this }.Concat(children.SelectMany(c => c.Descend()));
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>
        /// Runs to the first yield now; the rest as the frames go on, to its end.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.Resume(routine);
        }
    }

    public class ScriptableObject : Object { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    /// <summary>
    /// Keeps named bools and triggers; a fired trigger reads as a true bool.
    /// </summary>
    public class Animator : Component
    {
        private readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();

        public bool GetBool(string name) => parameters.TryGetValue(name, out bool value) && value;

        public void SetBool(string name, bool value)
        {
            parameters[name] = value;
        }

        public void SetTrigger(string name)
        {
            parameters[name] = true;
        }
    }

    /// <summary>
    /// Placeholder audio: a name and nothing else.
    /// </summary>
    public class AudioClip : Object { }

    /// <summary>
    /// Keeps its settings and whether it plays; makes no sound.
    /// </summary>
    public class AudioSource : Component
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true, mute, ignoreListenerVolume, ignoreListenerPause;
        public float spatialBlend, volume = 1f, time;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public class Camera : Component
    {
        public static Camera main => FindAnyObjectByType<Camera>();
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out Object asset) ? asset as T : null;

        /// <summary>
        /// For the host: puts an asset into the game's resources.
        /// </summary>
        public static void Add(string path, Object asset)
        {
            assets[path] = asset;
        }
    }

    /// <summary>
    /// The host's side: the frame step, and a reset to an empty engine between tests.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object obj, float due)> destroys = new List<(Object, float)>();
        private static readonly List<(IEnumerator routine, float due)> routines = new List<(IEnumerator, float)>();
        internal static float time;

        /// <summary>
        /// One frame: the clock moves on, Start for new behaviours, Update for live ones, then the
        /// coroutines whose wait is over and the destroys that are due.
        /// </summary>
        public static void Step(float seconds)
        {
            time += seconds;
            MonoBehaviour[] behaviours = objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b != null))
                Call(behaviour, "Update");
            foreach (var due in routines.Where(r => r.due <= time).ToList())
            {
                routines.Remove(due);
                Resume(due.routine);
            }
            foreach (var due in destroys.Where(d => d.due <= time).ToList())
            {
                destroys.Remove(due);
                Remove(due.obj);
            }
        }

        public static void Reset()
        {
            objects.Clear();
            destroys.Clear();
            routines.Clear();
            time = 0f;
            Resources.assets.Clear();
            AssetBundle.loaded.Clear();
            SceneManagement.SceneManager.Clear();
        }

        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
                routines.Add((routine, time + (routine.Current is WaitForSecondsRealtime wait ? wait.seconds : 0f)));
        }

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour)
                Call(component, "Awake");
        }

        /// <summary>
        /// As Unity does, an exception is printed and the frame goes on.
        /// </summary>
        private static void Call(Component component, string method)
        {
            try
            {
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Error: Unity] {component.GetType().Name}.{method}: {e.InnerException.GetType().Name}: {e.InnerException.Message}");
            }
        }

        internal static GameObject Copy(GameObject source, string name, Transform parent, List<Component> made)
        {
            var copy = new GameObject(name);
            if (parent != null)
                copy.transform.SetParent(parent);
            foreach (Component original in source.components)
            {
                Component component = copy.Attach(original.GetType());
                // The fields of the game's and the plugins' scripts; the engine's own parts start anew.
                for (Type type = original.GetType(); type.Assembly != typeof(Object).Assembly; type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(component, field.GetValue(original));
                made.Add(component);
            }
            foreach (Transform child in source.transform.children)
                Copy(child.gameObject, child.name, copy.transform, made);
            return copy;
        }

        private static void Remove(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Transform part in gameObject.transform.Descend())
                {
                    part.gameObject.destroyed = true;
                    part.gameObject.components.ForEach(c => c.destroyed = true);
                    objects.Remove(part.gameObject);
                }
                gameObject.transform.parent?.children.Remove(gameObject.transform);
            }
            else if (obj is Component component)
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// For the host: the scene's objects are the live ones, made before this call.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }

        internal static void Clear()
        {
            sceneLoaded = null;
        }
    }
}
