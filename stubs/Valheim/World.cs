// Stand-in for Valheim's World: a world's name, id and file source, its files (<name>.fwl for its meta data,
// the folder <name>/ for its ZDO chunks), and loading and saving the meta data.
using System;
using System.IO;

public partial class World
{
    public string m_name;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }

    public string GetMetaPath() { return SaveSystem.GetWorldFolderPath(m_fileSource) + m_name + ".fwl"; }

    /// <summary>The folder of the world's chunk files.</summary>
    public string GetDBPath() { return SaveSystem.GetWorldFolderPath(m_fileSource) + m_name + "/"; }

    /// <summary>The saved world of that name, or a new one.</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        var world = new World(name, 0L) { m_fileSource = source };
        string meta = world.GetMetaPath();
        if (File.Exists(meta))
        {
            var pkg = new ZPackage(File.ReadAllBytes(meta));
            world.m_name = pkg.ReadString();
            world.m_uid = pkg.ReadLong();
        }
        else world.m_uid = Utils.GenerateUID();
        return world;
    }

    public void SaveWorldMetaData(DateTime now)
    {
        Directory.CreateDirectory(SaveSystem.GetWorldFolderPath(m_fileSource));
        var pkg = new ZPackage();
        pkg.Write(m_name);
        pkg.Write(m_uid);
        pkg.Write(now.Ticks);
        string path = GetMetaPath();
        if (ZDOMan.WriteFile(path + ".new", pkg.GetArray(), m_fileSource))
            FileHelpers.ReplaceOldFile(path, path + ".new", path + ".old", CloudStorageFileGrouping.SameFileEnding, m_fileSource);
    }
}
