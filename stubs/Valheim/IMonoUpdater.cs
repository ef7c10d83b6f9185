// Stand-in for Valheim's IMonoUpdater: a component that MonoUpdaters calls each frame instead of Unity.
// A component that has nothing to do in a pass keeps the empty default.
using UnityEngine;

public partial interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime) { }

    void CustomUpdate(float deltaTime, float time) { }

    void CustomLateUpdate(float deltaTime) { }
}
