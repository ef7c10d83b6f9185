// Stand-in for the sun shafts image effect the game ships (UnityStandardAssets.ImageEffects): its settings, kept
// as set, and the effect on its camera's picture. Nothing is drawn: the picture passes through.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public partial class SunShafts : MonoBehaviour
    {
        public Transform sunTransform;
        public Color sunColor = Color.white;
        public float maxRadius = 0.75f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            Graphics.Blit(source, destination);
        }
    }
}
