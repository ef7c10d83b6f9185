// Stand-in for the game's platform layer (Splatform): the save mount modes, and the distribution platform,
// which is a store and sign-in service (Steam) that is not here.
namespace Splatform
{
    public enum SaveMountMode
    {
        ReadOnly,
        ReadWrite,
    }

    public enum SaveUnmountMode
    {
        Commit,
        Discard,
    }

    public static class PlatformManager
    {
        /// <summary>The store the game runs on: none here.</summary>
        public static object DistributionPlatform { get; set; }
    }
}
