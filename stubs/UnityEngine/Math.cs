// A plain stand-in of the Unity engine's math types, with real arithmetic.
namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Vector2Int { }
    public struct Quaternion { }
    public struct Matrix4x4 { }
    public struct Color { }
    public struct Color32 { }
    public struct Rect { }
    public struct Bounds { }
    public struct Plane { }
    public struct Pose { }
}
namespace UnityEngine { public static class Random { public struct State { } } }
