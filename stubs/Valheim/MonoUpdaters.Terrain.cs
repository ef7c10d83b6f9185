// Stand-in for Valheim's MonoUpdaters, the Terrain area's part: the heightmaps' pass of the late update.
using System.Collections.Generic;
using UnityEngine;

public partial class MonoUpdaters
{
    private readonly List<IMonoUpdater> m_heightmapUpdate = new List<IMonoUpdater>();

    private void LateUpdate()
    {
        m_heightmapUpdate.CustomLateUpdate(Heightmap.Instances, "MonoUpdaters.LateUpdate.Heightmap", Time.deltaTime);
    }
}
