// Stand-in for Valheim's SimulationDistance: how many zones around the reference position are simulated
// (the near ones, and the far ones beyond them).
using UnityEngine;

public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int nearSimulationDistance, int farSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        FarSimulationDistance = farSimulationDistance;
        IsClassic = isClassic;
    }

    public int TotalSimulationDistance { get { return NearSimulationDistance + FarSimulationDistance; } }
}
