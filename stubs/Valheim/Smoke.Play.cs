// Stand-in for Valheim's Smoke, the Play area's part: the puffs in the world, oldest first, and their fading:
// a puff that starts to fade leaves the list and is gone after its fade time.
using System.Collections.Generic;
using UnityEngine;

public partial class Smoke
{
    private static readonly List<Smoke> s_smoke = new List<Smoke>();

    public float m_fadetime = 3f;

    private bool m_added;

    private void Awake()
    {
        s_smoke.Add(this);
        m_added = true;
    }

    private void OnDestroy()
    {
        if (m_added) s_smoke.Remove(this);
    }

    public static int GetTotalSmoke() { return s_smoke.Count; }

    public static void FadeOldest()
    {
        if (s_smoke.Count > 0) s_smoke[0].StartFadeOut();
    }

    public void StartFadeOut()
    {
        if (!m_added) return;
        s_smoke.Remove(this);
        m_added = false;
        Destroy(gameObject, m_fadetime);
    }
}
