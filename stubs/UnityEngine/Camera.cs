// A plain stand-in of the Unity engine's cameras: real projections from their transforms; rendering only runs the callbacks.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public Camera() { all.Add(this); }
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public static Camera current { get; private set; }
        static IEnumerable<Camera> Live { get { all.RemoveAll(c => c == null); return all.Where(c => c.isActiveAndEnabled); } }
        // The first enabled camera tagged MainCamera.
        public static Camera main => Live.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Live.OrderBy(c => c.depth).ToArray();

        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        float[] cullDistances = new float[32];
        public float[] layerCullDistances { get => (float[])cullDistances.Clone(); set => cullDistances = (float[])value.Clone(); }
        internal Shader replacementShader; internal string replacementTag;
        public void SetReplacementShader(Shader shader, string replacementTag) { replacementShader = shader; this.replacementTag = replacementTag; }
        public void ResetReplacementShader() { replacementShader = null; replacementTag = null; }

        public Rect pixelRect { get { float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height; return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h); } }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        float? aspectSet;
        public float aspect { get => aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1); set => aspectSet = value; }
        public void ResetAspect() => aspectSet = null;
        Matrix4x4? projectionSet, viewSet;
        public Matrix4x4 projectionMatrix
        {
            get => projectionSet ?? (orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => projectionSet = value;
        }
        public void ResetProjectionMatrix() => projectionSet = null;
        // View space looks down -Z, as in the engine; the transform's scale is ignored.
        public Matrix4x4 worldToCameraMatrix { get => viewSet ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; set => viewSet = value; }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(position); var c = projectionMatrix.MultiplyPoint(v);
            return new Vector3(c.x * .5f + .5f, c.y * .5f + .5f, -v.z);
        }

        // Copies every setting of the other camera, and its position, rotation and layer, as the engine does.
        public void CopyFrom(Camera other)
        {
            foreach (var f in typeof(Camera).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) f.SetValue(this, f.GetValue(other));
            transform.position = other.transform.position; transform.rotation = other.transform.rotation; gameObject.layer = other.gameObject.layer;
        }

        // Nothing is drawn: rendering runs the culling and render callbacks and messages of this camera.
        public void Render()
        {
            var previous = current; current = this;
            onPreCull?.Invoke(this); gameObject.SendMessage("OnPreCull", SendMessageOptions.DontRequireReceiver);
            onPreRender?.Invoke(this); gameObject.SendMessage("OnPreRender", SendMessageOptions.DontRequireReceiver);
            onPostRender?.Invoke(this); gameObject.SendMessage("OnPostRender", SendMessageOptions.DontRequireReceiver);
            current = previous;
        }
        // Contract with the frame loop (Core.cs): renders every enabled camera once, after LateUpdate, in depth order.
        internal static void RenderFrame() { foreach (var c in allCameras) if (c != null && c.isActiveAndEnabled) c.Render(); }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) { var p = new Plane[6]; CalculateFrustumPlanes(camera, p); return p; }
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix) { var p = new Plane[6]; CalculateFrustumPlanes(worldToProjectionMatrix, p); return p; }
        // Left, right, bottom, top, near, far; normals point inwards.
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 R(int i) => new Vector4(m[i, 0], m[i, 1], m[i, 2], m[i, 3]);
            Vector4 r0 = R(0), r1 = R(1), r2 = R(2), r3 = R(3);
            var e = new[] { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++) { var n = new Vector3(e[i].x, e[i].y, e[i].z); float l = n.magnitude; planes[i] = new Plane(n / l, e[i].w / l); }
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var n = p.normal; var x = bounds.extents;
                if (Vector3.Dot(n, bounds.center) + p.distance + System.Math.Abs(n.x) * x.x + System.Math.Abs(n.y) * x.y + System.Math.Abs(n.z) * x.z < 0) return false;
            }
            return true;
        }
    }
}
