// Stand-in for Unity's PhysicsScene: the one scene of the stand-in physics, with the internal casts that
// fill a caller's array (the engine binds them by name).
namespace UnityEngine
{
    public struct PhysicsScene
    {
        private static int Internal_RaycastNonAlloc(PhysicsScene physicsScene, Ray ray, RaycastHit[] raycastHits,
            float maxDistance, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Physics.Fill(Physics.Cast(ray.origin, 0f, ray.direction, maxDistance, mask, queryTriggerInteraction), raycastHits);
        }

        private static int Internal_SphereCastNonAlloc(PhysicsScene physicsScene, Vector3 origin, float radius, Vector3 direction,
            RaycastHit[] raycastHits, float maxDistance, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Physics.Fill(Physics.Cast(origin, radius, direction, maxDistance, mask, queryTriggerInteraction), raycastHits);
        }
    }
}
