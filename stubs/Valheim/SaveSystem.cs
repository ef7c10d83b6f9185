// Stand-in for Valheim's SaveSystem: the save folders and file names, and the session's save flags.
using System;

[Flags]
public enum SaveSystemSessionFlags
{
    None = 0,
    NoSave = 1,
}

public enum SaveDataType
{
    World,
    Character,
}

public static partial class SaveSystem
{
    public static SaveSystemSessionFlags SessionFlags { get; set; }

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) { return (SessionFlags & flag) != 0; }

    /// <summary>The world's main chunk file (its .new before it replaces the saved one).</summary>
    public static string MainChunksFileName(bool isNew) { return isNew ? "main.chunks.new" : "main.chunks"; }

    public static string GetCharacterFolderPath(FileHelpers.FileSource fileSource) { return Utils.GetSaveDataPath(fileSource) + "/characters/"; }

    public static string GetWorldFolderPath(FileHelpers.FileSource fileSource) { return Utils.GetSaveDataPath(fileSource) + "/worlds_local/"; }

    /// <summary>The listings of saves of this kind are read again the next time they are asked for (none is cached here).</summary>
    public static void InvalidateCache(SaveDataType type) { }

    /// <summary>Before a save: a save meant for the cloud goes to local storage when there is no cloud storage.</summary>
    public static void PreSaveCloudChecksAndOperations(string name, SaveDataType type, ref FileHelpers.FileSource fileSource, ref bool createBackup, ref bool ignore)
    {
        if (fileSource == FileHelpers.FileSource.Cloud && !FileHelpers.CloudStorageSupported) fileSource = FileHelpers.FileSource.Local;
    }
}

public static class FileSourceHelper
{
    public static bool IsNotCloud(FileHelpers.FileSource fileSource) { return fileSource != FileHelpers.FileSource.Cloud; }
}
