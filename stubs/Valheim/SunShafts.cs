// Stand-in for the sun shafts image effect the game ships (UnityStandardAssets.ImageEffects): its settings, kept
// as set. Nothing is drawn.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public partial class SunShafts : MonoBehaviour
    {
        public Transform sunTransform;
        public Color sunColor = Color.white;
        public float maxRadius = 0.75f;
    }
}
