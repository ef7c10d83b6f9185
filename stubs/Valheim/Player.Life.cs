// Stand-in for Valheim's Player, the least that the game's HUD reads: the bars and
// timers the HUD shows.
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    public class Food
    {
        public string m_name = "";
        public float m_time;
    }

    public float m_stamina = 100f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_adrenaline;
    public float m_guardianPowerCooldown;

    private readonly List<Food> m_foods = new List<Food>();

    public float GetStamina() { return m_stamina; }
    public float GetEitr() { return m_eitr; }
    public float GetMaxEitr() { return m_maxEitr; }
    public float GetAdrenaline() { return m_adrenaline; }
    public List<Food> GetFoods() { return m_foods; }
}
