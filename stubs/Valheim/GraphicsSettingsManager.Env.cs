// Stand-in for Valheim's GraphicsSettingsManager, the Env area's part: the manager itself and the active quality
// settings, read from the named settings ("Lod": the level of detail, 0 to 2).
public partial class GraphicsSettingsManager
{
    public class GraphicsSettings
    {
        public int m_lod;
    }

    public static GraphicsSettingsManager Instance { get; } = new GraphicsSettingsManager();

    public GraphicsSettings ActiveSettings { get { return new GraphicsSettings { m_lod = GetSetting("Lod", 1) }; } }
}
