// Stand-in for Valheim's EnemyHud: a level and health text over each character near the local player
// (kept here; nothing is drawn).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public string m_levelText = "";
        public string m_healthText = "";
    }

    public static EnemyHud instance { get; private set; }

    public float m_maxShowDistance = 30f;

    private readonly List<HudData> m_huds = new List<HudData>();

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateHuds(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        m_huds.RemoveAll(h => h.m_character == null || h.m_character.IsDead()
            || Vector3.Distance(h.m_character.transform.position, player.transform.position) > m_maxShowDistance);
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance
                || m_huds.Exists(h => h.m_character == c)) continue;
            m_huds.Add(new HudData { m_character = c });
        }
        foreach (HudData hud in m_huds)
        {
            int level = hud.m_character.GetLevel();
            hud.m_levelText = level.ToString();
            int health = Mathf.CeilToInt(hud.m_character.GetHealth());
            hud.m_healthText = health.ToString();
        }
    }
}
