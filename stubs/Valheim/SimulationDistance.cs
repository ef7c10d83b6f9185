// Stand-in for Valheim's SimulationDistance: how many zones around the reference zone are simulated (the
// active area) and how many more rings hold the distant objects.
public readonly partial struct SimulationDistance
{
    /// <summary>The game's classic setting: two zones active, two more rings of distant objects.</summary>
    public static readonly SimulationDistance OriginalDistance = new SimulationDistance(2, 2, true);

    public readonly int NearSimulationDistance;
    public readonly int TotalSimulationDistance;
    public readonly bool IsClassic;

    public SimulationDistance(int nearSimulationDistance, int distantSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        TotalSimulationDistance = nearSimulationDistance + distantSimulationDistance;
        IsClassic = isClassic;
    }
}
