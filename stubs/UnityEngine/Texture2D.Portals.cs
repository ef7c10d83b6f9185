// Stand-in for Unity's Texture2D, the Portals area's part: reading the active render target into the pixels. Nothing
// is drawn here, so what a render target holds, and what is read from it, is blank (transparent black).
using System;

namespace UnityEngine
{
    public partial class Texture2D
    {
        /// <summary>Reads a rectangle of the active render target into the pixels at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            int w = Math.Min((int)source.width, width - destX), h = Math.Min((int)source.height, height - destY);
            for (int y = 0; y < h; y++)
                Array.Clear(m_data, ((destY + y) * width + destX) * m_bytesPerPixel, Math.Max(0, w) * m_bytesPerPixel);
        }
    }
}
