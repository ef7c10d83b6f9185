// Stand-in for Valheim's ZNet, the Env area's part: the world's time, which runs on with the frames (the environments
// and the time of day follow it).
using UnityEngine;

public partial class ZNet
{
    private double m_netTime;

    public double GetTimeSeconds() { return m_netTime; }

    private void LateUpdate()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime); // ZDOMan's sending to the peers, each frame
    }
}
