// A plain stand-in of the Unity engine's rendering objects: they hold what is set on them; nothing is drawn.
namespace UnityEngine
{
    public class Material : Object
    {
        // Contract with Resources.Load: reads a .mat file.
        internal static Material LoadMat(string file) => null;
    }
    public class Mesh : Object
    {
        // Contract with Resources.Load: reads a .obj file (an empty file is a blank mesh).
        internal static Mesh LoadObj(string file) => null;
    }
    public class Camera : Behaviour
    {
        // Contract with the frame loop (Core.cs): renders every enabled camera once, after LateUpdate.
        internal static void RenderFrame() { }
    }
    public class Texture : Object { }
    public class Texture2D : Texture
    {
        // Contract with Resources.Load (Core.cs): reads a .png file of the build's Resources folder.
        internal static Texture2D LoadPng(string file) => null;
    }
    public class RenderTexture : Texture { }
    public class Sprite : Object { }
    public class Renderer : Component { }
    public class SpriteRenderer : Renderer { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class MaterialPropertyBlock { }
    public class Shader : Object
    {
        // Contract with Resources.Load: reads a .shader file (first line `Shader "Name"`).
        internal static Shader LoadShaderFile(string file) => null;
    }
    public class Light : Behaviour { }
    public class Skybox : Behaviour { }
    public struct BoneWeight { }
    public struct FrameTiming { }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
}
namespace UnityEngine.Rendering
{
    public class CommandBuffer { }
    public struct VertexAttributeDescriptor { }
}
