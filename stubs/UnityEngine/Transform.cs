// A plain stand-in of the Unity engine's Transform: a parent/child hierarchy with local and world position, rotation and scale that agree.
namespace UnityEngine
{
    public class Transform : Component
    {
        // Contract with Core.cs: GameObject creates its Transform with this constructor and sets its owner.
        internal Transform() { }
    }
}
