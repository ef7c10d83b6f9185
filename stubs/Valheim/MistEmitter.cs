// Stand-in for Valheim's MistEmitter (a MonoBehaviour in a weather system): the particle system that the mist of the
// weather comes out of, switched with the weather (particles are not simulated here).
using UnityEngine;

public partial class MistEmitter : MonoBehaviour
{
    public ParticleSystem m_psystem;
}
