// A plain stand-in of the Unity engine (core objects and the frame loop), not the engine itself.
namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public class TextAsset : Object { }
    public class Coroutine { }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : System.Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { LoadType = loadType; }
        public RuntimeInitializeLoadType LoadType { get; }
    }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : System.Attribute { public DefaultExecutionOrderAttribute(int order) { Order = order; } public int Order { get; } }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponentAttribute : System.Attribute { public RequireComponentAttribute(System.Type type) { } }
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class ContextMenuAttribute : System.Attribute { public ContextMenuAttribute(string name) { } }
}
namespace UnityEngine.SceneManagement { public static class SceneManager { } public struct Scene { } }
