// Stand-in for Valheim's WearNTearUpdater (a MonoBehaviour): the pieces' update cycle. At the start of each
// one-second cycle every piece gets its cover pass; then m_updatesPerFrame pieces a frame get their material
// and wear passes, and the quota follows how the sweep kept to the cycle.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTearUpdater : MonoBehaviour
{
    private const int MinUpdatesPerFrame = 5;
    private const int MaxUpdatesPerFrame = 100;

    public Texture m_ashlandsWearTexture;

    private float m_sleepUntil;
    private float m_sleepUntilNext;
    private int m_updatesPerFrame = 50;
    private int m_index;
    private int m_ashlandsWearTextureId = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float time = Time.time, dt = Time.deltaTime;
        if (time < m_sleepUntil) return;
        if (m_sleepUntilNext.Equals(m_sleepUntil))
        {
            m_sleepUntilNext = time + 1f;
            if (m_ashlandsWearTextureId < 0) m_ashlandsWearTextureId = Shader.PropertyToID("_AshlandsWearTexture");
            Shader.SetGlobalTexture(m_ashlandsWearTextureId, m_ashlandsWearTexture);
            foreach (WearNTear piece in WearNTear.GetAllInstances())
                if (piece.enabled) piece.UpdateCover(dt);
            return;
        }
        UpdateWearNTear(time, dt);
    }

    private void UpdateWearNTear(float time, float deltaTime)
    {
        var all = WearNTear.GetAllInstances();
        int done = 0;
        while (done < m_updatesPerFrame && m_index < all.Count)
        {
            WearNTear piece = all[m_index++];
            done++;
            piece.UpdateAshlandsMaterialValues(time);
            if (piece.enabled) piece.UpdateWear(time);
        }
        if (m_index < all.Count) return;
        m_index = 0;
        // the sweep ended early (dv > 0) or late (dv < 0): fewer or more pieces a frame next cycle
        float dv = m_sleepUntilNext - time;
        if (Utils.Abs(dv) >= 0.1f)
        {
            if (dv < -0.8f) m_updatesPerFrame += 20;
            else if (dv < -0.4f) m_updatesPerFrame += 15;
            else if (dv < -0.2f) m_updatesPerFrame += 10;
            else if (dv < 0f) m_updatesPerFrame += 5;
            else if (dv > 0.8f) m_updatesPerFrame -= 20;
            else if (dv > 0.6f) m_updatesPerFrame -= 15;
            else if (dv > 0.3f) m_updatesPerFrame -= 10;
            else if (dv > 0.2f) m_updatesPerFrame -= 5;
        }
        m_sleepUntil = m_sleepUntilNext;
        m_updatesPerFrame = Mathf.Clamp(m_updatesPerFrame, MinUpdatesPerFrame, MaxUpdatesPerFrame);
    }
}
