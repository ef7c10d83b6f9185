// Stand-in for Valheim's CloudStorageFileGrouping: how a save's files are grouped in cloud storage.
public enum CloudStorageFileGrouping
{
    SameFileEnding,
}
