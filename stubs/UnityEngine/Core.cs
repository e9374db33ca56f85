// A plain stand-in of the Unity engine (core objects and the frame loop), not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    public class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        string objectName = "";
        internal bool destroyed;
        internal virtual string NameValue { get => objectName; set => objectName = value ?? ""; }
        public string name { get => NameValue; set => NameValue = value; }
        public HideFlags hideFlags { get; set; }
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        internal virtual void DestroyNow() => destroyed = true;
        internal virtual Object Clone() => (Object)MemberwiseClone();
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) Engine.QueueDestroy(obj, Time.time + t); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        /// <summary>
        /// Instantiate here is a shallow copy through Clone. For a GameObject, which doesn't
        /// override it, the copy shares the original's component list and transform and never
        /// enters Engine.Objects. Unity instead copies the whole hierarchy with new components and
        /// sends Awake and OnEnable to them.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.Clone();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.None);
        /// <summary>
        /// sortMode is ignored in this stub, so results come in the order the objects were created.
        /// Unity sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.Objects.ToArray())
            {
                if (!go || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && c) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool selfActive = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Objects.Add(this);
            var rect = components.FirstOrDefault(t => t == typeof(RectTransform));
            transform = rect != null ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public UnityEngine.SceneManagement.Scene scene => default;
        /// <summary>
        /// This stub compares the text alone, while Unity reports an error for a tag that is not
        /// defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;
        public void SetActive(bool value)
        {
            if (value == selfActive) return;
            var wasActive = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            selfActive = value;
            if (value) foreach (var b in Behaviours()) Engine.Activate(b);
            else foreach (var b in wasActive) { Engine.Send(b, "OnDisable"); Engine.StopCoroutines(b); }
        }
        List<MonoBehaviour> Behaviours() => GetComponentsInChildren<MonoBehaviour>(true).ToList();
        void Attach(Component c) { c.owner = this; components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in require.Types) if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour) { Engine.Behaviours.Add(behaviour); Engine.Activate(behaviour); }
            return component;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!t || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        /// <summary>
        /// options are ignored in this stub, while Unity reports an error when RequireReceiver
        /// finds no method.
        /// </summary>
        public void SendMessage(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var b in components.OfType<MonoBehaviour>().ToArray()) if (b.isActiveAndEnabled) Engine.Send(b, methodName);
        }
        public static GameObject CreatePrimitive(PrimitiveType type) => Engine.CreatePrimitive(type);
        /// <summary>
        /// The name is matched whole here, while Unity treats a name holding '/' as a path down the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(o => o && o.activeInHierarchy && o.name == name);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            var t = transform;
            for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (var c in components.ToArray()) if (c != t) c.DestroyComponent(active);
            t.DetachFromParentInternal();
            t.destroyed = true;
            destroyed = true;
            Engine.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        internal override string NameValue { get => owner?.name; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver) => owner.SendMessage(methodName, options);
        internal virtual void DestroyComponent(bool wasActive)
        {
            if (destroyed) return;
            if (this is MonoBehaviour b)
            {
                if (wasActive && b.enabled) Engine.Send(b, "OnDisable");
                if (b.awoken) Engine.Send(b, "OnDestroy");
                Engine.StopCoroutines(b);
                Engine.Behaviours.Remove(b);
            }
            destroyed = true;
            owner?.components.Remove(this);
        }
        internal override void DestroyNow()
        {
            if (this is Transform) owner.DestroyNow();
            else DestroyComponent(owner != null && owner.activeInHierarchy);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour b && gameObject && gameObject.activeInHierarchy)
                {
                    if (value) Engine.Activate(b); else Engine.Send(b, "OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Engine.Coroutines) if (c.owner == this && c.Holds(routine)) c.stopped = true; }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
        public byte[] bytes => data;
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct => new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(data).ToArray(), Unity.Collections.Allocator.None);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool stopped, done;
        internal object waiting;
        internal float resumeAt;
        internal bool Holds(IEnumerator e) => stack.Contains(e);
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class AsyncOperation : YieldInstruction { }
    public class ResourceRequest : AsyncOperation { }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { this.order = order; } public int order { get; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        internal readonly Type[] Types;
        /// <summary>
        /// Unity also takes three types; this stub has no such constructor.
        /// </summary>
        public RequireComponent(Type requiredComponent) { Types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { Types = new[] { requiredComponent, requiredComponent2 }; }
    }
    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public static class Time
    {
        public const float FrameStep = 1f / 60f;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Real time here is frame-loop time, advanced 1/60 s per Step, while Unity reads the wall
        /// clock. realtimeSinceStartupAsDouble, and so AudioSettings.dspTime, follow it too.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int captureFramerate { get; set; }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace is always empty in this stub, while Unity passes one with errors and
        /// exceptions.
        /// </summary>
        internal static void Log(string text, LogType type) { Console.WriteLine(text); logMessageReceived?.Invoke(text, "", type); }
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => false;
        /// <summary>
        /// Only stored: frames always advance by Time.FrameStep here, while Unity paces its frames
        /// by it.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string unityVersion => "6000.0";
        public static string persistentDataPath
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Kickstand", "Rash");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { Engine.QuitRequested = true; Engine.ExitCode = exitCode; }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Application.Log(exception.ToString(), LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        /// <summary>
        /// Nothing is drawn in this stub; Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var p in Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(FilePath)).Properties())
                        values[p.Name] = p.Value.Type == Newtonsoft.Json.Linq.JTokenType.Integer ? (object)(int)p.Value
                            : p.Value.Type == Newtonsoft.Json.Linq.JTokenType.Float ? (object)(float)p.Value : (string)p.Value;
                return values;
            }
        }
        internal static void Reset() => values = null;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void Save() => File.WriteAllText(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(Values, Newtonsoft.Json.Formatting.Indented));
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");
        internal static void Reset() => cache.Clear();
        static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            bool text = type == typeof(TextAsset);
            string key = file + "|" + (text ? "text" : ext);
            if (cache.TryGetValue(key, out var known) && known) return known;
            Object asset = text ? new TextAsset(File.ReadAllBytes(file)) : ext switch
            {
                ".png" or ".jpg" => Texture2D.LoadPng(file),
                ".obj" => Mesh.LoadObj(file),
                ".shader" => Shader.LoadShaderFile(file),
                ".mat" => Material.LoadMat(file),
                ".wav" => AudioClip.LoadWav(file),
                ".ttf" or ".otf" => Font.LoadTtf(file),
                _ => new TextAsset(File.ReadAllBytes(file)),
            };
            if (asset == null) return null;
            // A shader keeps the name that its file declares, as the engine's does.
            if (asset is not Shader) asset.name = Path.GetFileNameWithoutExtension(file);
            cache[key] = asset;
            return asset;
        }
        // The shipped files don't change while the game runs: each folder is listed once.
        static readonly Dictionary<string, string[]> listings = new Dictionary<string, string[]>();
        static string[] Files(string directory) => listings.TryGetValue(directory, out var files) ? files : listings[directory] =
            Directory.Exists(directory) ? Directory.GetFiles(directory).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
        static IEnumerable<Object> Candidates(string directory, string name, Type type)
        {
            foreach (var file in Files(directory))
            {
                if (name != null && Path.GetFileNameWithoutExtension(file) != name) continue;
                var asset = LoadFile(file, type);
                if (asset != null && type.IsInstanceOfType(asset)) yield return asset;
            }
        }
        public static Object Load(string path, Type type)
        {
            string full = Path.Combine(Root, path.Replace('\\', '/'));
            return Candidates(Path.GetDirectoryName(full), Path.GetFileName(full), type).FirstOrDefault();
        }
        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type type) => Candidates(Path.Combine(Root, path), null, type).ToArray();
        /// <summary>
        /// The load runs at once, and the returned request carries no asset. Unity's
        /// ResourceRequest.asset holds the loaded object.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object { Load<T>(path); return new ResourceRequest(); }
        // The engine's built-in assets that the game asks for: its font, and its primitive meshes by file name ("Quad.fbx").
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Mesh)) return (T)(Object)Font.LoadTtf(path);
            var primitive = GameObject.CreatePrimitive(Enum.Parse<PrimitiveType>(Path.GetFileNameWithoutExtension(path)));
            var mesh = primitive.GetComponent<MeshFilter>().sharedMesh;
            primitive.DestroyNow();
            return (T)(Object)mesh;
        }
        public static void UnloadAsset(Object assetToUnload) { foreach (var k in cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) cache.Remove(k); }
    }

    public static class JsonUtility
    {
        sealed class FieldsOnly : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))) fields.Insert(0, f);
                return fields;
            }
            protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(MemberInfo member, Newtonsoft.Json.MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }
        static readonly Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace,
            FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Double,
        };
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject(json, type, settings); }
            catch (Newtonsoft.Json.JsonException e) { throw new ArgumentException(e.Message, e); }
        }
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : Newtonsoft.Json.JsonConvert.SerializeObject(obj, prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, settings);
    }

    // The frame loop, driven by the player (stubs/Player) or by tests.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<(Object target, float at)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }
        static float fixedAccumulator;

        // Clears every object and every engine state, for a fresh start in the same process.
        public static void Reset()
        {
            foreach (var go in Objects.ToArray()) if (go) go.DestroyNow();
            Objects.Clear(); Behaviours.Clear(); Coroutines.Clear(); pendingDestroys.Clear();
            QuitRequested = false; ExitCode = 0; fixedAccumulator = 0f;
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0; Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
            PlayerPrefs.Reset(); Resources.Reset(); PlayerKeyboard.Reset();
        }

        // Runs the game's RuntimeInitializeOnLoadMethod methods in the engine's order.
        public static void Boot(Assembly game)
        {
            var all = game.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(p => p.a != null).ToList();
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            foreach (var phase in order)
                foreach (var (m, _) in all.Where(p => p.a.loadType == phase)) Guard(() => m.Invoke(null, null));
        }

        // One frame of 1/60 s of game time.
        public static void Step()
        {
            PlayerKeyboard.BeginFrame();
            Time.frameCount++;
            Time.unscaledDeltaTime = Time.FrameStep;
            Time.unscaledTime += Time.FrameStep;
            Time.deltaTime = Time.FrameStep * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (var b in Live()) if (!b.started) { b.started = true; Send(b, "Start"); }
            fixedAccumulator += Time.deltaTime;
            var frameTime = Time.time; var frameDelta = Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (var b in Live()) Send(b, "FixedUpdate");
                Guard(() => Physics.Step(Time.fixedDeltaTime));
            }
            Time.deltaTime = frameDelta; Time.time = frameTime;
            foreach (var b in Live()) Send(b, "Update");
            RunCoroutines(false);
            foreach (var b in Live()) Send(b, "LateUpdate");
            Guard(Camera.RenderFrame);
            GUIFrame.Run(() => { foreach (var b in Live()) Send(b, "OnGUI"); });
            RunCoroutines(true);
            foreach (var (target, at) in pendingDestroys.ToArray())
                if (at <= Time.time) { pendingDestroys.Remove((target, at)); if (target) target.DestroyNow(); }
        }

        // Ends the run as the engine does on quit: OnApplicationQuit, OnDisable/OnDestroy of every object, and PlayerPrefs saved.
        public static void Shutdown()
        {
            foreach (var b in Live()) Send(b, "OnApplicationQuit");
            foreach (var go in Objects.ToArray()) if (go && go.transform.parent == null) go.DestroyNow();
            Guard(PlayerPrefs.Save);
        }

        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        static List<MonoBehaviour> Live() => Behaviours.Where(b => b.isActiveAndEnabled).OrderBy(b => Order(b.GetType())).ToList();

        internal static void Activate(MonoBehaviour b)
        {
            if (!b.gameObject.activeInHierarchy) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        internal static void Send(MonoBehaviour b, string name)
        {
            if (b.destroyed) return;
            var m = Find(b.GetType(), name);
            if (m == null) return;
            Guard(() =>
            {
                var result = m.Invoke(b, null);
                if (result is IEnumerator routine) StartCoroutine(b, routine);
            });
        }

        static void Guard(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) when (e.InnerException != null) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void QueueDestroy(Object target, float at) => pendingDestroys.Add((target, at));

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner) { foreach (var c in Coroutines) if (c.owner == owner) c.stopped = true; }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.waiting)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= c.resumeAt;
                case Coroutine inner: return !endOfFrame && (inner.done || inner.stopped);
                default: return !endOfFrame;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in Coroutines.ToArray())
            {
                if (c.stopped || c.done || !c.owner || !c.owner.gameObject.activeInHierarchy) { c.stopped |= !c.done; Coroutines.Remove(c); continue; }
                if (Ready(c, endOfFrame)) Advance(c);
            }
            Coroutines.RemoveAll(c => c.done || c.stopped);
        }

        static void Advance(Coroutine c)
        {
            while (!c.stopped && c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more = false;
                Exception error = null;
                try { more = top.MoveNext(); } catch (Exception e) { error = e; }
                if (error != null) { Debug.LogException(error); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                var y = top.Current;
                c.waiting = y;
                if (y is WaitForSeconds w) { c.resumeAt = Time.time + w.seconds; return; }
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is AsyncOperation) continue;
                return;
            }
            if (c.stack.Count == 0) c.done = true;
        }

        // A primitive is a box-shaped mesh of the primitive's extents (quad and plane flat), with the engine's collider.
        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var size = type switch { PrimitiveType.Quad => new Vector3(1, 1, 0), PrimitiveType.Plane => new Vector3(10, 0, 10), PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1), _ => Vector3.one };
            var mesh = new Mesh { name = type.ToString() };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = Vector3.Scale(size, new Vector3((i & 1) - .5f, ((i >> 1) & 1) - .5f, ((i >> 2) & 1) - .5f));
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds(); mesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Main";
        public string path => "Assets/Scenes/Main.unity";
        public GameObject[] GetRootGameObjects() => Engine.Objects.Where(o => o && o.transform.parent == null).ToArray();
    }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
