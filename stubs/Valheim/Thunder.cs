// Stand-in for Valheim's Thunder (a MonoBehaviour on a storm's environment object): at random intervals a flash of
// lightning somewhere around the player, at a random distance and at the flash altitude, and its thunder there after
// a random delay.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Thunder : MonoBehaviour
{
    public float m_strikeIntervalMin = 3f;
    public float m_strikeIntervalMax = 10f;
    public float m_thunderDelayMin = 3f;
    public float m_thunderDelayMax = 5f;
    public float m_flashDistanceMin = 50f;
    public float m_flashDistanceMax = 200f;
    public float m_flashAltitude = 100f;
    public EffectList m_flashEffect = new EffectList();
    public EffectList m_thunderEffect = new EffectList();

    private float m_strikeTimer = -1f;
    private float m_thunderTimer = -1f;
    private Vector3 m_flashPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_strikeTimer < 0f) m_strikeTimer = Random.Range(m_strikeIntervalMin, m_strikeIntervalMax);
        m_strikeTimer -= Time.deltaTime;
        if (m_thunderTimer > 0f)
        {
            m_thunderTimer -= Time.deltaTime;
            if (m_thunderTimer <= 0f) m_thunderEffect.Create(m_flashPos, Quaternion.identity);
        }
        Player player = Player.m_localPlayer;
        if (m_strikeTimer > 0f || player == null) return;
        m_strikeTimer = Random.Range(m_strikeIntervalMin, m_strikeIntervalMax);
        float angle = Random.value * Mathf.PI * 2f;
        float distance = Random.Range(m_flashDistanceMin, m_flashDistanceMax);
        m_flashPos = player.transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance + Vector3.up * m_flashAltitude;
        m_flashEffect.Create(m_flashPos, Quaternion.identity);
        m_thunderTimer = Random.Range(m_thunderDelayMin, m_thunderDelayMax);
    }
}
