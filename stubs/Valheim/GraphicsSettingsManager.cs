// Stand-in for Valheim's GraphicsSettingsManager: the graphics settings by name; a change is announced
// through GraphicsSettingsChanged.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GraphicsSettingsManager
{
    private static readonly Dictionary<string, int> s_settings = new Dictionary<string, int>();

    public static event Action GraphicsSettingsChanged;

    public static int GetSetting(string name, int defaultValue)
    {
        return s_settings.TryGetValue(name, out int value) ? value : defaultValue;
    }

    public static void SetSetting(string name, int value)
    {
        s_settings[name] = value;
        GraphicsSettingsChanged?.Invoke();
    }
}
