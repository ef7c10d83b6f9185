// Stand-in for Valheim's IMonoUpdater: a component that MonoUpdaters calls each frame instead of Unity.
using UnityEngine;

public partial interface IMonoUpdater
{
}
