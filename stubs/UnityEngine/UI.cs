// A plain stand-in of the Unity engine's uGUI: canvases and their elements hold their values; no layout is run.
namespace UnityEngine
{
    public class RectTransform : Transform { }
    public class Canvas : Behaviour { }
}
namespace UnityEngine.UI
{
    public class RawImage : UnityEngine.Behaviour { }
    public class Text : UnityEngine.Behaviour { }
    public class Button : UnityEngine.Behaviour { }
    public class Image : UnityEngine.Behaviour { }
    public class CanvasScaler : UnityEngine.Behaviour { }
    public class GraphicRaycaster : UnityEngine.Behaviour { }
}
namespace UnityEngine.EventSystems { public class EventSystem : UnityEngine.Behaviour { } }
