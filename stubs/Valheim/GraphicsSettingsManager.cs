// Stand-in for Valheim's GraphicsSettingsManager: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public static partial class GraphicsSettingsManager
{
}
