// Stand-in for UnityEngine's physics types: Rigidbody, colliders and Physics. No simulation runs.
namespace UnityEngine;

public class Rigidbody : Component {
    public float mass = 1, linearDamping, angularDamping;
    public bool useGravity = true;
    public Vector3 centerOfMass;
    public void ResetInertiaTensor() { }
}
public class Collider : Component { }
public class BoxCollider : Collider { public Vector3 size = Vector3.one; }
public enum QueryTriggerInteraction { Ignore }
public struct RaycastHit { public Collider collider; }
public static class Physics {
    /// <summary>There is no collision world, so a ray hits nothing.</summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) => Array.Empty<RaycastHit>();
}
