// Stand-in for Valheim's GlobalWind (a MonoBehaviour on a particle system): how the world's wind (EnvMan) moves its
// particles: their velocity, a force, and their emission between the two rates by the wind's strength (particles are
// not simulated here).
using UnityEngine;

public partial class GlobalWind : MonoBehaviour
{
    public float m_multiplier = 1f;
    public bool m_particleVelocity = true;
    public bool m_particleForce;
    public bool m_particleEmission;
    public float m_particleEmissionMin;
    public float m_particleEmissionMax = 1f;
}
