// Stand-in for Valheim's Version: the game's version (1.0.20) and the world data format version.
public static partial class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(1, 0, 20);

    public readonly struct World
    {
        public static readonly World Current = new World(1);

        public readonly int Number;

        public World(int number) { Number = number; }
    }
}

public readonly struct GameVersion
{
    public readonly int m_major;
    public readonly int m_minor;
    public readonly int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public override string ToString() { return m_major + "." + m_minor + "." + m_patch; }
}
