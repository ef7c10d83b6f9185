// Stand-in for Unity's ParticleSystemForceField: a force field's settings, kept as set (the stand-in's particles
// feel no field).
namespace UnityEngine
{
    public partial class ParticleSystemForceField : Behaviour
    {
        [field: SerializeField] public ParticleSystemForceFieldShape shape { get; set; }
        [field: SerializeField] public float startRange { get; set; }
        [field: SerializeField] public float endRange { get; set; } = 1f;
        [field: SerializeField] public float length { get; set; }
        [field: SerializeField] public float directionX { get; set; }
        [field: SerializeField] public float directionY { get; set; }
        [field: SerializeField] public float directionZ { get; set; }
        [field: SerializeField] public float gravity { get; set; }
        [field: SerializeField] public float gravityFocus { get; set; }
        [field: SerializeField] public float rotationSpeed { get; set; }
        [field: SerializeField] public float rotationAttraction { get; set; }
        [field: SerializeField] public Vector2 rotationRandomness { get; set; }
        [field: SerializeField] public float drag { get; set; }
        [field: SerializeField] public bool multiplyDragByParticleSize { get; set; } = true;
        [field: SerializeField] public bool multiplyDragByParticleVelocity { get; set; } = true;
        [field: SerializeField] public Texture vectorField { get; set; }
        [field: SerializeField] public float vectorFieldSpeed { get; set; } = 1f;
        [field: SerializeField] public float vectorFieldAttraction { get; set; }
    }
}
