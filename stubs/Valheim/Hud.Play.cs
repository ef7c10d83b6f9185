// Stand-in for Valheim's Hud, the Play area's part: the loading screen, shown while the local player teleports.
using UnityEngine;

public partial class Hud
{
    public GameObject m_loadingScreen;

    private void Start()
    {
        if (m_loadingScreen != null) return;
        m_loadingScreen = new GameObject("LoadingScreen");
        m_loadingScreen.transform.SetParent(transform, false);
    }

    private void LateUpdate()
    {
        bool teleporting = Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();
        if (m_loadingScreen.activeSelf != teleporting) m_loadingScreen.SetActive(teleporting);
    }
}
