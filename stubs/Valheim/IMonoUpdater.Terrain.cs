// Stand-in for Valheim's IMonoUpdater, the Terrain area's part: the late update that MonoUpdaters' passes call.
public partial interface IMonoUpdater
{
    void CustomLateUpdate(float deltaTime);
}
