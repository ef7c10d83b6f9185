// Stand-in for Valheim's Hud: each frame it writes the local player's bars, food timers, status effect
// timers, guardian power cooldown and mount's health as texts (kept here; nothing is drawn).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    /// <summary>
    /// Update leaves every text as it was while there is no local player, and stamina, adrenaline
    /// and eitr are written straight from the player each frame with the dt they are given left
    /// unused, whereas Valheim's Hud uses that time to animate and fade its bars.
    /// </summary>
    public static Hud instance { get; private set; }

    public string m_healthText = "";
    public string m_staminaText = "";
    public string m_adrenalineText = "";
    public string m_eitrText = "";
    public string m_mountHealthText = "";
    public string m_mountMaxHealthText = "";
    public string m_guardianPowerText = "";
    public string[] m_foodTexts = new string[3];
    public readonly List<string> m_statusEffectTexts = new List<string>();

    /// <summary>The character the local player rides, if any.</summary>
    public Character m_mount;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float dt = Time.deltaTime;
        UpdateHealth(player);
        UpdateStamina(player, dt);
        UpdateAdrenaline(player, dt);
        UpdateEitr(player, dt);
        UpdateFood(player);
        UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
        UpdateGuardianPower(player);
        UpdateMount(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHealth(Player player)
    {
        m_healthText = Mathf.CeilToInt(player.GetHealth()).ToFastString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStamina(Player player, float dt)
    {
        m_staminaText = Mathf.CeilToInt(player.GetStamina()).ToFastString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAdrenaline(Player player, float dt)
    {
        m_adrenalineText = Mathf.CeilToInt(player.GetAdrenaline()).ToFastString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEitr(Player player, float dt)
    {
        m_eitrText = player.GetMaxEitr() > 0f ? Mathf.CeilToInt(player.GetEitr()).ToFastString() : "";
    }

    // minutes above a minute left, else seconds
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        for (int i = 0; i < m_foodTexts.Length; i++)
        {
            if (i >= foods.Count)
            {
                m_foodTexts[i] = "";
                continue;
            }
            Player.Food food = foods[i];
            if (food.m_time >= 60f)
            {
                int minutes = Mathf.CeilToInt(food.m_time / 60f);
                m_foodTexts[i] = minutes.ToString() + "m";
            }
            else
            {
                int seconds = Mathf.CeilToInt(food.m_time);
                m_foodTexts[i] = seconds.ToString() + "s";
            }
        }
    }

    private void UpdateStatusEffects(List<StatusEffect> effects)
    {
        m_statusEffectTexts.Clear();
        foreach (StatusEffect effect in effects) m_statusEffectTexts.Add(effect.GetIconText());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGuardianPower(Player player)
    {
        float cooldown = player.m_guardianPowerCooldown;
        m_guardianPowerText = cooldown > 0f ? StatusEffect.GetTimeString(cooldown, false, false) : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMount(Player player)
    {
        if (m_mount == null)
        {
            m_mountHealthText = m_mountMaxHealthText = "";
            return;
        }
        m_mountHealthText = Mathf.CeilToInt(m_mount.GetHealth()).ToFastString();
        m_mountMaxHealthText = Mathf.CeilToInt(m_mount.GetMaxHealth()).ToFastString();
    }
}
