// Stand-in for Valheim's ParticleDecal: a visual effect's part (nothing is drawn here).
using UnityEngine;

public class ParticleDecal : MonoBehaviour
{
}
