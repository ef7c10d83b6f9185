// Stand-in for Unity's ParticleSystemRenderer: the renderer of its object's particle system, its bounds the
// particles' (nothing is drawn).
namespace UnityEngine
{
    public partial class ParticleSystemRenderer : Renderer
    {
        /// <summary>The largest a particle may be drawn, as a share of the screen.</summary>
        [field: SerializeField] public float maxParticleSize { get; set; } = 0.5f;

        internal override Bounds WorldBounds()
        {
            ParticleSystem ps = GetComponent<ParticleSystem>();
            return ps != null ? ps.WorldBounds() : new Bounds(transform.position, Vector3.zero);
        }
    }
}
