// Stand-in for Unity's Rigidbody: keeps what is set on it; its pose is its transform's.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        /// <summary>How the drawn pose follows the body between physics steps (the stand-in draws nothing).</summary>
        public RigidbodyInterpolation interpolation { get; set; }

        /// <summary>The body's rotation; the stand-in moves the transform at once.</summary>
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
}
