// Stand-in for Valheim's StatusEffect: a named effect with a time to live, and the texts of its time.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    protected float m_time;

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }

    /// <summary>The time left, for the effect's HUD icon; empty for an effect without an end.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetIconText()
    {
        if (m_ttl > 0f) return GetTimeString(m_ttl - m_time, false, false);
        return "";
    }

    /// <summary>Whole seconds (rounded up) as "m:ss", or "s" under a minute; sufix adds "m" or "s".</summary>
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int seconds = Mathf.CeilToInt(time);
        int minutes = seconds / 60;
        seconds %= 60;
        if (minutes > 0 || alwaysShowMinutes)
            return minutes + ":" + seconds.ToString("00") + (sufix ? "m" : "");
        return seconds + (sufix ? "s" : "");
    }
}
