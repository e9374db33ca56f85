// A plain stand-in of the Unity engine's physics: bodies and colliders keep what is set on them; there is no solver.
namespace UnityEngine
{
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class Rigidbody : Component { }
    public class PhysicsMaterial : Object { }
    public class ConfigurableJoint : Component { }
}
