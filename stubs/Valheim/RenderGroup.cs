// Stand-in for Valheim's RenderGroup: the parts of the world that are drawn together, the world outside and the
// interiors (dungeons, which stand high above it).
public enum RenderGroup
{
    Overworld,
    Interior
}
