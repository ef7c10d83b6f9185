// Stand-in for Valheim's SlowUpdater: visits every SlowUpdate in turn, 100 a frame, then waits 0.1 s and
// starts over.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class SlowUpdater : MonoBehaviour
{
    private const int c_updatesPerFrame = 100;

    private void Start()
    {
        StartCoroutine(UpdateLoop());
    }

    private IEnumerator UpdateLoop()
    {
        while (true)
        {
            List<SlowUpdate> instances = SlowUpdate.GetAllInstaces();
            int index = 0;
            while (index < instances.Count)
            {
                if (ZNet.instance != null)
                {
                    Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                    float time = Time.time;
                    for (int n = 0; n < c_updatesPerFrame && index < instances.Count; n++, index++)
                        instances[index].SUpdate(time, zone);
                }
                yield return null;
            }
            yield return new WaitForSeconds(0.1f);
        }
    }
}
