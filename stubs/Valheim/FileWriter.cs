// Stand-in for Valheim's FileWriter: a binary file written through m_binary and closed by Finish, which
// reports how the close went in Status.
using System;
using System.IO;

public partial class FileWriter
{
    public enum WriterStatus
    {
        Open,
        CloseSucceeded,
        CloseFailed,
    }

    public readonly BinaryWriter m_binary;
    private readonly FileStream m_stream;
    private readonly string m_path;

    public WriterStatus Status { get; private set; }

    public FileWriter(string path, CloudStorageFileGrouping grouping = CloudStorageFileGrouping.SameFileEnding,
        FileHelpers.FileHelperType fileHelperType = FileHelpers.FileHelperType.Binary, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        if (fileSource == FileHelpers.FileSource.Cloud) throw new NotSupportedException("no cloud storage for " + path);
        m_path = path;
        m_stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        m_binary = new BinaryWriter(m_stream);
        Status = WriterStatus.Open;
    }

    public void Finish()
    {
        try
        {
            m_binary.Flush();
            m_stream.Flush(true);
            m_binary.Dispose();
            Status = WriterStatus.CloseSucceeded;
        }
        catch (Exception e)
        {
            ZLog.LogError("Closing " + m_path + ": " + e.Message);
            Status = WriterStatus.CloseFailed;
        }
    }
}
