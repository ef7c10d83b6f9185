// Stand-in for Valheim's FileHelpers: where files live (local disk here: no cloud storage is served, so
// there is nothing to mount), and the replace of a save by its .new file, the previous one kept as .old.
using System;
using System.IO;

public static partial class FileHelpers
{
    public enum FileSource
    {
        None,
        Legacy,
        Local,
        Cloud,
    }

    public enum FileHelperType
    {
        Binary,
        Json,
    }

    private static int s_mounted;

    public static bool LocalStorageSupportedAndAllowed { get { return true; } }
    public static bool CloudStorageSupported { get { return false; } }

    /// <summary>Mounts the platform's save storage (counted; local storage needs no more).</summary>
    public static bool Mount(Splatform.SaveMountMode mode)
    {
        s_mounted++;
        return true;
    }

    public static void Unmount(Splatform.SaveUnmountMode mode = Splatform.SaveUnmountMode.Commit)
    {
        if (s_mounted > 0) s_mounted--;
    }

    /// <summary>The new file takes the path's place; the file that was there is kept at <paramref name="oldPath"/>.</summary>
    public static void ReplaceOldFile(string path, string newPath, string oldPath, CloudStorageFileGrouping grouping, FileSource fileSource)
    {
        if (File.Exists(path))
        {
            if (File.Exists(oldPath)) File.Delete(oldPath);
            File.Move(path, oldPath);
        }
        File.Move(newPath, path);
    }

    /// <summary>Whether an operation would pass the cloud quota: there is no cloud storage, so any cloud operation does.</summary>
    public static bool OperationExceedsCloudCapacity(FileSource fileSource, ulong bytes, int files, string[] paths)
    {
        return fileSource == FileSource.Cloud;
    }

    public static bool FileExistsCloud(string path) { return false; }

    public static void FileCopyOutFromCloud(string cloudPath, string localPath, bool deleteOnCloud)
    {
        throw new IOException("no cloud storage to copy " + cloudPath + " from");
    }
}
