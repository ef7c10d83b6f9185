// Stand-in for Unity's Rigidbody, the part ZSyncTransform and SyncIdle use: the body's pose, velocities and
// gravity; a body at rest sleeps.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        private const float SleepThreshold = 0.005f;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }

        /// <summary>
        /// Instant here; Unity sleeps bodies only after resting awhile.
        /// </summary>
        public bool IsSleeping()
        {
            return linearVelocity.sqrMagnitude < SleepThreshold && angularVelocity.sqrMagnitude < SleepThreshold;
        }
    }
}
