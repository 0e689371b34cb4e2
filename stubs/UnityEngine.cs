// Stand-in for the Unity engine (UnityEngine). Not Unity: a plain stand-in with the types and members
// that the game's scripts call, and Host, through which the program that hosts the game (example/)
// runs frames, as Unity's player loop would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector3(Vector2 v)
        {
            return new Vector3(v.x, v.y, 0);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        // As in Unity, two vectors are equal when they are closer than a tiny distance.
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return d.x * d.x + d.y * d.y + d.z * d.z < 9.99999944E-11f;
        }

        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector3 && this == (Vector3)other; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return a + (b - a) * t;
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 diff = target - current;
            float m = diff.magnitude;
            if (m <= maxDistanceDelta || m == 0)
            {
                return target;
            }
            return current + diff / m * maxDistanceDelta;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
        }
    }

    public struct Quaternion
    {
        /// <summary>
        /// identity here is the default struct, all zeros, whereas Unity's identity is (0, 0, 0,
        /// 1); nothing in this stub reads rotations, so it only passes through Instantiate.
        /// </summary>
        public static Quaternion identity { get { return new Quaternion(); } }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color red { get { return new Color(1, 0, 0); } }
        public static Color green { get { return new Color(0, 1, 0); } }
        public static Color grey { get { return new Color(0.5f, 0.5f, 0.5f); } }
        public static Color magenta { get { return new Color(1, 0, 1); } }
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    // Linear between its keys, constant beyond them.
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    // Unity interpolates between keys along their tangents, so its values differ
                    // from this straight blend unless the tangents make the segment linear.
                    return Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time));
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static int Min(int a, int b) { return a < b ? a : b; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        static System.Random generator = new System.Random();

        public static void InitState(int seed)
        {
            // Unity's Random is not built on System.Random, so the same seed gives other numbers
            // than in Unity.
            generator = new System.Random(seed);
        }

        // The maximum is excluded.
        public static int Range(int min, int max)
        {
            return max <= min ? min : generator.Next(min, max);
        }

        public static float Range(float min, float max)
        {
            // Unity's float Range can return max itself; NextDouble stays below 1 here, so
            // Range(2f, 4f) gives a value in [2, 4).
            return min + (float)generator.NextDouble() * (max - min);
        }
    }

    public enum LogType
    {
        Error,
        /// <summary>
        /// Unity's LogType also has Assert, Warning and Exception, and there Error is 0 and Log is
        /// 3; here Log is 1.
        /// </summary>
        Log,
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Host.Write(LogType.Log, message);
        }

        public static void LogError(object message)
        {
            Host.Write(LogType.Error, message);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // The host sets it: the folder that saves go to.
        public static string persistentDataPath { get; set; }

        public static void Quit()
        {
            Host.QuitRequested = true;
        }

        internal static void Raise(string condition, LogType type)
        {
            if (logMessageReceived != null)
            {
                // Unity hands the stack trace to these callbacks; this stub always passes an empty
                // string.
                logMessageReceived(condition, string.Empty, type);
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and report the real window; here they are
        /// settable values starting at 800 by 480.
        /// </summary>
        public static int width { get; set; } = 800;
        public static int height { get; set; } = 480;
    }

    public class Object
    {
        internal bool destroyed;
        string objectName;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object ? this == (Object)other : other == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static implicit operator bool(Object o)
        {
            return o != null;
        }

        public static Object Instantiate(Object original)
        {
            // Unity also accepts a Component and returns the copy's matching component; here
            // anything but a GameObject fails this cast with InvalidCastException.
            GameObject go = (GameObject)original;
            return Instantiate(original, go.transform.position, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Host.Clone((GameObject)original, position);
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            if (t > 0)
            {
                Host.DestroyLater(obj, Time.time + t);
            }
            else
            {
                // Unity puts off a Destroy with no delay until the end of the current frame; here
                // the object goes at once, with OnDisable and OnDestroy running inside this call.
                Host.DestroyNow(obj);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool template;
        bool active = true;

        /// <summary>
        /// Unity's tag is a property that throws for a tag not defined in the project; this field
        /// takes any string.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
            Host.objects.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        // A prefab (template) runs nothing; whatever hangs under it is part of it.
        public bool inScene { get { return !destroyed && !transform.root.gameObject.template; } }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour)
            {
                Host.behaviours.Add((MonoBehaviour)c);
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy && inScene)
            {
                Host.Activate(this, value);
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            if (inScene && activeInHierarchy)
            {
                Host.Wake(c);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        // The object itself first, then its children, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public void SendMessage(string methodName)
        {
            Host.Send(this, methodName, null, false);
        }

        public void SendMessage(string methodName, object value)
        {
            Host.Send(this, methodName, value, true);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public Camera camera { get { return GetComponent<Camera>(); } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void SendMessage(string methodName) { gameObject.SendMessage(methodName); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // Unity applies the parent's rotation and scale to the local position; here the
            // parent's position is simply added, so under a scaled parent children sit elsewhere
            // than in Unity.
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Vector3 lossyScale
        {
            get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); }
        }

        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }

        // Setting the parent keeps the world position, as in Unity.
        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                Vector3 world = position;
                if (parentTransform != null) parentTransform.children.Remove(this);
                parentTransform = value;
                if (value != null) value.children.Add(this);
                position = world;
            }
        }

        public Transform GetChild(int index) { return children[index]; }

        public void Translate(float x, float y, float z)
        {
            position += new Vector3(x, y, z);
        }

        public void Translate(float x, float y, float z, Transform relativeTo)
        {
            // relativeTo is ignored; the offset is added along world axes.
            position += new Vector3(x, y, z);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + Vector3.Scale(lossyScale, point);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject != null && gameObject.inScene && gameObject.activeInHierarchy && this is MonoBehaviour)
                {
                    Host.Call(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled { get { return isEnabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Host.StartRoutine(this, routine);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return Host.StartRoutine(this, Host.Call(this, methodName) as IEnumerator);
        }

        public void StopAllCoroutines()
        {
            Host.StopRoutines(this);
        }
    }

    public class YieldInstruction
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// The host resumes a routine that yields this on the next frame's coroutine pass, not after
    /// rendering in the same frame as Unity does.
    /// </summary>
    public class WaitForEndOfFrame : YieldInstruction
    {
    }

    public class Coroutine : YieldInstruction
    {
        internal bool done;
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        // The enabled camera tagged MainCamera.
        public static Camera main
        {
            // Only the object's tag and activity are tested; the Camera's own enabled flag is not,
            // while Unity's Camera.main skips disabled cameras.
            get { return Host.objects.Where(o => o.tag == "MainCamera" && o.inScene && o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null); }
        }

        public float aspect { get { return (float)Screen.width / Screen.height; } }

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            Vector3 p = transform.position;
            return new Vector3(p.x + (v.x - 0.5f) * 2 * orthographicSize * aspect, p.y + (v.y - 0.5f) * 2 * orthographicSize, p.z + v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            return ViewportToWorldPoint(new Vector3(s.x / Screen.width, s.y / Screen.height, s.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            Vector3 p = transform.position;
            return new Vector3(((w.x - p.x) / (2 * orthographicSize * aspect) + 0.5f) * Screen.width, ((w.y - p.y) / (2 * orthographicSize) + 0.5f) * Screen.height, w.z - p.z);
        }
    }

    public class AudioClip : Object
    {
        public AudioClip(string name)
        {
            this.name = name;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool isPlaying;

        /// <summary>
        /// No sound plays; isPlaying is a field that stays true until Stop, whereas Unity's
        /// read-only isPlaying turns false when the clip ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
    }

    public class Renderer : Component
    {
        public Color color = Color.white;
    }

    public class SpriteRenderer : Renderer
    {
        public string sortingLayerName = "Default";
    }

    public struct AnimatorStateInfo
    {
        internal string state;
        public float normalizedTime;

        public bool IsName(string name) { return state == name; }
    }

    // A played state stays current; its normalized time grows with game time, one clip lasting StateLength seconds.
    public class Animator : Behaviour
    {
        public const float StateLength = 0.5f;
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        string state = "Idle";
        float stateStart;

        /// <summary>
        /// The stored bools are never read, so unlike Unity they trigger no transitions; only Play
        /// changes the state.
        /// </summary>
        public void SetBool(string name, bool value) { bools[name] = value; }

        public void Play(string stateName)
        {
            state = stateName;
            stateStart = Time.time;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            // layerIndex is ignored; the animator has one state for all layers.
            return new AnimatorStateInfo { state = state, normalizedTime = (Time.time - stateStart) / StateLength };
        }
    }

    // What Unity's player does around the scripts: lifecycle, messages, coroutines, destroys, frames.
    public static class Host
    {
        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public Coroutine handle = new Coroutine();
            public object waitFor;
            public float until;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<KeyValuePair<float, Object>> delayed = new List<KeyValuePair<float, Object>>();
        static readonly Dictionary<string, MethodInfo[]> methods = new Dictionary<string, MethodInfo[]>();

        // Where Debug writes; null for silence.
        public static System.IO.TextWriter Log = Console.Error;
        public static bool QuitRequested;

        // Coroutines still running or objects waiting to be destroyed.
        public static bool Busy { get { return routines.Count > 0 || delayed.Count > 0; } }

        public static IEnumerable<GameObject> SceneObjects { get { return objects.Where(o => o.inScene).ToArray(); } }

        public static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            go.template = true;
            return go;
        }

        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            objects.Clear();
            behaviours.Clear();
            routines.Clear();
            delayed.Clear();
            Time.time = 0;
            QuitRequested = false;
        }

        // One frame: Start for new behaviours, Update, coroutines, then due destroys.
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] live = behaviours.ToArray();
            foreach (MonoBehaviour b in live)
            {
                if (Runs(b) && !b.started)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (MonoBehaviour b in live)
            {
                if (Runs(b) && b.started) Call(b, "Update");
            }
            foreach (Routine r in routines.ToArray())
            {
                if (!routines.Contains(r)) continue;
                if (!Runs(r.owner))
                {
                    routines.Remove(r);
                    continue;
                }
                if (r.waitFor is WaitForSeconds && Time.time < r.until) continue;
                if (r.waitFor is Coroutine && !((Coroutine)r.waitFor).done) continue;
                Step(r);
            }
            foreach (KeyValuePair<float, Object> d in delayed.ToArray())
            {
                if (d.Key <= Time.time + 1e-4f)
                {
                    delayed.Remove(d);
                    DestroyNow(d.Value);
                }
            }
        }

        static bool Runs(MonoBehaviour b)
        {
            return b != null && b.gameObject.inScene && b.isActiveAndEnabled;
        }

        internal static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            if (Log != null) Log.WriteLine((type == LogType.Error ? "error: " : "log: ") + text);
            Application.Raise(text, type);
        }

        static MethodInfo[] Find(Type type, string name)
        {
            string key = type.FullName + ":" + name;
            MethodInfo[] found;
            if (!methods.TryGetValue(key, out found))
            {
                List<MethodInfo> list = new List<MethodInfo>();
                for (Type t = type; t != null; t = t.BaseType)
                {
                    list.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == name && m.GetParameters().Length <= 1));
                }
                found = list.OrderBy(m => m.GetParameters().Length).ToArray();
                methods[key] = found;
            }
            return found;
        }

        // Calls a script's method by name; as in Unity, an exception is logged and ends that call alone.
        internal static object Call(object target, string name, object arg = null, bool hasArg = false)
        {
            MethodInfo[] found = Find(target.GetType(), name);
            if (found.Length == 0) return null;
            MethodInfo m = hasArg ? found.LastOrDefault() : found[0];
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : new object[] { arg });
            }
            catch (Exception e)
            {
                Debug.LogError(e is TargetInvocationException ? e.InnerException : e);
                return null;
            }
        }

        internal static bool Has(object target, string name)
        {
            return Find(target.GetType(), name).Length > 0;
        }

        internal static void Send(GameObject go, string name, object arg, bool hasArg)
        {
            if (!go.inScene || !go.activeInHierarchy) return;
            bool received = false;
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray())
            {
                if (!Has(b, name)) continue;
                received = true;
                IEnumerator routine = Call(b, name, arg, hasArg) as IEnumerator;
                if (routine != null) StartRoutine(b, routine);
            }
            if (!received) Debug.LogError("SendMessage " + name + " has no receiver!");
        }

        internal static void Wake(Component c)
        {
            MonoBehaviour b = c as MonoBehaviour;
            if (b == null) return;
            if (!b.awake)
            {
                b.awake = true;
                Call(b, "Awake");
            }
            if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
        }

        // Runs OnEnable or OnDisable for the object and what hangs below it that is active itself.
        internal static void Activate(GameObject go, bool on)
        {
            if (!go.activeSelf) return;
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray())
            {
                if (on)
                {
                    Wake(b);
                }
                else if (b.awake && b.enabled)
                {
                    Call(b, "OnDisable");
                    StopRoutines(b);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                Activate(child.gameObject, on);
            }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator body)
        {
            Routine r = new Routine { owner = owner, body = body };
            if (body == null || !Runs(owner))
            {
                r.handle.done = true;
                return r.handle;
            }
            routines.Add(r);
            Step(r);
            return r.handle;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            routines.RemoveAll(r => r.owner == (object)owner);
        }

        static void Step(Routine r)
        {
            while (true)
            {
                bool more;
                try
                {
                    more = r.body.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    more = false;
                }
                if (!more || !routines.Contains(r))
                {
                    routines.Remove(r);
                    r.handle.done = true;
                    return;
                }
                r.waitFor = r.body.Current;
                if (r.waitFor is Coroutine && ((Coroutine)r.waitFor).done) continue;
                if (r.waitFor is WaitForSeconds) r.until = Time.time + ((WaitForSeconds)r.waitFor).seconds;
                return;
            }
        }

        internal static void DestroyLater(Object obj, float when)
        {
            delayed.Add(new KeyValuePair<float, Object>(when, obj));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            GameObject go = obj as GameObject;
            if (go == null)
            {
                Component c = (Component)obj;
                Retire(c, c.gameObject.inScene && c.gameObject.activeInHierarchy);
                c.gameObject.components.Remove(c);
                return;
            }
            bool running = go.inScene && go.activeInHierarchy;
            foreach (Transform child in go.transform.children.ToArray())
            {
                DestroyNow(child.gameObject);
            }
            foreach (Component c in go.components.ToArray())
            {
                Retire(c, running);
            }
            go.transform.parent = null;
            go.destroyed = true;
            objects.Remove(go);
        }

        static void Retire(Component c, bool running)
        {
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null && b.awake)
            {
                if (running && b.enabled) Call(b, "OnDisable");
                Call(b, "OnDestroy");
                StopRoutines(b);
            }
            c.destroyed = true;
            if (b != null) behaviours.Remove(b);
        }

        // Instantiate: the whole hierarchy with its components, references inside it pointing at the copies.
        internal static GameObject Clone(GameObject original, Vector3 position)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Copy(original, null, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            }
            copy.transform.position = position;
            if (copy.activeSelf) Activate(copy, true);
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name);
            copy.tag = original.tag;
            copy.transform.parent = parent;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            if (!original.activeSelf) copy.SetActive(false);
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component c in original.components.Skip(1))
            {
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in original.transform.children)
            {
                Copy(child.gameObject, copy.transform, map);
            }
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity's Instantiate copies only serialized fields (public ones and those
                    // marked SerializeField); here every non-readonly field of the script's own
                    // types is copied, private ones included, and only bare Object references and
                    // Object arrays are redirected to the copies.
                    if (f.IsInitOnly) continue;
                    object v = f.GetValue(from);
                    Object o = v as Object;
                    Object mapped;
                    if ((object)o != null && map.TryGetValue(o, out mapped))
                    {
                        v = mapped;
                    }
                    else if (v is Object[])
                    {
                        Array a = (Array)((Array)v).Clone();
                        for (int i = 0; i < a.Length; i++)
                        {
                            Object e = a.GetValue(i) as Object;
                            if ((object)e != null && map.TryGetValue(e, out mapped)) a.SetValue(mapped, i);
                        }
                        v = a;
                    }
                    f.SetValue(to, v);
                }
            }
        }
    }
}
