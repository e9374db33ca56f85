// A plain stand-in of the Unity engine's particle systems: modules hold their settings; nothing is drawn.
namespace UnityEngine
{
    public class ParticleSystem : Component { public struct Particle { } }
}
